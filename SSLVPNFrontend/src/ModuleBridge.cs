/*
 * Immutable carrier handed to the state orchestrator: the module key, the tray root menu item and
 * a callback that replaces the module's displayed view model.
 */
using Avalonia.Controls;
using SharedUi;
using System;

namespace SSLVPNFrontend;

internal class ModuleBridge
{
    public ModuleBridge(string moduleKey, NativeMenuItem rootMenuItem, Action<ViewModelBase> setModuleContentHandler)
    {
        ModuleKey = moduleKey;
        RootMenuItem = rootMenuItem;
        SetModuleContentHandler = setModuleContentHandler;
    }

    public string ModuleKey { get; }

    public NativeMenuItem RootMenuItem { get; }

    public Action<ViewModelBase> SetModuleContentHandler { get; }
}
