/*
 * Checks the messenger's subscription rules: each subscriber gets messages of its own type only, a
 * second subscription of the same handler throws, and after unsubscribing nothing more arrives.
 * Delivery is awaited through a semaphore, released once per received message.
 */
using ModuleApi;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using SharedLogging;

namespace Desktop.Tests;

public class MessengerTests
{
    [Fact]
    public async Task PublishedMessagesReachTheirSubscribersUntilTheyUnsubscribe()
    {
        var messenger = new Messenger(new LogManager());
        messenger.SetSynchronizationContext(null!);
        var states = new List<EModuleState>();
        var received = new SemaphoreSlim(0);
        void OnState(ModuleStateMessage message)
        {
            // The list is locked because the handler may run on another thread than the test.
            lock (states)
                states.Add(message.ModuleState);
            received.Release();
        }

        var shown = 0;
        Assert.True(messenger.Subscribe<ModuleStateMessage>(OnState));
        Assert.True(messenger.Subscribe<RequestShowMainWindowMessage>(_ => Interlocked.Increment(ref shown)));
        Assert.Throws<InvalidOperationException>(() => messenger.Subscribe<ModuleStateMessage>(OnState));

        messenger.Publish(new ModuleStateMessage { ModuleKey = ModulesKeys.VpnSsl, ModuleState = EModuleState.UpAndRunning });
        // Waiting with a timeout lets the test fail instead of hanging if the message is never
        // delivered.
        Assert.True(await received.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal([EModuleState.UpAndRunning], states);

        Assert.True(messenger.Unsubscribe<ModuleStateMessage>(OnState));
        Assert.False(messenger.Unsubscribe<ModuleStateMessage>(OnState));
        messenger.Publish(new ModuleStateMessage { ModuleKey = ModulesKeys.VpnSsl, ModuleState = EModuleState.Error });
        // No release within 300 ms shows the unsubscribed handler got nothing.
        Assert.False(await received.WaitAsync(TimeSpan.FromMilliseconds(300)));
        // The window-request subscriber never fires: it saw only state messages.
        Assert.Equal(0, shown);
    }
}
