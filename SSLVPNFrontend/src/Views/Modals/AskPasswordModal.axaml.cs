using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

/// <summary>The modal that unlocks the protected address book.</summary>
[PopupType(typeof(AskPasswordModalViewModel))]
public partial class AskPasswordModal : UserControl
{
    public AskPasswordModal()
    {
        InitializeComponent();
    }
}
