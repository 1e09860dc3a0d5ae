/*
 * Message asking to delete the single widget identified by its inherited key.
 */
namespace ModuleApi.Messaging.Messages
{
    public record DeleteWidgetMessage : WidgetMessageBase { }
}
