namespace ModuleApi.Messaging;

/// <summary>
/// Subscribing side of the messenger; a handler is identified by delegate equality.
/// </summary>
public interface IMessageSubscriber
{
    /// <summary>
    ///     Subscribe to messages of a type; true once subscribed.
    /// </summary>
    bool Subscribe<TMessage>(Action<TMessage> action) where TMessage : Message;

    /// <summary>
    ///     Unsubscribe from a type of messages using the same action used for subscribing.
    ///     If unsubscribe is called with an action that is not currently subscribed, the request is ignored.
    ///     True when a subscription was removed.
    /// </summary>
    bool Unsubscribe<TMessage>(Action<TMessage> action) where TMessage : Message;
}
