/*
 * Templated control that carries a session cookie and a de-authenticate command as styled
 * properties, so its template and styles can bind to them; each CLR property only forwards to
 * GetValue and SetValue.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using SSLVPNCommon.Models.Session;

namespace SSLVPNFrontend.Utils.Controls;

public class CookieInfo : TemplatedControl
{


    public static readonly StyledProperty<SafeSessionCookie?> SessionCookieProperty =
        AvaloniaProperty.Register<CookieInfo, SafeSessionCookie?>(nameof(SessionCookie));
        
    public SafeSessionCookie? SessionCookie
    {
        get => GetValue(SessionCookieProperty);
        set => SetValue(SessionCookieProperty, value);
    }
    
    /// <summary>
    /// No default value is given, so it is null until set, and a template bound to it has no
    /// command to run.
    /// </summary>
    public static readonly StyledProperty<ICommand?> DeAuthenticateProperty = AvaloniaProperty.Register<CookieInfo, ICommand?>(nameof(DeAuthenticate));
        
    public ICommand? DeAuthenticate
    {
        get => GetValue(DeAuthenticateProperty);
        set => SetValue(DeAuthenticateProperty, value);
    }
}
