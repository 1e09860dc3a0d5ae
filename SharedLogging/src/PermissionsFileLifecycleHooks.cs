/*
 * Serilog file-sink hook that sets permissions on each log file the sink opens and hands the
 * stream back unchanged. Permissions are admin-only or limited to the current user, as chosen at
 * construction.
 */
using Serilog.Events;
using Serilog.Sinks.File;
using SharedFilesLocation;
using System.Text;

namespace SharedLogging;

class PermissionsFileLifecycleHooks : FileLifecycleHooks
{
    private bool _adminOnly;

    public PermissionsFileLifecycleHooks(bool adminOnly)
    {
        _adminOnly = adminOnly;
    }

    public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
    {
        if (_adminOnly)
            FilesPermissions.GlobalInstance.SetAdminOnlyPermissionsOnFile(path);
        else
            FilesPermissions.GlobalInstance.SetUserOnlyPermissionsOnFile(User.GetCurrentUsername(), path);

        return underlyingStream;
    }
}
