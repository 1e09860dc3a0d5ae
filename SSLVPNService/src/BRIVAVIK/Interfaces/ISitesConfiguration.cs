namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// The users' site folders: the OpenVPN configurations of their entries and gateways.
/// </summary>
public interface ISitesConfiguration
{
    string GetSitesDirPath(string user);
    string GetSiteDirPath(string user, string site);
    string AddSite(string user, string site, string confFilePath, bool keepName = false);
    Task<string> AddSiteAsync(string user, string site, string fileName, string compressedContent);
    string GetSiteConfigHash(string user, string site);
    TimeSpan GetSiteKeysExpirationTimeout(string user, string site);
    bool UpdateSiteConfigurationFromArchive(string user, string site, Stream zipContent);
    bool RemoveSite(string user, string site);
}
