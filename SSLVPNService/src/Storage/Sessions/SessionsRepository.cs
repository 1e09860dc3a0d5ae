/*
 * Keeps session cookies as JSON files in a per-user sessions directory, one file for each address,
 * login and optional entry id. Saving and the one-argument delete act for the user that
 * ICurrentLoggedUser returns, while reads and the two-argument delete take the user name as a
 * parameter. Every file path comes from GetCookiePath, so a save and a delete for the same user,
 * address, login and entry id touch the same file. GetSessionCookie reads all of a user's files,
 * lets CookieHelper choose one, and deletes that cookie instead of returning it when it expires
 * within the buffer.
 */
using SSLVPNCommon.Models.Session;
using SSLVPNCommon.Utils;
using System.Text.Json;
using SharedFilesLocation;
using SharedLogging.Abstractions;
using SSLVPNService.Helpers.Interfaces;
using SharedLogging.Abstractions.Extensions;

namespace SSLVPNService.Storage.Sessions;

public class SessionsRepository : Interfaces.ISessionsRepository
{
    /// <summary>
    /// Minutes before expiry at which GetSessionCookie drops a cookie; passed to IsAboutToExpire.
    /// </summary>
    public const int ExpirationBufferingMinutes = 5;

    readonly ILog _logger;
    private readonly ICurrentLoggedUser _currentLoggedUser;
    private readonly IFilesPermissions _filesPermissions;

    public SessionsRepository(INamedLoggerProvider loggerProvider, ICurrentLoggedUser currentLoggedUser,
        IFilesPermissions filesPermissions)
    {
        _logger = loggerProvider.GetLogger(nameof(SessionsRepository));
        _currentLoggedUser = currentLoggedUser;
        _filesPermissions = filesPermissions;
    }

    #region --Methods-- (6)

    // Public Methods (5) 
    public async Task SaveSessionCookie(SessionCookie sessionCookie)
    {
        var currentUser = _currentLoggedUser.GetCurrentUser().ToString();

        var userSessionsDirPath = FilesLocation.GetUserSessionsDirPath(currentUser);
        // The directory must exist before WriteAllTextAsync, which fails when a directory in the
        // path is missing.
        _filesPermissions.CreateDirectoryWithUserOnlyPermissions(currentUser, userSessionsDirPath);

        _logger.LogDebugDump("Adding cookie session",
            new
            {
                ExpiresAt = sessionCookie.Cookie.Expires,
                User = currentUser
            });

        var cookiePath =
            GetCookiePath(currentUser, sessionCookie.Address, sessionCookie.Login, sessionCookie.EntryId);
        var serializedSessionCookie = JsonSerializer.Serialize(sessionCookie);
        // WriteAllTextAsync replaces an existing file, so saving again for the same address, login
        // and entry id overwrites the earlier cookie.
        await File.WriteAllTextAsync(cookiePath, serializedSessionCookie);
    }

    public async Task<SessionCookie?> GetSessionCookie(string firewallAddress, int? entryId, string sessionUser)
    {
        var sessionCookies = await GetSessionCookies(sessionUser);
        // The as cast turns a result of another ISessionCookie type into null, which is then
        // handled like no match.
        var sessionCookie = CookieHelper.GetCookie(sessionCookies, firewallAddress, entryId) as SessionCookie;

        if (sessionCookie == null)
        {
            return null;
        }

        if (sessionCookie.IsAboutToExpire(ExpirationBufferingMinutes))
        {
            _logger.LogDebugDump("Removing cookie session that is about to expire",
                new { ExpiresDate = sessionCookie.Cookie.Expires });
            // The path is rebuilt from the cookie's own address, login and entry id, so the file
            // removed is the one it was read from, and later reads no longer see it.
            await DeleteSessionCookie(sessionCookie, sessionUser);
            return null;
        }

        return sessionCookie;
    }

    public async Task<IEnumerable<SessionCookie>> GetSessionCookies(string sessionUser)
    {
        var sessionsCookieDirectoryPath = FilesLocation.GetUserSessionsDirPath(sessionUser);
        if (!Directory.Exists(sessionsCookieDirectoryPath))
        {
            // A missing directory yields an empty sequence instead of the exception
            // Directory.GetFiles would throw.
            return [];
        }

        var cookies = new List<SessionCookie>();
        // GetFiles is not filtered by the .cookie extension.
        var cookieFilesPaths = Directory.GetFiles(sessionsCookieDirectoryPath);
        
        foreach (var cookieFilePath in cookieFilesPaths)
        {
            var cookieFileContent = await File.ReadAllTextAsync(cookieFilePath);
            // Every file in the directory is read as a cookie; a file holding JSON null or no
            // valid JSON is skipped.
            SessionCookie? sc;
            try
            {
                sc = JsonSerializer.Deserialize<SessionCookie>(cookieFileContent);
            }
            catch (JsonException)
            {
                continue;
            }

            if (sc != null)
            {
                cookies.Add(sc);
            }
        }

        return cookies;
    }

    public async Task<bool> DeleteSessionCookie(SafeSessionCookie sessionCookie)
    {
        var currentUser = _currentLoggedUser.GetCurrentUser().ToString();
        return await DeleteSessionCookie(sessionCookie, currentUser);

    }

    /// <returns>
    /// <see langword="True"/> if the cookie was successfully deleted,
    /// <see langword="false"/> otherwise
    /// </returns>
    public async Task<bool> DeleteSessionCookie(ISessionCookie sessionCookie, string sessionUser)
    {
        var cookiePath = GetCookiePath(
            sessionUser,
            sessionCookie.Address,
            sessionCookie.Login,
            sessionCookie.EntryId
        );

        // A file that is already gone gives false rather than an exception, so deleting the same
        // cookie twice returns true and then false.
        if (!File.Exists(cookiePath))
        {
            _logger.LogDebugDump("Removing cookie session (File does not exist anymore)", new {ExpiresAt = sessionCookie.Expires, User = sessionUser});
            return false;
        }

        _logger.LogDebugDump("Removing cookie session", new {ExpiresAt = sessionCookie.Expires, User = sessionUser});
        // File.Delete is synchronous and is run on the thread pool so the method can await it.
        await Task.Run(() => File.Delete(cookiePath));
        return true;
    }

    // Private Methods (1) 

    private static string GetCookiePath(string user, string address, string login, int? entryId)
    {
        var invalidChars = Path.GetInvalidFileNameChars();

        var firewall = new string(address.Select(c => invalidChars.Contains(c) ? '-' : c).ToArray());
        var loginAsFileName = new string(login.Select(c => invalidChars.Contains(c) ? '-' : c).ToArray());
        // A missing entry id gives the prefix "manual_", so manual and entry-based cookies for the
        // same address and login stay in separate files.
        var cookiePrefix = entryId.HasValue ? $"{entryId}_" : "manual_";

        // For example, entry id 7, address "fw1" and login "user1" give "7_fw1_user1.cookie", and
        // with no entry id the name is "manual_fw1_user1.cookie".
        var cookieFileName = $"{cookiePrefix}{firewall}_{loginAsFileName}.cookie";
        return Path.Combine(FilesLocation.GetUserSessionsDirPath(user), cookieFileName);
    }
    #endregion --Methods--
}
