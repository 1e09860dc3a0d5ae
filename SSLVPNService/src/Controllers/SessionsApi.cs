/*
 * Each endpoint hands its work to the sessions service and turns the returned result into an
 * answer through Match. A failure becomes its HTTP status with the error body, and a success
 * becomes 200 with the value.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SSLVPNCommon.ApiServices.Sessions.Requests;
using SSLVPNCommon.Models.Session;
using SSLVPNService.Extensions;
using SSLVPNService.Helpers.Interfaces;
using SSLVPNService.Services.Sessions.Interfaces;

namespace SSLVPNService.Controllers;

/// <summary>
/// The calling user's gateway single sign-on sessions: an authorization code from the gateway's
/// portal is exchanged for a session cookie, which is kept per user and entry.
/// </summary>
[ApiController]
[Authorize]
[Route("/sessions")]
public sealed class SessionsApi : ControllerBase
{
    private readonly ISessionsService _sessionsService;
    private readonly ICurrentLoggedUser _currentLoggedUser;

    public SessionsApi(ISessionsService sessionsService, ICurrentLoggedUser currentLoggedUser)
    {
        _sessionsService = sessionsService;
        _currentLoggedUser = currentLoggedUser;
    }

    [HttpPost]
    public async Task<ActionResult> UpdateSessionCookie(SessionUpdateRequest request)
    {
        // The request body goes to the service unchanged, and the stored cookie is returned on
        // success.
        return (await _sessionsService.UpdateSessionCookie(request)).Match(cookie => Ok(cookie));
    }

    [HttpGet]
    public async Task<ActionResult> GetSessionCookies()
    {
        return (await _sessionsService.GetSessionCookies(_currentLoggedUser.GetCurrentUser().ToString())).Match(cookies => Ok(cookies));
    }

    [HttpDelete]
    public async Task<ActionResult> DeleteSessionCookie(SafeSessionCookie sessionCookie)
    {
        // When the service finds no matching cookie to delete, the answer is 404 rather than a
        // failure status.
        return (await _sessionsService.DeleteSessionCookie(sessionCookie)).Match(deleted => deleted ? Ok() : NotFound());
    }
}
