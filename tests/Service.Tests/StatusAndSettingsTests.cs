/*
 * Tests the running service's status and settings endpoints through its HTTP client. A status
 * request must come back with a set address book update time. A log level set through the settings
 * API must be read back by the next settings call, and that level decides whether the openvpn
 * command line gets a verbosity switch.
 */
using System.Net;
using System.Net.Http.Json;
using Serilog.Events;
using SharedFilesLocation;
using SSLVPNCommon.ApiServices.SettingsApi;
using SSLVPNCommon.Models.Status;
using SSLVPNService.Services.VPN;

namespace Service.Tests;

/// <summary>
/// The collection attribute makes xunit hand each test the same RunningService fixture, and it does
/// not run tests of one collection in parallel.
/// </summary>
[Collection(nameof(RunningService))]
public class StatusAndSettingsTests(RunningService service)
{
    [Fact]
    public async Task StatusAnswersTheCallingUser()
    {
        using var answer = await service.Client.Get("/status");

        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        var status = await answer.Content.ReadFromJsonAsync<ServiceStatus>();
        // A default value here would mean the service answered without having recorded any address
        // book update.
        Assert.NotEqual(default, status!.LastAddressBookUpdateTime);
    }

    [Fact]
    public async Task LogLevelIsSavedAndGivenToOpenvpn()
    {
        var settings = new SettingsApiService(service.Client);

        Assert.True(await settings.SetBackendLogLevelAsync(LogEventLevel.Debug));
        Assert.Equal(LogEventLevel.Debug, (await settings.GetSettingsAsync()).LogLevel);
        Assert.True(await settings.SetBackendLogLevelAsync(LogEventLevel.Verbose));
        Assert.Equal(LogEventLevel.Verbose, (await settings.GetSettingsAsync()).LogLevel);

        // These two cases show Verbose producing "--verb 4", while Information adds no "--verb"
        // switch at all.
        Assert.Contains("--verb 4", ManagementInterfaceHelper.BuildOpenvpnArguments("127.0.0.1", 7505, "pw", "c.ovpn", LogEventLevel.Verbose, FilesPermissions.GlobalInstance));
        Assert.DoesNotContain("--verb", ManagementInterfaceHelper.BuildOpenvpnArguments("127.0.0.1", 7505, "pw", "c.ovpn", LogEventLevel.Information, FilesPermissions.GlobalInstance));
    }

    [Fact]
    public async Task UnknownLogLevelIsRefused()
    {
        // "Loud" is not a name in Serilog's LogEventLevel, so the service must answer 400 instead
        // of storing the level.
        using var answer = await service.Client.PostWithoutContent("/settings/loglevel?level=Loud");

        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
    }
}
