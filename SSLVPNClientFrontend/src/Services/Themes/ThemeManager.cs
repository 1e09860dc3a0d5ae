/*
 * Forwards reads and writes of an Avalonia theme variant to two delegates given at construction,
 * storing no theme itself.
 */
using Avalonia.Styling;
using SSLVPNClientFrontend.Services.Misc;

namespace SSLVPNClientFrontend.Services.Themes;

internal sealed class ThemeManager : IThemeManager
{
    private GetThemeHandler getTheme;
    private SetThemeHandler setTheme;

    public ThemeManager(GetThemeHandler getThemeHandler, SetThemeHandler setThemeHandler)
    {
        getTheme = getThemeHandler;
        setTheme = setThemeHandler;
    }

    /// <summary>
    /// Each read calls the getter delegate again, so it returns whatever that handler reports at
    /// that moment.
    /// </summary>
    public ThemeVariant ThemeVariant
    {
        get
        {
            return getTheme();
        }
        set
        {
            setTheme(value);
        }
    }
}
