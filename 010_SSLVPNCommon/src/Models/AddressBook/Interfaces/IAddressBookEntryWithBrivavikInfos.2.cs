namespace SSLVPNCommon.Models.AddressBook.Interfaces
{
    /// <summary>
    /// CertHash pins the server certificate for BRIVAVIK connections.
    /// </summary>
    public interface IAddressBookEntryWithBrivavikInfos : IAddressBookEntry
    {
        string Address { get; set; }
        ushort Port { get; set; }
        string CertHash { get; set; }
    }
}
