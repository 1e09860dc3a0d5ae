/*
 * Finds, loads and creates plugin modules, each from its own directory and its own assembly load
 * context, and keeps the ones that were created, keyed by module key. For each key, the code looks
 * in that module's UI subdirectory. The directory must hold exactly one matching assembly, and the
 * assembly must hold exactly one type that implements IModuleApi. That type's public one-parameter
 * constructor is then called with a context that carries the shared messaging, synchronization,
 * popup and prefixed-logging services. A module that fails at any step is logged and left out, and
 * the rest still load. UnloadModules must run before another LoadModules.
 */
using ModuleApi;
using ModuleApi.Messaging;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;

namespace SSLVPNClientFrontend.Modules
{
	internal sealed class ModulesLoader : IModulesLoader
    {
        public ModulesLoader(
			IMessageSubscriber messageSubscriber, 
			IMessagePublisher messagePublisher, 
			IModuleSynchronizationService syncService, 
			INamedLoggerProvider loggerProvider,
			IPopupManagerConfig popupManager
		)
        {
            mMessageSubscriber = messageSubscriber;
            mMessagePublisher = messagePublisher;
            mSyncService = syncService;
			mLoggerProvider = loggerProvider;
            mPopupManager = popupManager;
			_logger = mLoggerProvider.GetLogger("ModulesLoader");

			_loadedModules = [];
		}

		/// <summary>
		/// The lock is static, so all instances of the loader share it.
		/// </summary>
		private static readonly object _modulesLock = new();
		public IReadOnlyCollection<IModuleApi> LoadedModules
		{
			get
			{
				lock(_modulesLock)
				{
					// Returns a copy, so callers can enumerate it while another thread loads or
					// unloads modules.
					return [.._loadedModules.Values];
				}
			}
		}

		public IModuleApi GetModuleByKey(string key)
		{
			lock(_modulesLock)
			{
				if (!_loadedModules.TryGetValue(key, out var v))
				{
					throw new InvalidOperationException("Module not found");
				}
				return v;
			}
		}

        public void LoadModules(IReadOnlyCollection<string> moduleKeys)
		{
			// A second load without an unload throws. A load that produced no modules leaves the
			// count at zero, so LoadModules can be called again.
			if (_loadedModules.Count > 0)
			{
				throw new InvalidOperationException("Some modules are already loaded, unload them first");
			}
			// ToList makes every module load here, before the lock is taken; failed loads come
			// back as null and are dropped on the next line. A key listed twice in moduleKeys
			// makes ToDictionary throw.
			var moduleKeysLoaded = moduleKeys.Select(key => (key, module: LoadModule(key))).ToList();
			var loadedModulesNonFailing = moduleKeysLoaded.Where(x => x.module is not null).ToDictionary(x => x.key, x => x.module);

			lock (_modulesLock)
			{ 
				_loadedModules = loadedModulesNonFailing;
			}
		}

		private IModuleApi LoadModule(string moduleKey)
		{
			var moduleDirectory = ComputeModuleDirectory(moduleKey);

			return LoadModuleFromDirectory(moduleDirectory, moduleKey);
		}

		private IModuleApi? LoadModuleFromDirectory(DirectoryInfo moduleDirectory, string moduleKey)
		{
			try
			{
				// One matching file is used. If there are none or more than one, the code throws,
				// and the catch below turns that into a logged null, as it does for a missing
				// directory.
				var moduleAssemblyPath = moduleDirectory.GetFiles("VelrabexModule.*.dll") switch
				{
					[var assembly] when assembly is not null => assembly,
					{ Length: 0 } => throw new InvalidOperationException($"No assembly found for module {moduleKey} in directory {moduleDirectory.FullName}"),
					_ => throw new InvalidOperationException($"More than one assembly found for module {moduleKey} in directory {moduleDirectory.FullName}")
				};

				// LoadModuleFromFile rethrows constructor failures, so those are logged twice:
				// once there and once in the catch below.
				return LoadModuleFromFile(moduleAssemblyPath, moduleKey);
			}
			catch (Exception e)
			{
				_logger.LogDump(ELogSeverity.Error, e, "Failed to load module from directory.", "Directory", moduleDirectory, "ModuleKey", moduleKey);
				return null;
			}
		}

