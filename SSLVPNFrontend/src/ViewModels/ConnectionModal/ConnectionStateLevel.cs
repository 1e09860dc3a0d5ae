/*
 * Lists the looks of the connection modal's state display. It also declares the callbacks through
 * which the modal submits its form, aborts, accepts a certificate hash and requests focus for a
 * field.
 */
namespace SSLVPNFrontend.ViewModels.ConnectionModal;

/// <summary>The look of the connection modal's state display and animation.</summary>
public enum ConnectionStateLevel
{
    None,
    Error,
    Success,
    Warning,
    Reverse,
    Animate,
    Connecting,
    Connected
}

public delegate Task ConnectionModalFormConnectHandler(ConnectionFormDataBag data);

public delegate Task AbortConnectionHandler();

public delegate Task ConnectionModalCertificateAcceptHandler(string? acceptedCertHash);

public delegate void ConnectionModalRequestFocusHandler(string fieldName);
