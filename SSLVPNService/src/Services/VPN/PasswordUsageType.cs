namespace SSLVPNService.Services.VPN;

/// <summary>
/// Unlimited is the zero value, so a default or unset field reads as Unlimited rather than OneTime.
/// </summary>
public enum PasswordUsageType
{
    /// <summary>
    ///     Initial usage of the password has happened and it can be used again
    /// </summary>
    /// <remarks>This is secondary usage</remarks>
    Unlimited,

    /// <summary>
    ///     Password was not used yet
    /// </summary>
    /// <remarks>This is initial usage</remarks>
    OneTime,

    /// <summary>
    ///     Password was used and its time to restart the application to be able to use it again
    /// </summary>
    AlreadyUsed
}
