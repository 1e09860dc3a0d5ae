/*
 * Routes published messages to subscribed callbacks, keyed by the exact static type given at the
 * Publish call, so a handler for a base record is not called for derived messages. Subscriptions
 * live in one dictionary of delegate sets, guarded by locking that dictionary.
 * SetSynchronizationContext must run before any Publish. Publish copies the matching set, then
 * queues each handler on the configured context, or on the thread pool when that context is null.
 * Handlers run after Publish returns, and their exceptions never reach the publisher.
 */
using System.Threading;
using SharedLogging.Abstractions;
using SharedLogging.Abstractions.Extensions;

namespace ModuleApi.Messaging;

public class Messenger : IMessageSubscriber, IMessagePublisher
{
    /// <summary>
    /// Each set holds Action&lt;TMessage&gt; delegates for the TMessage used as its key, and
    /// Publish relies on this to cast them back.
    /// </summary>
    private readonly IDictionary<Type, ISet<Delegate>> _subscriptionsByType = new Dictionary<Type, ISet<Delegate>>();
    private readonly ILog _logger;
    /// <summary>
    /// Separate flag so that configuring a null context still counts as configured; Publish then
    /// falls back to Task.Run.
    /// </summary>
    private bool _isSynchronizationContextConfigured;
    private SynchronizationContext _synchronizationContext;

    public Messenger(INamedLoggerProvider loggerProvider)
    {
        _logger = loggerProvider.GetLogger(nameof(Messenger));
    }

    /// <summary>
    ///     Configure synchronization context. Typically, this should be called once in the entry point of the application,
    ///     from the thread where window control is initialized.
    /// </summary>
    public void SetSynchronizationContext(SynchronizationContext synchronizationContext)
    {
        _synchronizationContext = synchronizationContext;
        _isSynchronizationContextConfigured = true;
    }

    public bool Subscribe<TMessage>(Action<TMessage> action) where TMessage : Message
    {
        var messageType = typeof(TMessage);

        lock (_subscriptionsByType)
        {
            if (_subscriptionsByType.TryGetValue(messageType, out var actionsByType))
            {
                // Delegates compare equal when target and method match, so subscribing the same
                // method group twice throws here.
                if (actionsByType.Contains(action))
                    throw new InvalidOperationException(
                        $"The same action cannot be subscribed more than once for a given type.");

                actionsByType.Add(action);
            }
            else
            {
                _subscriptionsByType.Add(messageType, new HashSet<Delegate> { action });
            }
        }

        return true;
    }

    public bool Unsubscribe<TMessage>(Action<TMessage> action) where TMessage : Message
    {
        var messageType = typeof(TMessage);
        bool wasRemoved;
        lock (_subscriptionsByType)
        {
            // A set emptied by removal stays in the dictionary, so Publish finds it and takes the
            // zero-count path.
            wasRemoved = _subscriptionsByType.TryGetValue(messageType, out var actionsByType) &&
                         actionsByType.Remove(action);
        }

        if (!wasRemoved)
            _logger.Log(ELogSeverity.Warn,
                "Did not remove any subscription, no subscriptions exist for that message type and action.");

        return wasRemoved;
    }

    public void Publish<TMessage>(TMessage message) where TMessage : Message
    {
        if (!_isSynchronizationContextConfigured)
            throw new InvalidOperationException("The synchronization context has not been configured.");

        var messageType = typeof(TMessage);

        _logger.LogDebugDump("Publishing message.", "Message type", messageType.Name);

        IReadOnlyCollection<Delegate> actions;
        lock (_subscriptionsByType)
        {
            // Copied under the lock so handlers run without holding it, and subscription changes
            // during dispatch leave this pass unchanged.
            actions = _subscriptionsByType.TryGetValue(messageType, out var subscriptions)
                ? [.. subscriptions]
                : [];
        }

        if (actions.Count is 0)
        {
            _logger.LogDebugDump(
                "Message was not dispatched to any subscribers, no subscriptions exist for that message type.",
                "Message type",
                messageType.Name);
            return;
        }

        using var typedActions = actions.Cast<Action<TMessage>>().GetEnumerator();
        while (typedActions.MoveNext())
        {
            var action = typedActions.Current;
            if (_synchronizationContext != null)
                _synchronizationContext.Post(_ => action(message), null);
            else
                Task.Run(() => action(message));
        }

        _logger.LogDebugDump("Message publishing completed.", "Message type", messageType.Name);
    }
}
