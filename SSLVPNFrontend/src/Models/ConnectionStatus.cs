namespace SSLVPNFrontend.Models;

/// <summary>
/// Where a connection stands, as the module shows it.
/// </summary>
public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    Disconnecting,
    Disconnected,
    DisconnectedByUser,
    DisconnectedByError,
    ErrorOnConnect,
    ErrorOnCertificateValidation,
    TotpNeeded,
    TotpNeededAfterConfigurationUpdate,
    WaitingForBrowserCallback,
    NotComplete
}

/// <summary>The kinds of connection log line, written by name in the log file.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<SslVpnLogType>))]
public enum SslVpnLogType
{
    Error,
    Stopped,
    Up,
    Down
}

/// <summary>The state the module bar icon shows.</summary>
public enum ModuleIconState
{
    Processing,
    Valid,
    Error
}

public delegate void ConnectionStatusChangedHandler(ConnectionData connectionData);

public delegate void OpenConnectionModalHandler(ConnectionData connectionData, bool withDelay);

public delegate void CloseConnectionModalHandler(ConnectionData connectionData, bool withDelay);
