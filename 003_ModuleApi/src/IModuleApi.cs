using System.ComponentModel;
using Avalonia.Controls;
using ModuleApi.Messaging;
using SharedLogging.Logging;
using SharedUi;
using Microsoft.Extensions.Logging;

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
    Control Icon { get; set; }
    
    /// <summary>
    /// View model backing the module's UI.
    /// </summary>
    ViewModelBase ViewModel { get; }
    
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
    /// Receives the concrete Messenger, so a module can both publish and subscribe.
    /// </summary>
    Task Initialize(Messenger messenger, INamedLoggerProvider loggerProvider);
    /// <summary>
    /// Takes no arguments, so any dependency it needs must already come from Initialize.
    /// </summary>
    void Start();
    /// <summary>
    /// Takes no arguments and returns nothing, so any release of resources must finish before it
    /// returns.
    /// </summary>
    void Unload();

    /// <summary>
    /// The logger instance for the module plugin.
    /// Set by the module loader.
    /// </summary>
    ILogger? Logger { get; set; }

    // Callback support
    
    /// <summary>
    /// Gets the list of callback URI scheme names that this module handles.
    /// Returns empty collection if module doesn't handle any callbacks.
    /// </summary>
    IEnumerable<string> AcceptedCallbackNames { get; }
    
    /// <summary>
    /// Callback invocation when the external application opens a registered URL.
    /// Return a Task that completes when callback processing is done.
    /// </summary>
    Func<Uri, Task>? Callback { get; }

    /// <summary>
    /// Raised when module properties such as Icon change, so the host can refresh its view.
    /// </summary>
    event PropertyChangedEventHandler PropertyChanged;
}
