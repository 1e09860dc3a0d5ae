/*
 * Code-behind for a user control with no logic of its own; the constructor only loads the
 * control's markup through InitializeComponent, so anything it shows or does comes from that
 * markup.
 */
using System.ComponentModel.DataAnnotations;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using JetBrains.Annotations;
using ReactiveUI;
using SSLVPNCommon.Extensions;
using SSLVPNCommon.Models;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SharedUi.Utils;
using SharedUi.Utils.Converters;

namespace SSLVPNFrontend.Utils.Controls;

public partial class EditOpenVpnAccess : UserControl
{
    /// <summary>
    /// InitializeComponent must run in the constructor so the markup's children exist before the
    /// control is shown.
    /// </summary>
    public EditOpenVpnAccess() => InitializeComponent();
}
