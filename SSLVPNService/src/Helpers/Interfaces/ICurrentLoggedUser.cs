using LanguageExt.Common;

namespace SSLVPNService.Helpers.Interfaces;

/// <summary>
/// The local user who sent the request being served.
/// </summary>
public interface ICurrentLoggedUser
{
    /// <summary>The user's name; a failure when no local caller is known.</summary>
    Result<string> GetCurrentUser();

    /// <summary>The identifier the user's files are stored under.</summary>
    Result<string> GetCurrentUserFull();
}
