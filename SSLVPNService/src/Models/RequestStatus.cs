/*
 * Lists request outcome codes, with successes, general failures, firewall failures and a
 * bad-configuration code in separate numeric ranges.
 */
namespace SSLVPNService.Models;

public enum RequestStatus
{
    OK = 1,
    OK_NOT_SUPPORTED = 2,

    NOK = 10,
    /// <summary>
    /// Counts on from NOK, so this is 11.
    /// </summary>
    NOK_CERT,
    NOK_CERT_NEED_VALID,
    NOK_AUTH_FAIL,
    NOK_HOSTCHECK_FAIL,
    NOK_NO_STATUS,

    NOK_FIREWALL_NO_USER = 20,
    NOK_FIREWALL_NO_PASS,
    NOK_FIREWALL_INTERNAL_ERROR,
    NOK_FIREWALL_NOT_ALLOWED,
    NOK_FIREWALL_AUTH_FAIL,
    NOK_FIREWALL_FILE_NOT_FOUND,
    NOK_FIREWALL_INVALID_CHAR,

    NOK_BAD_CONFIG = 400
}
