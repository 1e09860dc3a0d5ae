/*
 * Connects loaded modules to the tray icon and the main window. StartAndWatchModules adds each
 * module to the tray, sets the shell's tray state to idle, subscribes three message handlers, then
 * initializes all modules at once. Stop removes the tray entries and unsubscribes the same
 * handlers. State messages update the tray; show-window and content-changed messages bring a
 * module's view forward, and the module is found by key through the loader.
 */
using ModuleApi;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using SSLVPNClientFrontend.Services.SystemTray;
using SSLVPNClientFrontend.Services.ViewManagement;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace SSLVPNClientFrontend.Modules
{
	internal sealed class ModulesWatcher : IModulesWatcher
	{
		public ModulesWatcher(
			IMainViewService viewService,
			ISystemTrayService systemTrayService,
			IMessageSubscriber messageSubscriber,
			INamedLoggerProvider loggerProvider,
			IModulesLoader modulesLoader
		)
		{
			_viewService = viewService;
			_systemTrayService = systemTrayService;
			_messageSubscriber = messageSubscriber;
			_modulesLoader = modulesLoader;
			_logger = loggerProvider.GetLogger("ModulesWatcher");
		}

		public async Task StartAndWatchModules(IReadOnlyCollection<IModuleApi> loadedModules)
		{
			try
			{
				// Modules are added in the reverse of the collection's order. The tasks from the
				// tray and subscriber calls are discarded, not awaited.
				foreach (var mod in loadedModules.Reverse())
				{
					_ = _systemTrayService.AddModuleToTrayIcon(mod);
				}
				_ = _systemTrayService.UpdateSystrayGlobalState("shell", EModuleState.Idle);
				// The handlers are subscribed before InitializeModule runs, so messages sent
				// during initialization reach them.
				_ = _messageSubscriber.Subscribe<ModuleStateMessage>(OnModuleStateChanged);
				_ = _messageSubscriber.Subscribe<RequestShowMainWindowMessage>(OnModuleRequestOpeningMainWindow);
				_ = _messageSubscriber.Subscribe<ModuleContentChangedMessage>(OnModuleContentChanged);

				// An exception from any module's initialization is logged and swallowed by the
				// catch, so the returned task still completes normally.
				await Task.WhenAll(loadedModules.Select(m => m.InitializeModule()));
			} catch (Exception e)
			{
				_logger.Log(ELogSeverity.Error, e, "Error while initializing modules.");
			}
		}

		private void OnModuleStateChanged(ModuleStateMessage message)
		{
			_systemTrayService.UpdateSystrayGlobalState(message.ModuleKey, message.ModuleState);
		}

		public void Stop(IReadOnlyCollection<IModuleApi> loadedModules)
		{
			foreach (var mod in loadedModules)
			{
				_ = _systemTrayService.RemoveModuleFromTrayIcon(mod.ModuleKey);
			}
			_ = _messageSubscriber.Unsubscribe<ModuleContentChangedMessage>(OnModuleContentChanged);
			_ = _messageSubscriber.Unsubscribe<RequestShowMainWindowMessage>(OnModuleRequestOpeningMainWindow);
			_ = _messageSubscriber.Unsubscribe<ModuleStateMessage>(OnModuleStateChanged);
		}
		private void OnModuleRequestOpeningMainWindow(RequestShowMainWindowMessage message)
		{
			_viewService.ShowMainWindow();
			// A message without a module key only shows the window and does not change the module
			// view.
			if (message.ModuleKey is null)
			{
				return;
			}
			_viewService.ChangeModuleView(_modulesLoader.GetModuleByKey(message.ModuleKey));
		}
		private void OnModuleContentChanged(ModuleContentChangedMessage message)
		{
			// GetModuleByKey throws InvalidOperationException for an unknown key, so a message
			// naming a module that is not loaded fails inside this handler.
			_viewService.ChangeModuleView(_modulesLoader.GetModuleByKey(message.ModuleKey));
		}

		private IMainViewService _viewService;
		private ISystemTrayService _systemTrayService;
		private IMessageSubscriber _messageSubscriber;
		private IModulesLoader _modulesLoader;
		private readonly ILog _logger;
	}
}
