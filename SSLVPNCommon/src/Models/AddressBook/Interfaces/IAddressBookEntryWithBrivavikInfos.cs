/*
 * Describes an address-book entry for a BRIVAVIK gateway: a required address and port, an optional
 * fallback address and port, and an optional certificate hash to pin.
 */
using System.ComponentModel.DataAnnotations;

namespace SSLVPNCommon.Models.AddressBook.Interfaces;

/// <summary>
/// CertHash pins the server certificate for BRIVAVIK connections.
/// </summary>
public interface IAddressBookEntryWithBrivavikInfos : IAddressBookEntry
{
    [Required]
    public string Address { get; set; } 
    [Range(0, 65535, ErrorMessage = "Please use a valid port.")]
    public ushort Port { get; set; }
    public ushort? FallbackPort { get; set; }
    public string? FallbackAddress { get; set; }
    public string? CertHash { get; set; }
    /// <summary>
    /// Default body: the label shown is the Name inherited from IAddressBookEntry.
    /// </summary>
    public string DisplayName() => Name;
}
