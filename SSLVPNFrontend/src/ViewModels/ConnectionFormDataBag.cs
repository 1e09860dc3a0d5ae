using SSLVPNFrontend.Models;

namespace SSLVPNFrontend.ViewModels;

/// <summary>What the connection modal's form hands to the connect callback.</summary>
public sealed class ConnectionFormDataBag
{
    public required string FormAddress { get; init; }
    public required string FormLogin { get; init; }
    public string? FormPassword { get; init; }
    public bool FormOtpChecked { get; init; }
    public string? FormOtpPassword { get; init; }
    public required ConnectionData ConnectionData { get; init; }
}
