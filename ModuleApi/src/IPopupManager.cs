/*
 * Popup manager contract: modules show or remove an IModalContract, while the configurable variant
 * maps view-model types to view factories and raises events when the shown content or the
 * pending-modal state changes.
 */
using Avalonia.Controls;
using System;

namespace ModuleApi;

public interface IPopupManager
{
    public void Show(IModalContract content);
    public void Remove();
    
}

public interface IPopupManagerConfig : IPopupManager
{
    public void Map(Type popupViewModelType, Func<UserControl> modalViewProvider, string modalViewTypeName);        

    public event PopupContentChangedEvent PopupContentChanged;
    public event PendingModalsChangedEvent PendingModalsChanged;
}
public delegate void PopupContentChangedEvent(UserControl newContent);
public delegate void PendingModalsChangedEvent(bool hasPendingModals);
