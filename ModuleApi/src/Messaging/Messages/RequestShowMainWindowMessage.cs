namespace ModuleApi.Messaging.Messages;

/// <summary>
/// Carries no data; the host reacts to its type alone.
/// </summary>
public record RequestShowMainWindowMessage : Message
{
    /// <summary>The module whose page to show; null keeps the current page.</summary>
    public string? ModuleKey { get; init; }
}
