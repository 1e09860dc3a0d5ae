/*
 * Message carrying several widget keys to delete in one request.
 */
namespace ModuleApi.Messaging.Messages
{
    public record DeleteWidgetsMessage : Message
    {
        public required string[] WidgetKeys { get; init; }
    }
}
