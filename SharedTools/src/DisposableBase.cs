/*
 * Gives subclasses one-time disposal through DisposeManagedResources, and lets them guard members
 * after disposal with RaiseIfAlreadyDisposed.
 */
namespace SharedTools;

public abstract class DisposableBase:IDisposable
{
    private volatile bool _alreadyDisposed;
    
    protected abstract void DisposeManagedResources();

    public void Dispose()
    {
        if (!_alreadyDisposed)
        {
            DisposeManagedResources();
            // The flag is set only after cleanup returns, so if DisposeManagedResources throws, a
            // later Dispose call runs it again.
            _alreadyDisposed = true;
        }
        GC.SuppressFinalize(this);
    }

    protected void RaiseIfAlreadyDisposed()
    {
        ObjectDisposedException.ThrowIf(_alreadyDisposed,this);
    }
}
