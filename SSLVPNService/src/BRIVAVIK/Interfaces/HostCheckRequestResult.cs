using System.Security;

namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// Represents the result of a hostcheck request to BRIVAVIK.
/// </summary>
public sealed class HostCheckRequestResult
{
    /// <inheritdoc cref="Models.RequestStatus"/>
    public Models.RequestStatus Status { get; set; }

    /// <summary>
    /// If the request is a success, the token used to perform later operations.
    /// </summary>
    public SecureString Token { get; set; }

    /// <summary>
    /// If the request is a failure, an information message.
    /// </summary>
    public string Message { get; set; }
}
