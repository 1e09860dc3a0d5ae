using SSLVPNService.Models;
using System.Collections.Generic;

namespace SSLVPNService.BRIVAVIK;

/// <summary>
/// Represents an error that occur during certificate retrieving.
/// </summary>
public struct CertificateError
{
    /// <summary>
    /// As a struct, a default instance has a null Message and a null Certificates list, so check
    /// before reading them.
    /// </summary>
    public RequestStatus RequestStatus { get; set; }

    public string Message { get; set; }

    public List<byte[]> Certificates { get; set; }
}
