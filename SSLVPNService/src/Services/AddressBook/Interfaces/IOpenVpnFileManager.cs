namespace SSLVPNService.Services.AddressBook.Interfaces;

/// <summary>
/// Moves .ovpn files between their base64 gzip form and the user's site folders.
/// </summary>
public interface IOpenVpnFileManager
{
    Task<string> CompressContentFromFileAsync(string path);
    Task<string> UncompressFileToSiteAsync(string username, string entryName, string ovpnFileName, string ovpnCompressFileContent);
}
