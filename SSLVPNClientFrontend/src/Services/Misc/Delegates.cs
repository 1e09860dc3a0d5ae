/*
 * Callback types for finding the tray icon, which may be null, and for getting or setting the
 * theme.
 */
using Avalonia.Controls;
using Avalonia.Styling;

namespace SSLVPNClientFrontend.Services.Misc;

internal delegate TrayIcon? TrayIconFindHandler();

internal delegate ThemeVariant GetThemeHandler();

internal delegate void SetThemeHandler(ThemeVariant variant);
