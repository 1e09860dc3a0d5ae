using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views;

public class SslVpnAccessManagementView: UserControl
{
    public SslVpnAccessManagementView()
    {
        InitializeComponent();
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
        if (sender is Button { ContextMenu: {} contextMenu })
        {
            contextMenu.Open();
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        this.PART_SearchBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("PART_SearchBox");
        this.PART_ScrollViewer = nameScope?.Find<global::Avalonia.Controls.ScrollViewer>("PART_ScrollViewer");
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal global::Avalonia.Controls.TextBox PART_SearchBox;

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal global::Avalonia.Controls.ScrollViewer PART_ScrollViewer;
}
