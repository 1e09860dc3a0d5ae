using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SSLVPNFrontend.ViewModels;

namespace SSLVPNFrontend.Views;

public class SslVpnFlyoutView: UserControl
{
    public SslVpnFlyoutView(SslVpnFlyoutViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.6.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
