/*
 * Message carrying a widget object under a key, plus a Delete flag; all three values are set only
 * through the constructor.
 */
using ModuleApi;
using ModuleApi.Messaging;

namespace ModuleApi.Messaging.Messages;

public record WidgetMessage : Message
{
    public WidgetMessage(string widgetKey, bool delete, object widget)
    {
        WidgetKey = widgetKey;
        Delete = delete;
        Widget = widget;
    }

    public string WidgetKey { get; }
    public bool Delete { get; }
    public object Widget { get; }
}
