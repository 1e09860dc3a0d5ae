using System.Runtime.InteropServices;
using Mono.Unix;

namespace SharedFilesLocation;

/// <summary>
/// Where the programs keep their files. Per-user data goes to the user's local application data
/// (~/.local/share/velrabex/ssl-vpn-client on Linux); what the service keeps for all users goes to
/// the common storage (/var/lib/velrabex/ssl-vpn-client on Linux).
/// </summary>
public static class FilesLocation
{
    public const string ModulesDirectoryName = "Modules";

    private static readonly string CompanyDirectoryName = PlatformConventionHelper.ConvertFileSystemObjectName("Velrabex");
    private static readonly string ProductDirectoryName = PlatformConventionHelper.ConvertFileSystemObjectName("SSL VPN Client");

    /// <summary>The folder of a module, beside the program: &lt;app&gt;/Modules/&lt;key&gt;.</summary>
    public static string GetModuleDirPath(string moduleKey)
    {
        return Path.Combine(AppContext.BaseDirectory, ModulesDirectoryName, moduleKey);
    }

    public static string GetCurrentUserLocalAppDataDirPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            CompanyDirectoryName, ProductDirectoryName);
    }

    public static void CreateCurrentUserLocalAppDataDir()
    {
        Directory.CreateDirectory(GetCurrentUserLocalAppDataDirPath());
    }

    public static string GetCommonStorageDirPath()
    {
        string root;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            root = Path.Combine("/Library", "Application Support");
        else
            root = "/var/lib";

        // The service's own folder: created on first use, for the administrators only.
        var path = Path.Combine(root, CompanyDirectoryName, ProductDirectoryName);
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(path);
        return path;
    }

    public static string GetAddressbooksDirPath()
    {
        return Path.Combine(GetCommonStorageDirPath(), "AddressBooks");
    }

    public static string GetUserSessionsDirPath(string user)
    {
        return Path.Combine(GetCommonStorageDirPath(), "Sessions", user);
    }

    public static string GetUserSitesDirPath(string user)
    {
        return Path.Combine(GetCommonStorageDirPath(), "Sites", user);
    }

    public static string GetSiteDirPath(string user, string site)
    {
        return Path.Combine(GetUserSitesDirPath(user), site);
    }

    /// <summary>The user's own temporary folder (Windows: AppData\Local\Temp; elsewhere ~/.cache).</summary>
    public static string GetUserTempDirPath(string user)
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.Combine(GetUserHomeDirPath(user), "AppData", "Local", "Temp")
            : Path.Combine(GetUserHomeDirPath(user), ".cache");
    }

    /// <summary>
    /// The user's local application data, where versions before the common storage kept the
    /// address book.
    /// </summary>
    public static string GetOldUserLocalAppDataDirPath(string user)
    {
        var localAppData = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? Path.Combine(GetUserHomeDirPath(user), "AppData", "Local")
            : Path.Combine(GetUserHomeDirPath(user), ".local", "share");

        return Path.Combine(localAppData, CompanyDirectoryName, ProductDirectoryName);
    }

    public static string GetUserDeprecatedAddressBookPath(string username)
    {
        return Path.Combine(GetOldUserLocalAppDataDirPath(username), "AddrBook.book");
    }

    /// <summary>A single file name: not empty, no folder part, no character the file system refuses.</summary>
    public static bool IsSafeFileName(string fileName)
    {
        return !string.IsNullOrWhiteSpace(fileName)
               && fileName != "." && fileName != ".."
               && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
               && fileName.IndexOfAny(['/', '\\']) < 0;
    }

    private static string GetUserHomeDirPath(string user)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))!, user.Split('\\')[^1]);

        return new UnixUserInfo(user).HomeDirectory;
    }
}
