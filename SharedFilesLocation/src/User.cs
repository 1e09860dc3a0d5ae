namespace SharedFilesLocation;

/// <summary>
/// The account the current process runs as.
/// </summary>
public static class User
{
    public static string GetCurrentUsername() => Environment.UserName;
}
