using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

/// <summary>The modal that sets, changes or removes the address book's password.</summary>
[PopupType(typeof(ProtectAccessModalViewModel))]
public partial class ProtectAccessModal : UserControl
{
    public ProtectAccessModal()
    {
        InitializeComponent();
    }
}
