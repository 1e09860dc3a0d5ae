/*
 * Flattens the Windows host report into query arguments. The seven fixed keys are always added,
 * whatever their values, while each optional value is added only when it is not null. Booleans
 * become "1" or "0".
 */
namespace SSLVPNService.BRIVAVIK.Interfaces;

/// <summary>
/// Windows report sent to the gateway: the machine, the user, the system version and the health
/// of the antivirus and firewall.
/// </summary>
public sealed class WindowsBrivavikInfos : IHostBrivavikInfos
{
    public string ComputerDomain { get; set; }
    public string ComputerNetBios { get; set; }
    public string UserDomain { get; set; }
    public string UserName { get; set; }
    public bool IsAdmin { get; set; }
    public string SSLVPNVersion { get; set; }
    public SesInfos SESInfos { get; set; }
    public string? WindowsVersion { get; set; }
    public string? WindowsCurrentVersion { get; set; }
    public string? WindowsBuildNumber { get; set; }
    public string? WindowsProductName { get; set; }
    public bool? AntivirusStatus { get; set; }
    public bool? FirewallStatus { get; set; }

    public Dictionary<string, string> ToUrlQueryArguments()
    {
        // An unset string property puts a null value under its key here, rather than leaving the
        // key out.
        var arguments = new Dictionary<string, string>
        {
            { "os_type", "Windows" },
            { "sslvpn_version", SSLVPNVersion },
            { "computer_domain", ComputerDomain },
            { "computer_netbios", ComputerNetBios },
            { "user_domain", UserDomain },
            { "user_name", UserName },
            { "is_admin", IsAdmin ? "1" : "0" },
        };
        // A null SESInfos also drops ses_version, through the null-conditional access.
        Add("ses_version", SESInfos?.SesVersion);
        Add("windows_version", WindowsVersion);
        Add("windows_current_version", WindowsCurrentVersion);
        Add("windows_build_number", WindowsBuildNumber);
        Add("windows_product_name", WindowsProductName);
        // There are three outcomes: null drops the key, true gives "1" and false gives "0".
        Add("antivirus_status", AntivirusStatus is null ? null : AntivirusStatus.Value ? "1" : "0");
        Add("firewall_status", FirewallStatus is null ? null : FirewallStatus.Value ? "1" : "0");
        return arguments;

        // Each key reaches Add only once, so Dictionary.Add's duplicate-key exception cannot
        // occur.
        void Add(string key, string? value)
        {
            if (value is not null)
                arguments.Add(key, value);
        }
    }
}
