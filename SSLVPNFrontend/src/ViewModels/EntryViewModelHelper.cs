/*
 * Static extension helpers that move entry data between view models and address book models.
 * CloneForEdit copies one view model into the form. UpdateEntryViewModelWithSourceModel fills a
 * view model from a stored model by testing which types and interfaces that model has.
 * ToEntryModel goes the other way, choosing BRIVAVIK, BRIVAVIK SSO or OpenVPN from two flags. The
 * saved password lives in PasswordHandler.PasswordBackup: FromPasswordPolicy chooses between it
 * and the typed password, and ComputeFormPasswordState sets the labels that tell the user what
 * will happen to it.
 */
using SharedUi.Utils.Helpers;
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;
using SSLVPNCommon.Models.Vpn;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.Models.AddressBook;

namespace SSLVPNFrontend.ViewModels;

public static class EntryViewModelHelper
{
    public static void CloneForEdit(this EntryViewModelBase source, EntryViewModelBase target, ITranslations translations)
    {
        target.Id = source.Id;
        target.Name = source.Name;
        target.Description = source.Description;
        target.AutoMount = source.AutoMount;
        target.IsFavorite = source.IsFavorite;
        target.IsLastConnection = source.IsLastConnection;

        target.IsBrivavikConnection = source.IsBrivavikConnection;
        target.Address = source.Address;
        target.Port = source.Port;
        target.CertHash = source.CertHash;
        target.User = source.User;
        target.UserOvpn = source.UserOvpn;
        target.OvpnFile = source.OvpnFile;
        target.OpenVpnFileNameDisplay = source.OpenVpnFileNameDisplay;
        // Only the saved backup is copied; target.Password and target.PasswordOvpn are left
        // untouched.
        target.PasswordHandler.PasswordBackup = source.PasswordHandler.PasswordBackup;
        target.UseOtp = source.UseOtp;

        target.UseSso = source.UseSso;
        target.SessionCookie = source.SessionCookie;

        // Set after PasswordBackup so that any handler reacting to this change already sees the
        // new backup.
        target.PasswordHandler.DoStorePassword = source.PasswordHandler.DoStorePassword;

        ComputeFormPasswordState(target.PasswordHandler, translations);
    }

    public static void UpdateEntryViewModelWithSourceModel(this EntryViewModelBase entryViewModel, IAddressBookEntry entryModel)
    {
        entryViewModel.Id = entryModel.Id;
        entryViewModel.Name = entryModel.Name;
        entryViewModel.Description = entryModel.Description;
        entryViewModel.AutoMount = entryModel.AutoMount;
        entryViewModel.IsFavorite = entryModel.IsFavorite;
        entryViewModel.IsLastConnection = entryModel.IsLastConnection;

        // Every model except OpenVpnEntry counts as BRIVAVIK; UseSso is set only for BrivavikSsoEntry,
        // including its subtypes.
        entryViewModel.IsBrivavikConnection = entryModel is not OpenVpnEntry;
        entryViewModel.UseSso = entryModel is BrivavikSsoEntry;

        if (entryModel is IAddressBookEntryWithBrivavikInfos brivavikEntryModel)
        {
            entryViewModel.Address = brivavikEntryModel.Address;
            // Port is kept as text in the view model, and ToConvertedPort parses it back when
            // saving.
            entryViewModel.Port = brivavikEntryModel.Port.ToString();
            entryViewModel.CertHash = brivavikEntryModel.CertHash;
        }

        // A model is tested against each interface separately, so it can fill both the address
        // block and this one. DoStorePassword becomes true only for a non-empty stored password;
        // for example, "" or null gives false.
        if (entryModel is IAddressBookEntryWithCredentials brivavikEntry)
        {
            entryViewModel.User = brivavikEntry.Login;
            entryViewModel.PasswordHandler.PasswordBackup = brivavikEntry.Password;
            entryViewModel.PasswordHandler.DoStorePassword = string.IsNullOrEmpty(brivavikEntry.Password) == false;
            entryViewModel.UseOtp = brivavikEntry.Otp;
        }

        if (entryModel is OpenVpnEntry openVpnEntry)
        {
            entryViewModel.UserOvpn = openVpnEntry.Login ?? string.Empty;
            // A null login or password becomes an empty string.
            entryViewModel.PasswordHandler.PasswordBackup = openVpnEntry.Password ?? string.Empty;
            entryViewModel.PasswordHandler.DoStorePassword = string.IsNullOrEmpty(openVpnEntry.Password) == false;
            // FileSize 0 marks the file as already stored. ToEntryModel sets HasOvpnFileChanged
            // only when FileSize > 0, so an untouched file is not flagged as changed.
            entryViewModel.OvpnFile = new StorageFileDecorator()
            {
                FileLocalPath = openVpnEntry.OvpnFilePath,
                FileSize = 0
            };
                
            entryViewModel.OpenVpnFileNameDisplay = entryViewModel.OvpnFile.Name;
        }

        // This runs after the BRIVAVIK block, so an SSO entry with a cookie gets its address,
        // port, hash and cookie.
        if (entryModel is BrivavikSsoEntryWithSessionCookie brivavikSsoEntry)
        {
            entryViewModel.SessionCookie = brivavikSsoEntry.SessionCookie;
        }
    }

