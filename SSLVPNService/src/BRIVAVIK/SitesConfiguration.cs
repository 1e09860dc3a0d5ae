/*
 * Manages per-user site directories that hold OpenVPN client configuration. A site is created
 * either by copying a config file that must lie inside the user's temp directory, or by decoding
 * base64 gzip content. In both cases the file goes into a uniquely named directory created with
 * admin-only permissions, and that directory is deleted again if writing fails. A site can also be
 * replaced wholesale by the allowed entries of a zip archive. GetSiteConfigHash concatenates the
 * known files in a fixed order and hashes them with SHA-256 so the local configuration can be
 * compared with another hash, and config.ini supplies key=value settings such as the key timeout.
 */
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LanguageExt;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNService.Extensions.Exceptions;
using SSLVPNService.Helpers;
using SSLVPNService.BRIVAVIK.Interfaces;
using SSLVPNService.Storage;

namespace SSLVPNService.BRIVAVIK;

public class SitesConfiguration : ISitesConfiguration
{
    //
    // Essentials
    //
    private static readonly List<string> SiteConfigurationPossibleFiles =
    [
        "openvpn_client.ovpn",
        "config.ini",
        "*.pem",
        "sslvpn_connect.bat",
        "sslvpn_disconnect.bat",
        "linux_sslvpn_connect.sh",
        "linux_sslvpn_disconnect.sh",
        "macos_sslvpn_connect.sh",
        "macos_sslvpn_disconnect.sh"
    ];

    /// <summary>
    /// The hash depends on this order, and files that are absent are simply skipped. The wildcard
    /// "*.pem" accepted on extraction is replaced here by three explicit names, so any other .pem
    /// file is stored but does not affect the hash.
    /// </summary>
    private static readonly List<string> FilesOrderForHash =
    [
        "openvpn_client.ovpn",
        "config.ini",
        "CA.cert.pem",
        "openvpnclient.cert.pem",
        "openvpnclient.pkey.pem",
        "sslvpn_connect.bat",
        "sslvpn_disconnect.bat",
        "linux_sslvpn_connect.sh",
        "linux_sslvpn_disconnect.sh",
        "macos_sslvpn_connect.sh",
        "macos_sslvpn_disconnect.sh"
    ];

    private readonly ILog _logger;
    private readonly IFilesPermissions _filesPermissions;

    //
    // Instanciation
    //
    public SitesConfiguration(INamedLoggerProvider loggerProvider, IFilesPermissions filesPermissions)
    {
        _logger = loggerProvider.GetLogger(nameof(SitesConfiguration));
        _filesPermissions = filesPermissions;
        _logger.LogDebugDump("Created.");
    }

    //
    // Configurations path
    //
    public string GetSitesDirPath(string user)
    {
        // Path.Combine with a single argument returns it unchanged.
        return Path.Combine(FilesLocation.GetUserSitesDirPath(user));
    }

    public string GetSiteDirPath(string user, string site)
    {
        return Path.Combine(GetSitesDirPath(user), site);
    }

    /// <summary>
    /// Trims the name and turns spaces into hyphens, e.g. " My Site " becomes "My-Site". An unsafe
    /// or blank result becomes "openvpn-entry". The helper is given up to 50 attempts to find a
    /// free directory name, and a null result becomes an InternalException.
    /// </summary>
    private string GetUniqueSiteDirPath(string username, string baseSiteName)
    {
        // Filter the characters 
        var filteredBaseSiteName = baseSiteName.Trim().Replace(" ", "-");
        filteredBaseSiteName = FilesLocation.IsSafeFileName(filteredBaseSiteName)
            ? filteredBaseSiteName
            : "openvpn-entry";

        baseSiteName = filteredBaseSiteName;

        if (string.IsNullOrWhiteSpace(baseSiteName))
        {
            baseSiteName = "openvpn-entry";
        }

        var baseDirPath = GetSiteDirPath(username, baseSiteName);
        var uniqueDirName = LocalFiles.FindUniqueDirectoryName(baseDirPath, 50)
                            ?? throw new InternalException(Error.BrivavikSiteAlreadyExists,
                                "Too many sites with the same name");

        // CreateDirectory operation ignore ending directory separator
        uniqueDirName = uniqueDirName.TrimEnd(Path.DirectorySeparatorChar);

        return uniqueDirName;
    }

