/*
 * Lists three synchronization outcomes: no sync, a successful sync and a failed sync.
 */
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Labs.Notifications;
using Avalonia.Styling;
using ModuleApi;
using ReactiveUI;
using SharedUi;
using SSLVPNClientFrontend.Modules;
using SSLVPNClientFrontend.Services.AgentState;
using SSLVPNClientFrontend.Services.Misc;
using SSLVPNClientFrontend.Services.ViewManagement;

namespace SSLVPNClientFrontend.ViewModels;

/// <summary>
/// With no access modifier, this top-level enum is internal to its assembly.
/// </summary>
enum EMumSyncStatus
{
    NoSync,
    SyncSuccess,
    SyncError
}
