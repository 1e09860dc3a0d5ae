namespace SSLVPNService.Helpers;

/// <summary>
/// Runs one task at a time: starting a new one cancels the one still running and waits for it
/// to end first.
/// </summary>
public sealed class RetriggerableSingleInstanceTask : IAsyncDisposable
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CancellationTokenSource? _cancellation;
    private Task _running = Task.CompletedTask;

    public async Task<T> StartOrRestart<T>(Func<CancellationToken, Task<T>> work)
    {
        Task<T> task;
        await _lock.WaitAsync();
        try
        {
            await CancelRunning();
            _cancellation = new CancellationTokenSource();
            task = work(_cancellation.Token);
            _running = task;
        }
        finally
        {
            _lock.Release();
        }

        return await task;
    }

    public async Task StopIfRunning()
    {
        await _lock.WaitAsync();
        try
        {
            await CancelRunning();
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task CancelRunning()
    {
        if (_cancellation is null)
            return;

        await _cancellation.CancelAsync();
        try
        {
            await _running;
        }
        catch
        {
            // The cancelled task's own caller gets its outcome.
        }

        _cancellation.Dispose();
        _cancellation = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopIfRunning();
        _lock.Dispose();
    }
}
