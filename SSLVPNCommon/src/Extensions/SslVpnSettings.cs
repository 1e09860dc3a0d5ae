using Serilog.Events;

namespace SSLVPNCommon.Extensions;

/// <summary>
/// The service's saved settings.
/// </summary>
public class SslVpnSettings
{
    public LogEventLevel LogLevel { get; set; } = LogEventLevel.Information;
}
