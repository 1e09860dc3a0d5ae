using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog.Events;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;
using SSLVPNCommon.Extensions;
using SSLVPNService.Extensions;
using SSLVPNService.Services.Settings.Interfaces;

namespace SSLVPNService.Controllers;

/// <summary>
/// Every action requires an authenticated caller because the class carries Authorize; there is no
/// anonymous endpoint here.
/// </summary>
[ApiController]
[Route("/settings")]
[Produces("application/json")]
[Authorize]
public class SettingsApi : ControllerBase
{
    private readonly ILog _logger;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Создаёт экземпляр <see cref="SettingsApi"/>.
    /// </summary>
    /// <param name="loggerProvider">Провайдер журнала.</param>
    /// <param name="settingsService">Сервис настроек.</param>
    public SettingsApi(INamedLoggerProvider loggerProvider,
                       ISettingsService settingsService)
    {
        // The logger is named after this class, so its entries can be filtered by that context.
        _logger = loggerProvider.GetLogger(nameof(SettingsApi));

        _settingsService = settingsService;

        _logger.LogDebugDump("Created.");
    }

    /// <summary>
    /// Устанавливает новый уровень журналирования для всех контекстов.
    /// </summary>
    /// <param name="level">
    /// <para>Уровень журналирования, который неоходимо установить.</para>
    /// <para>Доступны только <see cref="LogEventLevel.Verbose" /> / <see cref="LogEventLevel.Debug" /> / <see cref="LogEventLevel.Information" />.</para>
    /// </param>
    /// <response code="200">Уровнь журналирования успешно установлен.</response>
    /// <response code="400">Недействительный уровень журналирования.</response>
    /// <response code="500">Неожиданная ошибка на сервере.</response>
    [HttpPost("loglevel")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> SetAllLogLevel([FromQuery] LogEventLevel level)
    {
        _logger.LogDebugDump("Received LogLevel.", "Level", level);

        // Only the debug levels and Information (debug logs off) pass; higher levels get 400, so
        // this endpoint never lowers the detail below Information.
        switch (level)
        {
            case LogEventLevel.Verbose:
            case LogEventLevel.Debug:
            case LogEventLevel.Information:
                break;

            default:
                // A rejected level is logged as a warning before returning, so refused attempts
                // leave a trace.
                _logger.LogDump(ELogSeverity.Warn, "Not acceptable log level.", "Level", level);
                return BadRequest();
        }

        // Validation must precede this call; moving it after would apply any level the query
        // binds.
        await _settingsService.SetLoggingLevelAsync(level);

        return Ok();
    }

    /// <summary>
    /// Возвращает текущие настройки сервиса.
    /// </summary>
    /// <response code="200">Текущие настройки сервиса успешно возвращены.</response>
    /// <response code="500">Неожиданная ошибка на сервере.</response>
    [HttpGet]
    [ProducesResponseType(typeof(SslVpnSettings), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status500InternalServerError)]
    public async Task<ActionResult<SslVpnSettings>> GetSettings()
    {
        var result = await _settingsService.GetSettingsAsync();

        _logger.LogDebugDump("Get settings result.", "Result", result);

        // Only the success branch is mapped to 200 here; anything else surfaces through the
        // framework's error handling as 500.
        return result.Match(settings => Ok(settings));
    }
}
