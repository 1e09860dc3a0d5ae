using ReactiveUI.Validation.Helpers;

namespace SharedUi;

/// <summary>
/// Base of the view models: reactive, with validation rules, and disposable.
/// </summary>
public class ViewModelBase : ReactiveValidationObject, IDisposable
{
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
