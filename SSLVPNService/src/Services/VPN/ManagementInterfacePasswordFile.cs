/*
 * Writes a password to a new, randomly named, admin-only file in the OpenVPN working directory and
 * deletes that file on Dispose. The path in FilePath is valid from construction until disposal. A
 * second Dispose does nothing.
 */
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SSLVPNService.Configuration;
using static SharedLogging.Abstractions.Extensions.ILogExt;

namespace SSLVPNService.Services.VPN;

public class ManagementInterfacePasswordFile : IDisposable
{
    private readonly string _filePath;

    private readonly ILog _logger;
    private readonly IFilesPermissions _filesPermission;

    private bool _disposedValue;

    public string FilePath => _filePath;

    public ManagementInterfacePasswordFile(INamedLoggerProvider loggerProvider, IFilesPermissions filesPermission, string password)
    {
        _logger = loggerProvider.GetLogger("ManagementInterfacePasswordFile");
        _filesPermission = filesPermission;
        var workingDir = OpenvpnSettings.WorkingDirPath();
        _filePath = CreateSecureTempFile(workingDir, new[] { password });
    }

    public void Dispose()
    {
        if (_disposedValue)
        {
            return;
        }
        DeleteFile(_filePath);
        _disposedValue = true;
    }

    /// <summary>
    /// The empty file is created and restricted before the password is written, so the content
    /// never sits on disk under default permissions. A missing directory throws.
    /// </summary>
    private string CreateSecureTempFile(string path, string[] content)
    {
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException($"Directory {path} does not exist.");
        }

        var filePath = GenerateRandomFileName(path);

        using (File.Create(filePath))
        {
            _filesPermission.SetAdminOnlyPermissionsOnFile(filePath, true, false);
        }

        File.WriteAllLines(filePath, content);

        return filePath;
    }

    /// <summary>
    /// A failed delete is logged rather than thrown, so Dispose still marks the object as disposed.
    /// </summary>
    private void DeleteFile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Error, "An error occurred while deleting file.", ex, "File", path);
        }
    }

    /// <summary>
    /// Draws up to five new names while the candidate already exists. The last candidate is
    /// returned without another check.
    /// </summary>
    private static string GenerateRandomFileName(string path)
    {
        var filePath = Path.Combine(path, Path.GetRandomFileName());

        for (var i = 0; i < 5; i++)
        {
            if (File.Exists(filePath) == false)
            {
                break;
            }

            filePath = Path.Combine(path, Path.GetRandomFileName());
        }

        return filePath;
    }
}
