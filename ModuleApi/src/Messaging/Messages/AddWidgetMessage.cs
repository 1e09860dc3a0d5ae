namespace ModuleApi.Messaging.Messages
{
    /// <param name="Widget">
    /// For fault tolerance reasons this is an <see cref="object"/> and not a
    /// concrete type. (For example if main does not recognize this widget type it
    /// is better to silently refuse to add one than exploding because of
    /// serialization issues)
    /// </param>
    public record AddWidgetMessage : WidgetMessageBase { public required object Widget { get; init; } }
}
