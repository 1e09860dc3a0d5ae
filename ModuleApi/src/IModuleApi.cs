using Avalonia.Controls;

namespace ModuleApi;

/// <summary>
/// Contract each plug-in module implements so the host can load, display and drive it.
/// </summary>
public interface IModuleApi
{
    /// <summary>
    /// The name of the module plugin.
    /// </summary>
    string Name { get; }
    
    /// <summary>
    /// The unique identifier of the module plugin.
    /// </summary>
    string ModuleKey { get; }
    
    /// <summary>
    /// The version of the module plugin.
    /// </summary>
    string Version { get; }
    
    /// <summary>
    /// The icon of the module plugin.
    /// </summary>
    Control? Icon { get; set; }
    
    /// <summary>
    /// View model backing the module's UI.
    /// </summary>
    object? ViewModel { get; }
    
    /// <summary>
    /// The flyout menu item for the module plugin. Typically the root node of a flyout menu tree.
    /// For example, this item could have no associated click event handler, but contain multiple sub-items itself.
    /// </summary>
    NativeMenuItem? RootMenuItem { get; }
    
    /// <summary>
    /// Flyout content for the module plugin. Will be shown/hidden when the icon is clicked.
    /// If it is a Avalonia control it will be shown in a native flyout.
    /// If it is a ViewModel it will be shown in a flyout window.
    /// </summary>
    object? MenuFlyoutContent { get; }

    /// <summary>
    /// Starts the module once the host shows it; its dependencies come from the constructor
    /// context (IModuleConstructorContext).
    /// </summary>
    Task InitializeModule();

    /// <summary>
    /// Releases the module's resources before the host exits.
    /// </summary>
    Task Unload();

    /// <summary>
    /// Callback invocation when the external application opens a registered URL; true when the
    /// module handled it.
    /// </summary>
    Task<bool> HandleCustomUriInvocation(Uri customUri);
}
