/*
 * Exposes the current Avalonia theme variant as a readable and writable property.
 */
using Avalonia.Styling;

namespace SSLVPNClientFrontend.Services.Themes;

internal interface IThemeManager
{
    ThemeVariant ThemeVariant { get; set; }
}
