/*
 * Holds one OpenVPN address book entry: login, password and OTP flag, the auto-mount, favorite and
 * last-connection flags, and the .ovpn configuration given by path, file name and content, with
 * HasOvpnFileChanged marking whether that file has changed.
 */
using System.ComponentModel.DataAnnotations;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.Models.AddressBook;

public class OpenVpnEntry : IAddressBookEntryWithCredentials
{
    [Required]
    public int Id { get; set; }

    public string Name { get; set; }

    [Required]
    public string Description { get; set; }

    [Required]
    public string Login { get; set; }

    [Required]
    public string Password { get; set; }

    public bool Otp { get; set; }

    [Required]
    public bool AutoMount { get; set; }

    public string OvpnFilePath { get; set; }

    public string OvpnFileName { get; set; }

    public string OvpnFileContent { get; set; }

    [Required]
    public bool IsFavorite { get; set; }

    [Required]
    public bool IsLastConnection { get; set; }

    [Required]
    public bool HasOvpnFileChanged { get; set; }
}
