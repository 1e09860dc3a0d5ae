/*
 * Sealed message with no data, so its type alone is the signal.
 */
namespace ModuleApi.Messaging.Messages;

public sealed record HideCurrentFlyoutMessage : Message
{
}
