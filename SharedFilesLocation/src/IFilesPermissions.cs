namespace SharedFilesLocation;

/// <summary>
/// Restricts files and directories to the administrators or to one user.
/// </summary>
public interface IFilesPermissions
{
    void SetAdminOnlyPermissionsOnFile(string path, bool write = true, bool execute = false);

    void CreateDirectoryWithAdminOnlyPermissions(string path);

    void SetUserOnlyPermissionsOnFile(string userName, string path, bool write = true, bool execute = false);

    void CreateDirectoryWithUserOnlyPermissions(string userName, string path);
}
