using Avalonia.Controls;
using ModuleApi;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views.Modals;

/// <summary>The modal that asks for a .book file's password.</summary>
[PopupType(typeof(AskPasswordForImportExportModalViewModel))]
public partial class AskPasswordForImportExportModal : UserControl
{
    public AskPasswordForImportExportModal()
    {
        InitializeComponent();
    }
}
