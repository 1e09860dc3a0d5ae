namespace ModuleApi.Messaging.Messages;

/// <summary>
/// Carries no data; the host reacts to its type alone.
/// </summary>
public class RequestShowMainWindowMessage : Message
{
    public RequestShowMainWindowMessage()
    {
    }
}