    private static List<string> GetSiteConfigurationPossibleFiles(string user, string site)
    {
        List<string> files = new();

        SiteConfigurationPossibleFiles
            .ForEach(fileName => { files.Add(Path.Combine(FilesLocation.GetSiteDirPath(user, site), fileName)); });

        return files;
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, two per hash byte.
    /// </summary>
    private static string ComputeHash(byte[] content)
    {
        var hashBytes = SHA256.HashData(content);

        var hashBuilder = new StringBuilder(64);

        foreach (var b in hashBytes)
        {
            hashBuilder.AppendFormat("{0:x2}", b);
        }

        return hashBuilder.ToString();
    }

    //
    // Configurations and credentials
    //
    public string AddSite(string user, string site, string confFilePath, bool keepName = false)
    {
        // Every rejection returns null rather than throwing, so callers must check for null.
        if (string.IsNullOrWhiteSpace(site) || string.IsNullOrWhiteSpace(confFilePath))
        {
            _logger.LogDump(ELogSeverity.Warn, "Cannot process empty strings.", "site", site, "confFilePath",
                confFilePath);
            return null;
        }

        // Check if site is safe and no path operation
        if (!FilesLocation.IsSafeFileName(site))
        {
            _logger.LogDump(ELogSeverity.Warn, "Invalid characters in site name.", "Site", site);
            return null;
        }

        // Splitting only on the backslash since we only support Windows
        string sanitizedUser = user.Split('\\')[^1];
        // The file is accepted if it lies in the temp directory of either the full account name or
        // its last backslash segment, e.g. "DOMAIN\alice" is also tried as "alice".
        if (!FileIsSafe(user, confFilePath) && !FileIsSafe(sanitizedUser, confFilePath))
        {
            _logger.LogDump(ELogSeverity.Warn, "OpenVPN config file is not considered safe.",
                "ConfFilePath", confFilePath);
            return null;
        }

        // Directory
        var siteDirPath = GetUniqueSiteDirPath(user, site);
        // The directory exists before the file name is checked, which is why each later rejection
        // deletes it recursively.
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(siteDirPath);
        _logger.LogDebugDump("Created site.", "Site", site, "Path", siteDirPath);

        // OpenVPN configuration file
        var siteOpenvpnConfigFileName = keepName ? Path.GetFileName(confFilePath) : "openvpn_client.ovpn";

        // Check if file name is safe and no path operation
        if (!FilesLocation.IsSafeFileName(siteOpenvpnConfigFileName))
        {
            _logger.LogDump(ELogSeverity.Warn, "Invalid file name.", "FileName", siteOpenvpnConfigFileName);
            Directory.Delete(siteDirPath, true);
            return null;
        }

        var siteOpenvpnConfigFile = Path.Combine(siteDirPath, siteOpenvpnConfigFileName);
        try
        {
            var sourceFile = new FileInfo(confFilePath);
            // CopyTo does not overwrite, but the directory was just made unique, so the target is
            // new.
            sourceFile.CopyTo(siteOpenvpnConfigFile);

            _filesPermissions.SetAdminOnlyPermissionsOnFile(siteOpenvpnConfigFile, true);
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Warn, ex, "Cannot copy OpenVPN config file.",
                "ConfFilePath", confFilePath,
                "Site", site);

            Directory.Delete(siteDirPath, true);
            return null;
        }

        return siteOpenvpnConfigFile;
    }

