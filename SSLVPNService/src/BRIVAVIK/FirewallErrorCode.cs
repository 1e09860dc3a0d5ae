namespace SSLVPNService.BRIVAVIK;

/// <summary>
/// The codes the gateway answers a refused request with (the "code" of its JSON replies and the
/// ret/@code of its XML ones).
/// </summary>
public enum FirewallErrorCode
{
    BadLoginOrPassword = 1,
    AuthFail = 2,
    NotAllowed = 3,
    NoUser = 4,
    NoPass = 5,
    FileNotFound = 6,
    InvalidChar = 7,
    ZtnaFail = 8,
    Internal = 9,
}
