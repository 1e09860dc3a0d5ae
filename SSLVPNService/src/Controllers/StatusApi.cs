using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SSLVPNCommon.Models.Status;
using SSLVPNService.Helpers.Interfaces;
using SSLVPNService.Services.SessionMonitor;
using SSLVPNService.Services.Status;

namespace SSLVPNService.Controllers;

/// <summary>
/// Authorize makes an unauthenticated caller receive 401 before GetStatus runs.
/// </summary>
[ApiController]
[Authorize]
[Route("/status")]
public sealed class StatusApi : ControllerBase
{
    private IStatusService _statusService;
    private ICurrentLoggedUser _currentUserHelper;
    private ISessionMonitor? _sessionMonitor;

    public StatusApi(IStatusService statusService,
                     ICurrentLoggedUser currentUserHelper,
                     ISessionMonitor? sessionMonitor = null)
    {
        _statusService = statusService;
        _currentUserHelper = currentUserHelper;
        _sessionMonitor = sessionMonitor;
    }

    #region Public methods

    /// <summary>
    /// Возвращает статус соединения.
    /// </summary>
    /// <response code="200">Статус успешно возвращён.</response>
    /// <response code="400">Запрос не был корректным.</response>
    /// <response code="401">Клиент не прошёл аутентификацию.</response>
    /// <response code="500">Неожиданная ошибка на сервере.</response>
    [HttpGet]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public ActionResult<ServiceStatus> GetStatus()
    {
        // The status is looked up by the string form of the current user, so that text must match
        // the key the status service uses.
        var currentUser = _currentUserHelper.GetCurrentUser().ToString();
        
        // The result is returned as 200 as is; this action never produces 400 itself.
        var result = _statusService.GetStatus(currentUser);
        
        return Ok(result);
    }

    /// <summary>
    /// A session event of the caller's desktop (log out, screen locked...), handed to the session
    /// monitor that takes such events (macOS).
    /// </summary>
    [HttpPost]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public ActionResult PostSessionEvent([FromQuery] ESessionEventType sessionEvent)
    {
        if (_sessionMonitor is IMacOSSessionMonitor macOSSessionMonitor)
            macOSSessionMonitor.PostSessionStateEvent(sessionEvent, _currentUserHelper.GetCurrentUser().ToString());

        return Ok();
    }

    #endregion
}