    /// <summary>
    /// Throws InvalidDataException when Port is not a number from 0 to 65535, for OpenVPN entries
    /// as well as BRIVAVIK ones.
    /// </summary>
    public static IAddressBookEntry ToEntryModel(this EntryViewModelBase viewModel)
    {
        // For example, IsBrivavikConnection true with UseSso true gives BrivavikSso, and
        // IsBrivavikConnection false gives OpenVPN whatever UseSso says.
        ConnectionType connectionType = viewModel.IsBrivavikConnection
            ? viewModel.UseSso
                ? ConnectionType.BrivavikSso
                : ConnectionType.Brivavik
            : ConnectionType.OpenVPN;
        switch (connectionType)
        {
            case ConnectionType.Brivavik:
                BrivavikEntry model = new()
                {
                    Id = viewModel.Id,
                    Name = viewModel.Name,
                    Address = viewModel.Address,
                    Port = ToConvertedPort(viewModel.Port),
                    AutoMount = viewModel.AutoMount,
                    Login = viewModel.User,
                    Description = viewModel.Description,
                    Otp = viewModel.UseOtp,
                    Password = FromPasswordPolicy(viewModel, v => v.Password),
                    IsFavorite = viewModel.IsFavorite,
                    IsLastConnection = viewModel.IsLastConnection,
                    CertHash = viewModel.CertHash,
                };

                return model;
            case ConnectionType.BrivavikSso:
                // The SSO model carries no login, password or OTP values from the form.
                BrivavikSsoEntryWithSessionCookie modelSso = new()
                {
                    Id = viewModel.Id,
                    Name = viewModel.Name,
                    Address = viewModel.Address,
                    Port = ToConvertedPort(viewModel.Port),
                    Description = viewModel.Description,
                    AutoMount = viewModel.AutoMount,
                    IsFavorite = viewModel.IsFavorite,
                    IsLastConnection = viewModel.IsLastConnection,
                    CertHash = viewModel.CertHash,
                    SessionCookie = viewModel.SessionCookie,
                };

                return modelSso;

            case ConnectionType.OpenVPN:
                OpenVpnEntry ovpnModel = new()
                {
                    Id = viewModel.Id,
                    Name = viewModel.Name,
                    Description = viewModel.Description,
                    Login = viewModel.UserOvpn,
                    Password = FromPasswordPolicy(viewModel, v => v.PasswordOvpn),
                    Otp = viewModel.UseOtp,
                    AutoMount = viewModel.AutoMount,
                    OvpnFilePath = viewModel.OvpnFile?.FileLocalPath ?? string.Empty,
                    OvpnFileName = viewModel.OvpnFile?.Name ?? string.Empty,
                    IsFavorite = viewModel.IsFavorite,
                    IsLastConnection = viewModel.IsLastConnection,
                    HasOvpnFileChanged = viewModel.OvpnFile?.FileSize > 0
                };

                return ovpnModel;

            default:
                throw new InvalidOperationException("Unknown entry type");
        }
    }

