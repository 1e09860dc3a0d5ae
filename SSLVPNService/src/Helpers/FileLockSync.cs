using SSLVPNService.Helpers.Interfaces;

namespace SSLVPNService.Helpers;

/// <summary>
/// One lock for the address book files, shared by every request.
/// </summary>
public sealed class FileLockSync : IFileLockSync
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    public Task<bool> Wait(TimeSpan delay) => _semaphore.WaitAsync(delay);

    public void Release() => _semaphore.Release();
}
