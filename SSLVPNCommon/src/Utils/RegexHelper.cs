using System.Text.RegularExpressions;

namespace SSLVPNCommon.Utils;

public static partial class RegexHelper
{
    /// <summary>
    /// Regex to check if string is IPv4 address or domain
    /// </summary>
    public const string Address = AddressPatternGroup + "|" + DomainPatternGroup;

    /// <summary>
    /// Regex to check if string is IPv4 address
    /// </summary>
    private const string AddressPatternGroup = @"(^((25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2})[.](25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2})[.](25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2})[.](25[0-5]|2[0-4][0-9]|[0-1]?[0-9]{1,2}))$)";

    /// <summary>
    /// Regex to check if string is domain
    /// </summary>
    private const string DomainPatternGroup = @"(^([a-zA-Z0-9]([a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)+[a-zA-Z0-9\-]{1,}$)";

    /// <summary>
    /// Each alternative carries its own ^ and $, so the whole string must match either the IPv4
    /// form or the domain form.
    /// </summary>
    [GeneratedRegex(Address)]
    public static partial Regex AddressRegex();


    /// <summary>
    /// Null is rejected here because IsMatch throws on null. A name with no dot, such as
    /// "localhost", matches neither form.
    /// </summary>
    public static bool IsValidAddress(string? address)
    {
        if (string.IsNullOrEmpty(address))
            return false;

        return AddressRegex().IsMatch(address);
    }
}