		private IModuleApi LoadModuleFromFile(FileInfo assemblyPath, string moduleKey)
		{
			// Each module gets its own load context, named by its key and rooted at its assembly,
			// so the dependency resolver reads that module's deps file.
			var loadContext = new CustomAssemblyLoadContext(assemblyPath, moduleKey);
			var assembly = loadContext.LoadFromAssemblyPath(assemblyPath.FullName);

			// Any type that can be assigned to IModuleApi counts, abstract ones included, so the
			// assembly must contain exactly one.
			var candidate = assembly.GetTypes()
				.Where(t => typeof(IModuleApi).IsAssignableFrom(t))
				.ToList() switch
				{
					[var type] when type is not null => type,
					{ Count: 0 } => throw new InvalidOperationException($"No IModuleApi type found in assembly {assemblyPath.FullName}"),
					_ => throw new InvalidOperationException($"More than one IModuleApi types found in assembly {assemblyPath.FullName}")
				};

			// The parameter's declared type only has to accept an IModuleConstructorContext, so
			// the interface or object both match. SingleOrDefault throws if two constructors
			// match.
			var ctor = candidate.GetConstructors()
				.SingleOrDefault(ctor =>
					ctor.IsPublic
					&& ctor.GetParameters() is [var param] && param is not null
					&& param.ParameterType.IsAssignableFrom(typeof(IModuleConstructorContext))
				) ?? throw new InvalidOperationException($"No constructor with the correct parameters found for type {candidate.FullName}");

			// The logger provider puts the module key in front of every logger name the module
			// asks for.
			var ctorContext = new ModuleConstructorContext
			{
				MessageSubscriber = mMessageSubscriber,
				MessagePublisher = mMessagePublisher,
				SyncService = mSyncService,
				LoggerProvider = new PrefixedLoggerProvider(moduleKey, mLoggerProvider),
				PopupManager = mPopupManager
			};

			try
			{
				// ConstructorInfo.Invoke wraps an exception thrown by the constructor in
				// TargetInvocationException; the wrapped exception is logged and rethrown to
				// LoadModuleFromDirectory.
				var moduleInstance = ctor.Invoke([ctorContext]) as IModuleApi 
					?? throw new InvalidOperationException($"Failed to cast instance of {candidate.FullName} to {nameof(IModuleApi)}");
				_logger.LogDump(ELogSeverity.Info, "Module instance created.", "ModuleName", moduleInstance.Name);
				return moduleInstance;
			}
			catch (Exception e)
			{
				_logger.LogDump(ELogSeverity.Error, e, "Module constructor failed.", "Module type", candidate.FullName);
				throw;
			}
		}

		/// <summary>
		/// Unload calls start under the lock but are awaited outside it; the dictionary is
		/// cleared, so LoadModules can load again afterwards.
		/// </summary>
		public async Task UnloadModules()
		{
			_logger.LogDebugDump("Unloading modules.");

			List<Task> unloadTasks = [];

			lock (_modulesLock)
			{
				foreach (var module in _loadedModules)
				{
					// The Unload tasks run together; if any of them fails, WhenAll below throws
					// after all have finished, and the dictionary has already been cleared.
					unloadTasks.Add(module.Value.Unload());
				}
				_loadedModules.Clear();
			}
			await Task.WhenAll(unloadTasks);

			_logger.LogDebugDump("All modules unloaded.");
		}

		/// <summary>
		/// The path is the directory FilesLocation returns for the key, with "UI" appended.
		/// </summary>
		private static DirectoryInfo ComputeModuleDirectory(string moduleKey)
		{
			var uiDir = FilesLocation.GetModuleDirPath(moduleKey);

			return new(Path.Combine(uiDir, UI_FOLDER_NAME));
		}

        private sealed class CustomAssemblyLoadContext : System.Runtime.Loader.AssemblyLoadContext
		{
			private readonly AssemblyDependencyResolver _dependencyResolver;

			/// <summary>
			/// The base constructor's false argument makes the context non-collectible, so its
			/// assemblies stay loaded for the life of the process, even after UnloadModules.
			/// </summary>
			public CustomAssemblyLoadContext(FileInfo rootPath, string loadContextName) : base(loadContextName, false)
			{
				_dependencyResolver = new(rootPath.FullName);
			}

			/// <summary>
			/// The default context is tried first, so assemblies the host already has, such as the
			/// module API, are shared and their types match. Only if that throws does the module's
			/// own resolver supply a private copy.
			/// </summary>
			protected override Assembly? Load(AssemblyName assemblyName)
			{
				try { return Default.LoadFromAssemblyName(assemblyName); }
				catch
				{
					var assemblyPath = _dependencyResolver.ResolveAssemblyToPath(assemblyName);
					return assemblyPath is not null ? LoadFromAssemblyPath(assemblyPath) : null;
				}
			}
			/// <summary>
			/// Returning IntPtr.Zero lets the runtime fall back to its normal native library
			/// probing.
			/// </summary>
			protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
			{
				var libraryPath = _dependencyResolver.ResolveUnmanagedDllToPath(unmanagedDllName);
				if (libraryPath is null)
				{
					return IntPtr.Zero;
				}
				return LoadUnmanagedDllFromPath(libraryPath);
			}
		}

		private const string UI_FOLDER_NAME = "UI";

		private IMessageSubscriber mMessageSubscriber;
		private IMessagePublisher mMessagePublisher;
		private IModuleSynchronizationService mSyncService;
		private INamedLoggerProvider mLoggerProvider;
		private IPopupManagerConfig mPopupManager;
		private readonly ILog _logger;
		private Dictionary<string, IModuleApi> _loadedModules;
    }
}
