/*
 * Holds one BRIVAVIK address book entry: address and port with an optional fallback, login,
 * password and OTP flag, a certificate hash, and the auto-mount, favorite and last-connection
 * flags. It can also be built as a copy of another entry that has BRIVAVIK details.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.Models.AddressBook;

public class BrivavikEntry : IAddressBookEntryWithCredentials, IAddressBookEntryWithBrivavikInfos
{
    [Required]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string Description { get; set; }

    [Required]
    public bool AutoMount { get; set; }

    [Required]
    public string Login { get; set; }

    [Required]
    public string Password { get; set; }

    [Required]
    public string Address { get; set; }

    /// <summary>
    /// Only an entry made through the parameterless constructor starts at 443; the copy constructor
    /// takes the source's port.
    /// </summary>
    [Required]
    public ushort Port { get; set; } = 443;

    /// <inheritdoc />
    [Required]
    public bool Otp { get; set; }

    /// <inheritdoc />
    [Required]
    public string FallbackAddress { get; set; }

    /// <inheritdoc />
    [Required]
    public ushort? FallbackPort { get; set; }

    [Required]
    public bool IsFavorite { get; set; }

    [Required]
    public bool IsLastConnection { get; set; }

    public string CertHash { get; set; }

    /// <summary>
    /// Login, Otp and the fallback address and port are copied only from another BrivavikEntry; from any
    /// other source they keep their defaults.
    /// </summary>
    public BrivavikEntry(IAddressBookEntryWithBrivavikInfos entry)
    {
        Id = entry.Id;
        Name = entry.Name;
        Description = entry.Description;
        AutoMount = entry.AutoMount;
        Address = entry.Address;
        Port = entry.Port;
        IsFavorite = entry.IsFavorite;
        IsLastConnection = entry.IsLastConnection;
        CertHash = entry.CertHash;

        if (entry is BrivavikEntry brivavikEntry)
        {
            FallbackAddress = brivavikEntry.FallbackAddress;
            FallbackPort = brivavikEntry.FallbackPort;
            Login = brivavikEntry.Login;
            // Password is set to null even when copying another BrivavikEntry, so no copy carries
            // a password.
            Password = null;
            Otp = brivavikEntry.Otp;
        }
    }

    /// <summary>
    /// Used for deserialization; JSON values then arrive through the property setters.
    /// </summary>
    [JsonConstructor]
    public BrivavikEntry()
    {
    }
}
