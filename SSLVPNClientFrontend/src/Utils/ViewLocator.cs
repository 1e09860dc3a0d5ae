using Avalonia.Controls;
using Avalonia.Controls.Templates;
using SharedUi;

namespace SSLVPNClientFrontend.Utils;

/// <summary>
/// Builds the view of a view model from the assembly that holds the view model, so a module's
/// views are found inside its own load context: "XxxViewModel" is shown by "XxxView".
/// </summary>
internal sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
        {
            return null;
        }

        var viewModelType = data.GetType();
        var viewName = viewModelType.FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var viewType = viewModelType.Assembly.GetType(viewName);

        if (viewType is null || Activator.CreateInstance(viewType) is not Control view)
        {
            return new TextBlock { Text = "Not Found: " + viewName };
        }

        view.DataContext = data;
        return view;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
