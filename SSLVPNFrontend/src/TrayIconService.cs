/*
 * Builds a tray menu root item and keeps its icon and submenu in step with whether the VPN service
 * is reachable and with the state of the current connection. InitializeTrayIcon has to run first:
 * it loads the bitmaps from asset URIs in configuration and returns the root item with the
 * disconnected icon and two header-only entries. UpdateSystemTray then reads connection data,
 * calling CollectData separately for the icon and for the menu. UpdateTrayMenu replaces the whole
 * submenu with a layout for the disconnected, connecting or connected state. Favorites and the
 * last connection come from the address book metadata, and an entry's command asks the command
 * provider to connect by entry id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Extensions.Configuration;
using ReactiveUI;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.ViewModels;
using Path=System.IO.Path;

namespace SSLVPNFrontend
{
	public class TrayIconService
	{
		private readonly AddressBookManager _addressBookManager;
		private readonly Connection _connection;
		private readonly IConfiguration _configuration;
		private readonly ITranslations _translations;
		private readonly IShortcutConnectCommandProvider _commandProvider;

		/// <summary>
		/// These bitmaps stay null until LoadTrayIcons runs from InitializeTrayIcon.
		/// </summary>
		private Bitmap? _trayIconDisconnected;
		private Bitmap? _trayIconConnected;
		private Bitmap? _trayIconConnecting;
		private Bitmap? _starIcon;
		private Bitmap? _disconnectIcon;

		public TrayIconService(AddressBookManager addressBookManager, IShortcutConnectCommandProvider commandProvider,
			Connection connection, IConfiguration configuration, ITranslations translations)
		{
			_addressBookManager = addressBookManager;
			_connection = connection;
			_configuration = configuration;
			_translations = translations;
			this._commandProvider = commandProvider;
		}

		/// <summary>
		/// Call this before UpdateSystemTray, because the icon fields are only filled here. The two
		/// header items it adds have no commands, and the first menu update clears and rebuilds
		/// them.
		/// </summary>
		internal NativeMenuItem InitializeTrayIcon(string moduleName)
		{
			LoadTrayIcons();
			
			var nativeMenu = new NativeMenu();
			nativeMenu.Items.Add(GenerateTitleMenuItem(_translations.Favorites));
			nativeMenu.Items.Add(GenerateTitleMenuItem(_translations.LastConnection));
			return new NativeMenuItem
			{
 				Header = moduleName,
				Icon = _trayIconDisconnected,
				Menu = nativeMenu
			};
		}

		public void UpdateSystemTray(NativeMenuItem rootMenuItem, bool vpnServiceConnected)
		{
			UpdateTrayIcon(rootMenuItem, vpnServiceConnected, _connection.CollectData());
			UpdateTrayMenu(rootMenuItem, vpnServiceConnected, _connection.CollectData());
		}

		private void LoadTrayIcons()
		{
			// Each of the five keys in the "Asset" section must hold an absolute asset URI. A
			// missing key makes new Uri throw, and an asset that cannot be found makes
			// AssetLoader.Open throw.
			var icons = _configuration.GetSection("Asset");
			_trayIconConnected = new Bitmap(AssetLoader.Open(new Uri(icons["TrayIconConnected"])));
			
			_trayIconDisconnected = new Bitmap(AssetLoader.Open(new Uri(icons["TrayIconDisconnected"])));
			
			_trayIconConnecting = new Bitmap(AssetLoader.Open(new Uri(icons["TrayIconConnecting"])));
			
			_starIcon = new Bitmap(AssetLoader.Open(new Uri(icons["StarIcon"])));
			
			_disconnectIcon = new Bitmap(AssetLoader.Open(new Uri(icons["DisconnectIcon"])));
		}

		private void UpdateTrayIcon(NativeMenuItem rootMenuItem, bool vpnServiceConnected, ConnectionData connectionData)
		{
			// While the service is unreachable the connection status is ignored and the
			// disconnected icon is shown.
			if (!vpnServiceConnected)
			{
				rootMenuItem.Icon = _trayIconDisconnected;
				return;
			}
			
			// Only Connecting and Connected have their own icons. DisconnectedByUser and any
			// status not listed here fall back to the disconnected icon.
			rootMenuItem.Icon = connectionData.Status switch
			{
				ConnectionStatus.Disconnected => _trayIconDisconnected,
				ConnectionStatus.Connecting => _trayIconConnecting,
				ConnectionStatus.Connected => _trayIconConnected,
				ConnectionStatus.DisconnectedByUser => _trayIconDisconnected,
				_ => _trayIconDisconnected
			};
		}
		
		internal void UpdateTrayMenu(NativeMenuItem rootMenuItem, bool vpnServiceConnected, ConnectionData connectionData)
		{
			// Creates the submenu if it is missing, then clears it before adding the new items, so
			// each update replaces the menu instead of appending to it.
			void UpdateTrayMenuItems(IReadOnlyCollection<NativeMenuItem> newItems)
			{
				rootMenuItem.Menu ??= new NativeMenu();
				rootMenuItem.Menu.Items.Clear();
				foreach (var item in newItems) rootMenuItem.Menu.Items.Add(item);
			}
			
			// Passing false into the disconnected layout disables every entry and leaves each one
			// without a command.
			if (!vpnServiceConnected)
			{
				UpdateTrayMenuItems(GenerateTrayMenuDisconnected(false, connectionData));
				return;
			}
			
			// There is no default case, so for a status outside these four the menu keeps its
			// previous items.
			switch (connectionData.Status)
			{
				case ConnectionStatus.Disconnected:
				case ConnectionStatus.DisconnectedByUser:
					UpdateTrayMenuItems(GenerateTrayMenuDisconnected(vpnServiceConnected, connectionData));
					break;
				case ConnectionStatus.Connecting:
					UpdateTrayMenuItems(GenerateTrayMenuConnecting(vpnServiceConnected, connectionData));
					break;
				case ConnectionStatus.Connected:
					UpdateTrayMenuItems(GenerateTrayMenuConnected(vpnServiceConnected, connectionData));
					break;
			}
		}

		/// <summary>
		/// Builds the layout in this order: the Favorites header, one star entry per address book
		/// entry not flagged as last connection, a separator, the LastConnection header and the
		/// last-connection entry. If there is no metadata, only the Favorites header is returned.
		/// </summary>
		private IReadOnlyCollection<NativeMenuItem> GenerateTrayMenuDisconnected(bool vpnServiceConnected,
			ConnectionData connectionData)
		{
			var menuItems = new List<NativeMenuItem>
			{
				GenerateTitleMenuItem(_translations.Favorites),
			};

			var metadata = _addressBookManager.MetaData;
			if (metadata is null) return menuItems;

			var entries = metadata.Entries.ToList();
			// An entry is enabled when a connection may be attempted or when it names the current
			// connection, and only while the service is reachable. A command is attached only when
			// CanTryConnect is true, so an entry that matches the current name while CanTryConnect
			// is false is enabled but has no command.
			menuItems.AddRange(entries.Where(e => !e.IsLastConnection).Select(entry => new NativeMenuItem
			{
				Header = entry.Name,
				IsEnabled = (connectionData.CanTryConnect || connectionData.Name == entry.Name) && vpnServiceConnected,
				Icon = _starIcon,
				Command = connectionData.CanTryConnect && vpnServiceConnected ? ReactiveCommand.CreateFromTask(() => _commandProvider.ConnectByEntryId(entry.Id)) : null
			}));
			
			menuItems.Add(new NativeMenuItemSeparator());
			menuItems.Add(GenerateTitleMenuItem(_translations.LastConnection));
			// Find takes the first entry flagged as last connection. If none is flagged, this
			// section holds only its header.
			var lastConnection = entries.Find(entry => entry.IsLastConnection);
			if (lastConnection != null)
			{
				menuItems.Add(new NativeMenuItem
				{
					Header = lastConnection.Name,
					IsEnabled = (connectionData.CanTryConnect || connectionData.Name == lastConnection.Name) && vpnServiceConnected,
					Icon = _starIcon,
					Command = connectionData.CanTryConnect && vpnServiceConnected ? ReactiveCommand.CreateFromTask(() => _commandProvider.ConnectByEntryId(lastConnection.Id)) : null
				});
			}
			
			return menuItems;
		}

		/// <summary>
		/// The header shows the ConnectingTo text with the connection name on a second line. The
		/// disconnect item calls Abort for the attempt in progress, and it is enabled only while
		/// the status is Connecting and the service is reachable.
		/// </summary>
		private IReadOnlyCollection<NativeMenuItem> GenerateTrayMenuConnecting(bool vpnServiceConnected, 
			ConnectionData connectionData)
		{
			return new[]
			{
				GenerateTitleMenuItem($"{_translations.ConnectingTo}{Environment.NewLine}{connectionData.Name}"),
				new NativeMenuItem
				{
					Header = _translations.Disconnect,
					Command = vpnServiceConnected ? ReactiveCommand.CreateFromTask(_connection.Abort) : null,
					IsEnabled = connectionData.Status == ConnectionStatus.Connecting && vpnServiceConnected,
					Icon = _disconnectIcon
				}
			};
		}

		/// <summary>
		/// Mirrors the connecting layout, except that the item calls Disconnect and needs the
		/// Connected status.
		/// </summary>
		private IReadOnlyCollection<NativeMenuItem> GenerateTrayMenuConnected(bool vpnServiceConnected, 
			ConnectionData connectionData)
		{
			return new[]
			{
				GenerateTitleMenuItem($"{_translations.ConnectedTo}{Environment.NewLine}{connectionData.Name}"),
				new NativeMenuItem
				{
					Header = _translations.Disconnect,
					Command = vpnServiceConnected ? ReactiveCommand.CreateFromTask(_connection.Disconnect) : null,
					IsEnabled = connectionData.Status == ConnectionStatus.Connected && vpnServiceConnected,
					Icon = _disconnectIcon,
				}
			};
		}
		
		/// <summary>
		/// Header items carry only text and have no command or icon.
		/// </summary>
		private static NativeMenuItem GenerateTitleMenuItem(string title) => new() { Header = title };
	}
}
