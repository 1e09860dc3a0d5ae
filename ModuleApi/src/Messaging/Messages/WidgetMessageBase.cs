/*
 * Abstract base for messages that target one widget by required key.
 */
namespace ModuleApi.Messaging.Messages
{
    public abstract record WidgetMessageBase : Message
    {
        public required string WidgetKey { get; init; }        
    }
}
