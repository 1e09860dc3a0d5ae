namespace SSLVPNService.Services.SessionMonitor;

/// <summary>
/// Event arguments for when the active user on the <see cref="ISessionMonitor"/> changes. 
/// </summary>
public sealed class ActiveUserChangedEventArgs : EventArgs
{
	/// <summary>
	/// Null means there was no active user before or after the change.
	/// </summary>
	public string? OldUserName { get; init; }

	public string? NewUserName { get; init; }
}
