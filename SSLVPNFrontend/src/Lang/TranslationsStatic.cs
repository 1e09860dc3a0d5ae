/*
 * Makes the translated texts available in two ways: as static properties for x:Static lookups in
 * views, and as a ResourceManager for code that looks texts up by name. Both paths read the one
 * shared Instance at each call, so assigning a new Translations to Instance changes what every
 * later lookup returns. The initial object follows whatever UI culture was current when this class
 * was first used.
 */
using System.Globalization;
using System.Resources;

namespace SSLVPNFrontend.Lang;

/// <summary>
/// The texts of the current UI culture for x:Static lookups in the views.
/// </summary>
internal static class TranslationsStatic
{
    /// <summary>
    /// This is a public field rather than a read-only property, so it can be replaced at run time.
    /// A UI culture change made after the class is initialized only shows up once this field is
    /// reassigned.
    /// </summary>
    public static ITranslations Instance = new Translations(CultureInfo.CurrentUICulture);

    /// <summary>
    /// Each property forwards to Instance on every read and stores nothing, so it returns the text
    /// of whichever object Instance holds at that moment.
    /// </summary>
    public static string AccessName => Instance.AccessName;
    public static string AuthenticationError => Instance.AuthenticationError;
    public static string Auto => Instance.Auto;
    public static string CertificateDetails => Instance.CertificateDetails;
    public static string ChoseAFile => Instance.ChoseAFile;
    public static string Close => Instance.Close;
    public static string ImportOvpn => Instance.ImportOvpn;
    public static string BrivavikMode => Instance.BrivavikMode;
    public static string AddNewAccess => Instance.AddNewAccess;
    public static string LogManagement => Instance.LogManagement;
    public static string AdvancedDotted => Instance.AdvancedDotted;
    public static string ManualMode => Instance.ManualMode;
    public static string AccessManagement => Instance.AccessManagement;
    public static string FindAccess => Instance.FindAccess;
    public static string ExportButton => Instance.ExportButton;
    public static string Import => Instance.Import;
    public static string AddAccess => Instance.AddAccess;
    public static string AccessManagementTitle => Instance.AccessManagementTitle;
    public static string Cancel => Instance.Cancel;
    public static string ConnectingTo => Instance.ConnectingTo;
    public static string WaitingForAuthentication => Instance.WaitingForAuthentication;
    public static string PasswordConnectionModal => Instance.PasswordConnectionModal;
    public static string OtpCode => Instance.OtpCode;
    public static string ShowCertificate => Instance.ShowCertificate;
    public static string Connect => Instance.Connect;
    public static string AcceptCertificate => Instance.AcceptCertificate;
    public static string DeAuthenticateAccess => Instance.DeAuthenticateAccess;
    public static string Delete => Instance.Delete;
    public static string Description => Instance.Description;
    public static string EditAccess => Instance.EditAccess;
    public static string FirewallAddress => Instance.FirewallAddress;
    public static string FormEntry_PasswordHandling_Option_SavePassword => Instance.FormEntry_PasswordHandling_Option_SavePassword;
    public static string From => Instance.From;
    public static string IssuerName => Instance.IssuerName;
    public static string FirewallPort => Instance.FirewallPort;
    public static string GatewayUnreachable => Instance.GatewayUnreachable;
    public static string InvalidConfiguration => Instance.InvalidConfiguration;
    public static string LogBreadcrumb => Instance.LogBreadcrumb;
    public static string LogTitle => Instance.LogTitle;
    public static string Modify => Instance.Modify;
    public static string NumericFingerprint => Instance.NumericFingerprint;
    public static string Otp => Instance.Otp;
    public static string PasswordBrivavik => Instance.PasswordBrivavik;
    public static string PasswordOvpn => Instance.PasswordOvpn;
    public static string SearchLog => Instance.SearchLog;
    public static string SeeMore => Instance.SeeMore;
    public static string ServiceUnreachable => Instance.ServiceUnreachable;
    public static string SSO => Instance.SSO;
    public static string SubjectName => Instance.SubjectName;
    public static string To => Instance.To;
    public static string UntrustedCertificate => Instance.UntrustedCertificate;
    public static string Username => Instance.Username;
    public static string Validation => Instance.Validation;
    public static string Validity => Instance.Validity;
}

/// <summary>
/// Looks texts up by their Translations name, e.g. "ConnectingStatusConnected".
/// </summary>
internal sealed class Resources : ResourceManager
{
    /// <summary>
    /// A single shared instance. It is built through ResourceManager's parameterless constructor,
    /// so no resource file backs it, and GetString(name) without a culture also lands in the
    /// override below.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new Resources();

    /// <summary>
    /// Uses reflection to find a property of ITranslations with exactly this name (case-sensitive),
    /// reads it from Instance and ignores the culture. For example, "Connect" returns
    /// Instance.Connect, while an unknown name, or a property that is not a string, gives null.
    /// </summary>
    public override string? GetString(string name, CultureInfo? culture) =>
        typeof(ITranslations).GetProperty(name)?.GetValue(TranslationsStatic.Instance) as string;
}
