using System.Threading.Channels;

namespace SSLVPNService.Helpers;

internal sealed class AwaitableAutoreset
{
    /// <summary>
    /// Capacity one with DropNewest means repeated sets before a wait collapse into a single
    /// pending signal.
    /// </summary>
    private readonly Channel<bool> _channel = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropNewest });

    // Will cause the caller to wait until the event is triggered elsewhere via SetAsync
    public async Task WaitAsync(CancellationToken cancellationToken)
    {
        await _channel.Reader.ReadAsync(cancellationToken);
    }

    // Releases one waiting caller, or the next caller to wait if none is waiting yet
    public async Task SetAsync(CancellationToken cancellationToken)
    {
        try
        {
            // With DropNewest the write completes at once even when full, so SetAsync does not
            // block on a pending signal.
            await _channel.Writer.WriteAsync(true, cancellationToken);
        }
        catch (ArgumentException)
        {
            // We do not care if the write fails, that means there is a value still waiting
        }
        catch (Exception ex)
        {
            // Rethrowing this way resets the exception's stack trace to this line.
            throw ex;
        }
    }
}
