using System;
using System.IO;
using LanguageExt.Common;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SharedLogging.Targets;
using SSLVPNCommon;
using SSLVPNCommon.Exceptions;
using SSLVPNCommon.Extensions;
using SSLVPNService.Storage.Interfaces;

namespace SSLVPNService.Storage;

/// <summary>Encapsulates all locally-stored files (files that stay on the client-side).</summary>
public class LocalFiles : ILocalFiles
{
    /// <summary>Initializes a new instance of the <see cref="LocalFiles" /> class.</summary>
    public LocalFiles()
    {
    }

    /// <summary>Gets the settings path.</summary>
    /// <returns>The settings path.</returns>
    public static string GetSslVpnModuleSettingsPath()
    {
        // The settings file lives in common storage and is shared by all users, not stored per
        // user.
        return Path.Combine(FilesLocation.GetCommonStorageDirPath(), "ssl-vpn-settings.json");
    }

    ///<inheritdoc />
    public string GetUserAddressBookPath(string userFullIdentifier, string addressBookName)
    {
        return Path.Combine(FilesLocation.GetAddressbooksDirPath(), userFullIdentifier, addressBookName);
    }

    ///<inheritdoc />
    public Result<string> GetUserOldAddressBookPath(string user, string oldAddressBookName)
    {
        // The address book is looked up in the old per-user app-data location. The path is
        // converted implicitly into a successful Result.
        return Path.Combine(FilesLocation.GetOldUserLocalAppDataDirPath(user), oldAddressBookName);
    }

    ///<inheritdoc />
    public string GetUserAddressBookMetadataPath(string userFullIdentifier, string addressBookMetadataName)
    {
        return Path.Combine(FilesLocation.GetAddressbooksDirPath(), userFullIdentifier, addressBookMetadataName);
    }

    /// <summary>
    /// Finds a unique directory name for the given base path.
    /// </summary>
    /// <param name="basePath">The base path to use for finding a unique directory name.</param>
    /// <param name="maxSuffix">The maximum number of suffixes to try before giving up.</param>
    /// <returns>A unique directory name based on the given base path.</returns>
    public static string FindUniqueDirectoryName(string basePath, int maxSuffix = 50)
    {
        var uniquePath = basePath;

        // A trailing separator is added so that the first existence check tests the directory
        // itself. A candidate that carries a suffix has no separator, for example "base(1)".
        if (!uniquePath.EndsWith(Path.DirectorySeparatorChar))
            uniquePath += Path.DirectorySeparatorChar;

        var suffix = 1;
        while (Directory.Exists(uniquePath))
        {
            // The limit is reached once "(49)" was tried too, after 50 tries with the base path.
            // This is the check that stops the loop from running forever.
            if (suffix >= maxSuffix) // something went catastrophically wrong!
                throw new InvalidOperationException($"Could not find a unique directory name after {maxSuffix} tries.");

            // Suffixes are appended to the original basePath. For "C:\x", this gives "C:\x(1)",
            // then "C:\x(2)", and so on.
            uniquePath = $"{basePath}({suffix})";
            suffix++;
        }

        return uniquePath;
    }

    /// <summary>
    /// Deletes the file at the given path if it exists and is a symbolic link.
    /// </summary>
    /// <param name="path">The path to the file.</param>
    /// <param name="logger">The logger.</param>
    public static void DeleteIfIsSymbolicLink(string path, ILog logger = null)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) return;
        // A non-null LinkTarget marks a symbolic link. Ordinary files are left untouched.
        if (fi.LinkTarget != null)
        {
            // This deletes the link itself, not the target it points to.
            fi.Delete();
            logger?.LogDump(ELogSeverity.Info, "Deleted symbolic link.", "Path", path);
        }
    }
}
