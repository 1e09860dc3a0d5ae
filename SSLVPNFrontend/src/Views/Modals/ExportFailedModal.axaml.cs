/*
 * Backs a user control whose entire content comes from its paired markup, which is loaded once
 * when the constructor runs.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace SSLVPNFrontend.Views.Modals
{
    public class ExportFailedModal : UserControl
    {
        public ExportFailedModal()
        {
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Passing false skips loading, so the control stays without any content from markup.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml)
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