    /// <summary>
    /// Worked cases with DoStorePassword on: backup "a" and typed "" returns "a"; backup "a" and
    /// typed "b" returns "b"; backup "a" and typed "a" returns "a"; backup empty and typed empty
    /// returns null. With DoStorePassword off, null is returned whatever was typed.
    /// </summary>
    private static string? FromPasswordPolicy(EntryViewModelBase viewModel, Func<EntryViewModelBase, string> passwordGetter)
    {
        // If the user choose to erase password stored -> we discard whatever is in CredentialPassword
        // If the user has not interact with his password -> we store to StoredPassword
        // If the user interact with his password -> we store into CredentialPassword
        // The user fill password, but does not store it -> we dont store it
        // The user does not even enter any password, and does not choose to store it -> we dont store it
        if (viewModel.PasswordHandler.DoStorePassword == false)
        {
            return null;
        }

        string usedPassword = passwordGetter.Invoke(viewModel);

        if (string.IsNullOrEmpty(viewModel.PasswordHandler.PasswordBackup) && string.IsNullOrEmpty(usedPassword))
        {
            return null;
        }

        if (string.IsNullOrEmpty(usedPassword) == false && usedPassword != viewModel.PasswordHandler.PasswordBackup)
        {
            // The user types a new password
            return usedPassword;
        }

        return viewModel.PasswordHandler.PasswordBackup;
    }

    /// <summary>
    /// PasswordState only says whether a password is saved. PasswordStateInfo is null when none is
    /// saved, the erased text when one is saved and storing is off, and the replaced text when one
    /// is saved and storing is on. Together the three checks cover every combination.
    /// </summary>
    internal static void ComputeFormPasswordState(EntryPasswordHandlerViewModel viewModel, ITranslations translations)
    {
        if (string.IsNullOrEmpty(viewModel.PasswordBackup))
        {
            viewModel.PasswordState = translations.FormEntry_PasswordHandling_Label_NoSavedPassword;
        }
        else
        {
            viewModel.PasswordState = translations.FormEntry_PasswordHandling_Label_SavedPassword;
        }

        bool hasStoredPassword = !string.IsNullOrEmpty(viewModel.PasswordBackup);

        if (!hasStoredPassword)
        {
            viewModel.PasswordStateInfo = null;
            return;
        }

        if (hasStoredPassword && !viewModel.DoStorePassword)
        {
            viewModel.PasswordStateInfo = translations.FormEntry_PasswordHandling_Info_PasswordErased;
            return;
        }

        if (hasStoredPassword && viewModel.DoStorePassword)
        {
            viewModel.PasswordStateInfo = translations.FormEntry_PasswordHandling_Info_PasswordReplaced;
            return;
        }
    }

    /// <summary>
    /// Worked outcomes: SSO gives false, no stored password gives true, ErrorOnConnect gives true,
    /// and NotComplete gives false only when OTP is enabled with an empty code, otherwise true.
    /// Every other status gives false.
    /// </summary>
    internal static bool DisplayPasswordFieldPolicy(ConnectionData data, string? storedPassword)
    {
        // The password field is not displayed when connectione type is snssso
        if (data.Type == ConnectionType.BrivavikSso)
        {
            return false;
        }

        // Display password field when password is not saved
        if (string.IsNullOrEmpty(storedPassword))
        {
            return true;
        }

        if (data.Status == ConnectionStatus.ErrorOnConnect)
        {
            return true;
        }

        // Handling NotComplete connection state only, password saved
        if (data.Status == ConnectionStatus.NotComplete)
        {
            // In case of only totp missing, do not expose password form.
            bool otpMissingOnly = data.IsOtpEnabled && string.IsNullOrEmpty(data.OtpCode);

            return !otpMissingOnly;
        }

        // Do not display password form when:
        // status == ConnectionStatus.Idle

        return false;
    }

    /// <summary>
    /// Accepts only what ushort.TryParse accepts, so null, "", "-1" or "70000" throw. The BRIVAVIK
    /// and BRIVAVIK SSO branches of ToEntryModel call this.
    /// </summary>
    internal static ushort ToConvertedPort(string vmPort)
    {
        if (!ushort.TryParse(vmPort, out ushort convertedPort))
        {
            throw new InvalidDataException("Port cannot be null");
        }

        return convertedPort;
    }
}
