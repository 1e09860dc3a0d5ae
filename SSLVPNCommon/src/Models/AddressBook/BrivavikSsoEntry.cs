/*
 * Holds one single sign-on address book entry. The copy constructor turns any entry that carries
 * the gateway details into this type. The parameterless one is what System.Text.Json uses.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.Models.AddressBook;

/// <summary>
/// A gateway entry signed in through single sign-on: no login or password is stored, the session
/// cookie stands for them.
/// </summary>
public class BrivavikSsoEntry : IAddressBookEntryWithBrivavikInfos
{
    [Required]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string Description { get; set; }

    [Required]
    public bool AutoMount { get; set; }

    [Required]
    public bool IsFavorite { get; set; }

    [Required]
    public bool IsLastConnection { get; set; }

    [Required]
    public string Address { get; set; }

    /// <summary>
    /// 443 applies whenever the JSON gives no port.
    /// </summary>
    [Required]
    public ushort Port { get; set; } = 443;

    public ushort? FallbackPort { get; set; }

    public string? FallbackAddress { get; set; }

    public string? CertHash { get; set; }

    /// <summary>
    /// Only the listed members are copied; FallbackPort and FallbackAddress stay null on the new
    /// entry.
    /// </summary>
    public BrivavikSsoEntry(IAddressBookEntryWithBrivavikInfos entry)
    {
        Id = entry.Id;
        Name = entry.Name;
        Description = entry.Description;
        AutoMount = entry.AutoMount;
        IsFavorite = entry.IsFavorite;
        IsLastConnection = entry.IsLastConnection;
        Address = entry.Address;
        Port = entry.Port;
        CertHash = entry.CertHash;
    }

    [JsonConstructor]
    public BrivavikSsoEntry()
    {
    }
}
