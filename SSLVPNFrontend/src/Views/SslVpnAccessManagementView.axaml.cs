/*
 * Code-behind for the access management view: once a SslVpnAccessManagementViewModel becomes the
 * data context, its RequestFilterFocus event moves keyboard focus into PART_SearchBox, and
 * pressing a button opens that button's context menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views;

public partial class SslVpnAccessManagementView : UserControl
{
    public SslVpnAccessManagementView()
    {
        InitializeComponent();
    }

    // The view model is handed over after construction, by the shell's view locator.
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is SslVpnAccessManagementViewModel viewModel)
        {
            viewModel.RequestFilterFocus += AddressBookOnPropertyChanged;
        }
    }

    private void AddressBookOnPropertyChanged(object? sender, System.EventArgs e)
    {
        PART_SearchBox.Focus();
    }

    private void Button_PointerPressed(object? sender, RoutedEventArgs routedEventArgs)
    {
        // Senders that are not a Button, or that have no ContextMenu, are ignored.
        if (sender is Button { ContextMenu: {} contextMenu })
        {
            contextMenu.Open();
        }
    }

}