    /// <summary>
    /// Unlike AddSite, the caller-supplied fileName is used as the stored file name, and no
    /// temp-directory check applies because the content arrives inline.
    /// </summary>
    public async Task<string> AddSiteAsync(string user, string site, string fileName, string compressedContent)
    {
        if (string.IsNullOrWhiteSpace(fileName) ||
            string.IsNullOrWhiteSpace(compressedContent))
        {
            _logger.Log(ELogSeverity.Warn, "Cannot process empty strings for filename or compressedContent");
            return null;
        }

        if (!FilesLocation.IsSafeFileName(site))
        {
            _logger.LogDump(ELogSeverity.Warn, "Invalid characters in site name.", "Site", site);
            return null;
        }

        if (!FilesLocation.IsSafeFileName(fileName))
        {
            _logger.LogDump(ELogSeverity.Warn, "Invalid file name.", "FileName", fileName);
            return null;
        }

        //
        // Create unique directory for site
        //
        var siteDirPath = GetUniqueSiteDirPath(user, site);
        FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(siteDirPath);
        _logger.LogDebugDump("Created site.", "Site", site, "Path", siteDirPath);

        //
        // Create OpenVPN file unique config file
        //
        var siteOpenvpnConfigFile = Path.Combine(siteDirPath, fileName);
        try
        {
            // Decoding order is base64, then gzip, then file. Invalid base64 or gzip data throws
            // and is handled by the catch below.
            var gzipBytes = Convert.FromBase64String(compressedContent);
            using var memoryStream = new MemoryStream(gzipBytes);
            await using var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress);
            await using var outputFileStream =
                new FileStream(siteOpenvpnConfigFile, FileMode.OpenOrCreate, FileAccess.Write);
            await gzipStream.CopyToAsync(outputFileStream);
            await outputFileStream.FlushAsync();
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Warn, ex, "Failed to uncompress content to file.",
                "File", siteOpenvpnConfigFile);
            // The using-declared streams are disposed when the try block exits, before this catch
            // runs, so the written file is closed when the directory is deleted.
            Directory.Delete(siteDirPath, true);
            return null;
        }

        return siteOpenvpnConfigFile;
    }

    /// <summary>
    /// GetFullPath resolves ".." segments before the prefix test. The trailing separator keeps a
    /// sibling such as "...\alice2\x" from matching "...\alice". The file must exist and be at most
    /// 1048576 bytes (1 MiB). Any failure is logged and returns false.
    /// </summary>
    private bool FileIsSafe(string user, string filePath)
    {
        var userTempDirPath = FilesLocation.GetUserTempDirPath(user);

        // Ensure temp dir always terminates with a path separator for security
        if (!userTempDirPath.EndsWith(Path.DirectorySeparatorChar))
            userTempDirPath += Path.DirectorySeparatorChar;

        // This aligns exceptions to unsafe locations
        string fullFilePath;
        try
        {
            fullFilePath = Path.GetFullPath(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Warn, ex, "Invalid path provided.");
            return false; // Invalid path, unsafe.
        }
        
        // Check the absolute path of the file is under the user temp directory
        if (!fullFilePath.StartsWith(userTempDirPath))
        {
            _logger.LogDump(ELogSeverity.Warn, "File is not in the user temp directory.",
                "File", filePath,
                "UserTempDir", userTempDirPath);

            return false;
        }

        // Check the file exists
        if (!File.Exists(fullFilePath))
        {
            _logger.LogDump(ELogSeverity.Warn, "File does not exist",
                "File", filePath);
            return false;
        }

        // Check the file size
        var fileInfo = new FileInfo(fullFilePath);
        if (fileInfo.Length > 1048576L)
        {
            _logger.LogDump(ELogSeverity.Warn, "OpenVPN config file is too large.",
                "ConfFilePath", filePath,
                "Length", fileInfo.Length);

            return false;
        }

        // If all checks pass, the file is considered safe
        return true;
    }

    /// <summary>
    /// Returns an empty string for a missing directory. An existing directory with none of the
    /// listed files hashes zero bytes.
    /// </summary>
    public string GetSiteConfigHash(string user, string site)
    {
        var dirPath = FilesLocation.GetSiteDirPath(user, site);
        var siteDirInfo = new DirectoryInfo(dirPath);

        if (!siteDirInfo.Exists)
        {
            return string.Empty;
        }

        var content = ConcatenateConfigFiles(dirPath);
        var hash = ComputeHash(content);

        _logger.LogDebugDump("Computed local hash.", "Site", site, "Hash", hash);

        return hash;
    }

    private byte[] ConcatenateConfigFiles(string siteDirPath)
    {
        using var outputStream = new MemoryStream();
        // A file that cannot be read is logged and left out, so the hash is then computed over the
        // remaining files only.
        FilesOrderForHash.ForEach(fileName =>
        {
            var filePath = Path.Combine(siteDirPath, fileName);
            try
            {
                if (File.Exists(filePath))
                {
                    var fileContent = File.ReadAllBytes(filePath);
                    outputStream.Write(fileContent);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDump(ELogSeverity.Info, ex, "Config file cannot be written.", "ConfigFile", filePath);
            }
        });

        return outputStream.ToArray();
    }

    public TimeSpan GetSiteKeysExpirationTimeout(string user, string site)
    {
        // Int32.Parse throws on a non-integer value; e.g. "timeout=3600" yields one hour.
        var timeoutSec = Int32.Parse(GetSiteConfigIniValue(user, site, "timeout"));

        return TimeSpan.FromSeconds(timeoutSec);
    }

    private static string GetSiteConfigIniValue(string user, string site, string key)
    {
        return GetConfigIniFileContent(FilesLocation.GetSiteDirPath(user, site))[key];
    }

    private static Map<string, string> GetConfigIniFileContent(string configPath)
    {
        var path = Path.Combine(configPath, "config.ini");

        // Each line is split on '=' and only the first two parts are kept, so "a=b=c" maps a to
        // "b". A line without '=', including an empty line, throws on parameters[1], and a
        // repeated key makes ToDictionary throw.
        return File.ReadLines(path)
            .Select(line => line.Split('='))
            .ToDictionary(parameters => parameters[0], parameters => parameters[1])
            .ToMap();
    }

    /// <summary>
    /// The existing site is removed before extraction. A failure therefore leaves the old
    /// configuration gone and any already-extracted files in place, and returns false.
    /// </summary>
    public bool UpdateSiteConfigurationFromArchive(string user, string site, Stream zipContent)
    {
        RemoveSite(user, site);

        var siteDirPath = FilesLocation.GetSiteDirPath(user, site);
        try
        {
            FilesPermissions.GlobalInstance.CreateDirectoryWithAdminOnlyPermissions(siteDirPath);
            _logger.LogDebugDump("Created site.", "Site", site, "Path", siteDirPath);

            using var inputZipArchive = new ZipArchive(zipContent);
            // entry.Name drops any folder path, so nested entries land flat in the site directory.
            // ExtractToFile does not overwrite, so two matching entries with the same name make
            // the whole update fail.
            inputZipArchive.Entries
                .Where(e => FileUtils.FileMatches(e.Name, SiteConfigurationPossibleFiles))
                .ToList()
                .ForEach(entry =>
                {
                    var targetFilename = Path.Combine(siteDirPath, entry.Name);
                    entry.ExtractToFile(targetFilename);
                    _filesPermissions.SetAdminOnlyPermissionsOnFile(targetFilename, true);
                });
        }
        catch (Exception ex)
        {
            _logger.LogDump(ELogSeverity.Warn, ex, "Fail to extract config files from http zip.", "Site", site);
            return false;
        }

        _logger.LogDebugDump("Configuration unzipped and written in site path.", "Site", site, "Path", siteDirPath);

        return true;
    }

    /// <summary>
    /// Returns false when the directory is missing or its normalised full name does not begin with
    /// the computed site path. Otherwise it deletes the directory recursively and returns true.
    /// </summary>
    public bool RemoveSite(string user, string site)
    {
        var siteDirPath = FilesLocation.GetSiteDirPath(user, site);
        var inputDirInfo = new DirectoryInfo(siteDirPath);

        // Security checks, recursive deletion only on descendents site dir only
        var inputDirInfoIsInSiteDir = inputDirInfo.FullName.StartsWith(siteDirPath);

        if (!inputDirInfo.Exists || !inputDirInfoIsInSiteDir)
        {
            return false;
        }

        Directory.Delete(inputDirInfo.FullName, true);
        return true;
    }
}
