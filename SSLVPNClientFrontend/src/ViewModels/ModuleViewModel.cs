using Avalonia.Controls;
using ModuleApi;
using SharedUi;

namespace SSLVPNClientFrontend.ViewModels;

/// <summary>
/// One entry of the module bar: the module's icon and, when it has one, its flyout.
/// </summary>
internal sealed class ModuleViewModel(IModuleApi module) : ViewModelBase
{
    public IModuleApi Module { get; } = module;

    public string ModuleKey => Module.ModuleKey;

    public Control? Icon => Module.Icon;

    public object? FlyoutContent => Module.MenuFlyoutContent;
}
