using System.Threading;

namespace ModuleApi.Messaging;

/// <summary>
/// Publishing side of the messenger.
/// </summary>
public interface IMessagePublisher
{
    /// <summary>
    ///     Publish a message.
    /// </summary>
    void Publish<TMessage>(TMessage message) where TMessage : Message;

    /// <summary>
    ///     Configure synchronization context. Typically, this should be called once in the entry point of the application,
    ///     from the thread where window control is initialized.
    /// </summary>
    void SetSynchronizationContext(SynchronizationContext synchronizationContext);
}
