/*
 * Holds the fields one address book entry shares between the edit form and the entry list, each
 * exposed as a property that raises a change notification through RaiseAndSetIfChanged when its
 * value differs. Helpers copy these properties from a model or another entry and turn them back
 * into a BRIVAVIK, SSO or OpenVPN model. The three read-only view helpers at the end are derived
 * from IsBrivavikConnection and UseSso on each read.
 */
using ReactiveUI;
using SharedUi;
using SharedUi.Utils.Helpers;
using SSLVPNCommon.Models.Session;

namespace SSLVPNFrontend.ViewModels;

/// <summary>
/// Shared fields for entries in both the form and the list; Port and UseOtp are abstract so
/// subclasses supply their own storage and behaviour.
/// </summary>
public abstract class EntryViewModelBase : ViewModelBase
{
    /// <summary>
    /// Id identifies the entry in update mode, where it keeps the entry out of the duplicate-name
    /// set and out of the other-auto-connect check.
    /// </summary>
    private int _id;

    private string _name = string.Empty;
    private string _description = string.Empty;

    private bool _autoMount;

    // Field that is not in UI Form
    private bool _isFavorite;
    private bool _isLastConnection;

    private string _address = string.Empty;
    /// <summary>
    /// Held as text because the form binds it directly; ToConvertedPort parses it into a ushort
    /// when saving.
    /// </summary>
    public abstract string Port { get; set; }

    private string _user = string.Empty;
    private string _password = string.Empty;

    private string _userOvpn = string.Empty;
    private string _passwordOvpn = string.Empty;
    /// <summary>
    /// For an entry loaded from a model, FileSize is 0, and ToEntryModel reports HasOvpnFileChanged
    /// only when FileSize is above 0.
    /// </summary>
    private IStorageFileWrapper? _ovpnFile;

    private string _otpPassword = string.Empty;
    public abstract bool UseOtp { get; set; }

    /// <summary>
    /// Protected so that an override of UseSso can use this backing field directly.
    /// </summary>
    protected bool _useSso;

    private string _certHash = string.Empty;

    /// <summary>
    /// Defaults to true, so a blank entry counts as BRIVAVIK until set otherwise.
    /// </summary>
    private bool _isBrivavikConnection = true;

    private string? _openVpnFileNameDisplay;

    /// <summary>
    /// Only the SSO model takes this cookie when the entry is turned back into a model.
    /// </summary>
    private SafeSessionCookie? _sessionCookie;

    protected EntryViewModelBase()
    {
        // Created once and never replaced, so handlers attached to its PropertyChanged stay
        // attached for the life of this instance.
        PasswordHandler = new EntryPasswordHandlerViewModel();
    }

    public int Id
    {
        get => _id;
        // No notification is raised when the new value equals the current one.
        set => this.RaiseAndSetIfChanged(ref _id, value);
    }

    public string Name
    {
        get => _name;
        set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    public string Description
    {
        get => _description;
        set => this.RaiseAndSetIfChanged(ref _description, value);
    }

    public bool AutoMount
    {
        get => _autoMount;
        set => this.RaiseAndSetIfChanged(ref _autoMount, value);
    }

    public bool IsFavorite
    {
        get => _isFavorite;
        set => this.RaiseAndSetIfChanged(ref _isFavorite, value);
    }

    public bool IsLastConnection
    {
        get => _isLastConnection;
        set => this.RaiseAndSetIfChanged(ref _isLastConnection, value);
    }

    public string Address
    {
        get => _address;
        set => this.RaiseAndSetIfChanged(ref _address, value);
    }

    public string User
    {
        get => _user;
        set => this.RaiseAndSetIfChanged(ref _user, value);
    }

    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public EntryPasswordHandlerViewModel PasswordHandler { get; }

    public string UserOvpn
    {
        get => _userOvpn;
        set => this.RaiseAndSetIfChanged(ref _userOvpn, value);
    }

    public string PasswordOvpn
    {
        get => _passwordOvpn;
        set => this.RaiseAndSetIfChanged(ref _passwordOvpn, value);
    }

    public string OtpPassword
    {
        get => _otpPassword;
        set => this.RaiseAndSetIfChanged(ref _otpPassword, value);
    }

    public IStorageFileWrapper? OvpnFile
    {
        get => _ovpnFile;
        set => this.RaiseAndSetIfChanged(ref _ovpnFile, value);
    }

    public virtual bool UseSso
    {
        get => _useSso;
        set => this.RaiseAndSetIfChanged(ref _useSso, value);
    }

    public string CertHash
    {
        get => _certHash;
        set => this.RaiseAndSetIfChanged(ref _certHash, value);
    }

    public bool IsBrivavikConnection
    {
        get => _isBrivavikConnection;
        set => this.RaiseAndSetIfChanged(ref _isBrivavikConnection, value);
    }

    public string? OpenVpnFileNameDisplay
    {
        get => _openVpnFileNameDisplay;
        set => this.RaiseAndSetIfChanged(ref _openVpnFileNameDisplay, value);
    }

    public SafeSessionCookie? SessionCookie
    {
        get => _sessionCookie;
        set => this.RaiseAndSetIfChanged(ref _sessionCookie, value);
    }

    // View helpers

    public bool ShowAsSsoEntry => IsBrivavikConnection && UseSso;

    /// <summary>
    /// Combined with ShowAsSsoEntry and ShowAsBrivavikEntry, exactly one of the three is true for
    /// any pair of flags; for example, IsBrivavikConnection false gives OpenVPN whatever UseSso
    /// holds.
    /// </summary>
    public bool ShowAsOpenVpnEntry => !IsBrivavikConnection;

    public bool ShowAsBrivavikEntry => IsBrivavikConnection && !UseSso;
}
