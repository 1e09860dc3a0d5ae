/*
 * Templated control that shows one connection log entry; colours and icon come from the entry's
 * type, error text from its optional error code. A click on the template's expand icon toggles
 * IsExpanded and turns the icon, and rows for firewall address, username and description are
 * hidden when their values are empty.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using JetBrains.Annotations;
using SSLVPNCommon.Extensions.Exceptions;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;

namespace SSLVPNFrontend.Utils.Controls;

public class LogItem : TemplatedControl
{
    public static readonly StyledProperty<bool> IsExpandedProperty =
        AvaloniaProperty.Register<LogItem, bool>(nameof(IsExpanded));

    public static readonly StyledProperty<SslVpnLogModel?> LogProperty =
        AvaloniaProperty.Register<LogItem, SslVpnLogModel?>(nameof(Log));

    /// <summary>
    /// Assigned in OnApplyTemplate; the pointer handler relies on it, so the template must contain
    /// PART_ExpandIcon.
    /// </summary>
    private PathIcon _expandIcon;

    public bool IsExpanded
    {
        get => GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    /// <summary>
    /// These getters read Log directly, so they assume Log has been set before the template binds
    /// to them.
    /// </summary>
    public bool IsError => Log.Type == SslVpnLogType.Error;
    public SolidColorBrush PrimaryColor => Log.Type.GetPrimaryColor();
    public SolidColorBrush SecondaryColor => Log.Type.GetSecondaryColor();
    public Geometry Icon => Log.Type.GetIcon();

    /// <summary>
    /// With no error code the text defaults to GatewayUnreachable, the same text the error mapping
    /// uses for unknown codes.
    /// </summary>
    public string LocalizedErrorMessage => Log.ConnectionErrorCode is not null
        ? Log.ConnectionErrorCode.Value.GetLocalizedErrorMessage()
        : TranslationsStatic.GatewayUnreachable;

    public SslVpnLogModel? Log
    {
        get => GetValue(LogProperty);
        set => SetValue(LogProperty, value);
    }
    
    private void ExpandIconPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        IsExpanded = !IsExpanded;
        // Turns the icon by 180 degrees while expanded and back to 0 when collapsed, so its
        // direction follows IsExpanded.
        _expandIcon.RenderTransform = new RotateTransform
        {
            Angle = IsExpanded ? 180 : 0
        };
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // The named parts are looked up once per template application; all four must exist in the
        // template, and Log must already be set because its fields are read here.
        _expandIcon = e.NameScope.Find<PathIcon>("PART_ExpandIcon");
        _expandIcon.PointerPressed += ExpandIconPointerPressed;

        var firewallAddress = e.NameScope.Find<Grid>("PART_FirewallAddress");
        // Visibility is fixed at template time from the current Log; a null or empty value hides
        // that row.
        firewallAddress.IsVisible = !string.IsNullOrEmpty(Log.FirewallAddress);
        var username = e.NameScope.Find<Grid>("PART_Username");
        username.IsVisible = !string.IsNullOrEmpty(Log.Id);
        var description = e.NameScope.Find<Grid>("PART_Description");
        description.IsVisible = !string.IsNullOrEmpty(Log.FirewallDescription);
    }
}
