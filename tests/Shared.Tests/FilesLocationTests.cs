/*
 * Checks the shared file-location helpers. Service paths must resolve to fixed directories under
 * /var/lib, and display names must convert to lowercase hyphenated file names. Only plain names
 * may pass the file-name check. New directories and files must get owner-only permissions for root
 * or for a named user. The permission test reads real ownership through Mono.Unix, so it expects
 * to run as root with a nobody account present.
 */
using Mono.Unix;
using SharedFilesLocation;

namespace Shared.Tests;

public class FilesLocationTests
{
    [Fact]
    public void ServicePathsFollowTheLinuxConventions()
    {
        // Site and session paths put the user name, then the site name, under the shared data
        // directory.
        Assert.Equal("/var/lib/velrabex/ssl-vpn-client/AddressBooks", FilesLocation.GetAddressbooksDirPath());
        Assert.Equal("/var/lib/velrabex/ssl-vpn-client/Sites/alice/office", FilesLocation.GetSiteDirPath("alice", "office"));
        Assert.Equal("/var/lib/velrabex/ssl-vpn-client/Sessions/alice", FilesLocation.GetUserSessionsDirPath("alice"));
        Assert.Equal("/root/.local/share/velrabex/ssl-vpn-client", FilesLocation.GetOldUserLocalAppDataDirPath("root"));
        // Spaces become hyphens and letters go lowercase: "SSL VPN Client-.txt" becomes
        // "ssl-vpn-client-.txt".
        Assert.Equal("ssl-vpn-client-.txt", PlatformConventionHelper.ConvertFileSystemObjectName("SSL VPN Client-.txt"));
    }

    /// <summary>
    /// Names with a path separator, the parent reference "..", or only whitespace must be rejected;
    /// ordinary names with dots, hyphens or underscores pass.
    /// </summary>
    [Theory]
    [InlineData("My-Site", true)]
    [InlineData("openvpn_client.ovpn", true)]
    [InlineData("../etc", false)]
    [InlineData("a/b", false)]
    [InlineData("..", false)]
    [InlineData(" ", false)]
    public void OnlyPlainFileNamesAreSafe(string name, bool safe)
    {
        Assert.Equal(safe, FilesLocation.IsSafeFileName(name));
    }

    [Fact]
    public void PermissionsRestrictNewDirectoriesAndFilesToTheirOwner()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own root.
        var root = Path.Combine(Path.GetTempPath(), $"perms-{Guid.NewGuid():N}");
        var adminDir = Path.Combine(root, "admin", "sites");
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(adminDir);
        var adminInfo = new UnixDirectoryInfo(adminDir);
        Assert.Equal("root", adminInfo.OwnerUser.UserName);
        Assert.Equal(FileAccessPermissions.UserReadWriteExecute, adminInfo.FileAccessPermissions);
        // The intermediate "admin" directory, created along the way, must also be 700, not only
        // the last one.
        Assert.Equal(FileAccessPermissions.UserReadWriteExecute, new UnixDirectoryInfo(Path.GetDirectoryName(adminDir)!).FileAccessPermissions);

        var userDir = Path.Combine(root, "nobody");
        FilesPermissions.GlobalInstance.CreateDirectoryWithUserOnlyPermissions("nobody", userDir);
        var file = Path.Combine(userDir, "session.cookie");
        File.WriteAllText(file, "cookie");
        // write true and execute false must give exactly read and write for the owner, the octal
        // mode 600.
        FilesPermissions.GlobalInstance.SetUserOnlyPermissionsOnFile("nobody", file, write: true, execute: false);
        var fileInfo = new UnixFileInfo(file);
        Assert.Equal("nobody", new UnixDirectoryInfo(userDir).OwnerUser.UserName);
        Assert.Equal("nobody", fileInfo.OwnerUser.UserName);
        Assert.Equal(FileAccessPermissions.UserRead | FileAccessPermissions.UserWrite, fileInfo.FileAccessPermissions);

        Directory.Delete(root, true);
    }
}
