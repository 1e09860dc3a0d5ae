/*
 * Drop-down control for picking an entry, drawn from a template with a main border and a toggle
 * button that opens a flyout. After the template is applied it paints itself from the current
 * connection data and subscribes to connection-state and service-availability events, repainting
 * on the UI thread each time. It is enabled and light only while disconnected with the service
 * reachable; otherwise it is greyed out and the toggle is disabled. Opening or closing the flyout
 * reshapes the corners so the box joins the open list, and choosing an item closes the flyout.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using SSLVPNCommon.ApiServices;
using SSLVPNFrontend.Lang;
using SSLVPNFrontend.Models;
using SSLVPNFrontend.ViewModels;
using SSLVPNFrontend.Views;

namespace SSLVPNFrontend.Utils.Controls;

public class MeshComboBox : TemplatedControl
{
    public static readonly StyledProperty<IEnumerable<EntryMetadataItemViewModel>?> ItemsSourceProperty =
        AvaloniaProperty.Register<MeshComboBox, IEnumerable<EntryMetadataItemViewModel>?>(nameof(ItemsSource));

    public static readonly StyledProperty<EntryMetadataItemViewModel?> SelectedItemProperty =
        AvaloniaProperty.Register<MeshComboBox, EntryMetadataItemViewModel?>(nameof(SelectedItem));

    public static readonly StyledProperty<string?> DisplayedConnectionProperty =
        AvaloniaProperty.Register<MeshComboBox, string?>(nameof(DisplayedConnection));

    public static readonly StyledProperty<Connection> ConnectionProperty =
        AvaloniaProperty.Register<MeshComboBox, Connection>(nameof(Connection));

    public static readonly StyledProperty<VpnServiceStateHandler> VpnServiceStateHandlerProperty =
        AvaloniaProperty.Register<MeshComboBox, VpnServiceStateHandler>(nameof(VpnServiceStateHandler));

    private Border _mainBorder;
    private Button _toggleButton;

    /// <summary>
    /// Stays false until the template parts are fetched, so UpdateComboBox does nothing before
    /// _mainBorder and _toggleButton exist.
    /// </summary>
    private bool _isInitialized;

    public IEnumerable<EntryMetadataItemViewModel>? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public EntryMetadataItemViewModel? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public string? DisplayedConnection
    {
        get => GetValue(DisplayedConnectionProperty);
        set => SetValue(DisplayedConnectionProperty, value);
    }

    public Connection Connection
    {
        get => GetValue(ConnectionProperty);
        set => SetValue(ConnectionProperty, value);
    }

    public VpnServiceStateHandler VpnServiceStateHandler
    {
        get => GetValue(VpnServiceStateHandlerProperty);
        set => SetValue(VpnServiceStateHandlerProperty, value);
    }

    /// <summary>
    /// Connection and VpnServiceStateHandler must be set before the template is applied, since both
    /// are used here without null checks.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        _mainBorder = e.NameScope.Get<Border>("PART_MainBorder");
        _toggleButton = e.NameScope.Get<Button>("PART_ToggleButton");

        // The toggle button's flyout is required; both events share one handler that reads IsOpen
        // to decide the shape.
        _toggleButton.Flyout!.Opened += OnFlyoutStateChanged;
        _toggleButton.Flyout.Closed += OnFlyoutStateChanged;

        // Set before the first UpdateComboBox call, otherwise that call would return early and the
        // control would keep its template colours.
        _isInitialized = true;

        UpdateComboBox(Connection.CollectData());
        
        VpnServiceStateHandler.SslVpnServiceAvailableChanged += VpnServiceStateHandlerSslVpnServiceAvailableChanged;
        Connection.ConnectionStateChanged += ConnectionStateChanged;

        // Any property change reaches the handler, which filters down to SelectedItem.
        PropertyChanged += MeshComboBox_PropertyChanged;
    }

    private void MeshComboBox_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only a change of SelectedItem closes the flyout, so picking an item dismisses the list;
        // other properties are ignored.
        if (e.Property.Name != nameof(SelectedItem))
            return;

        _toggleButton.Flyout!.Hide();
    }

    private void ConnectionStateChanged(ConnectionData connectionData)
    {
        // InvokeAsync queues the repaint on the UI thread, so this handler can be raised from any
        // thread without touching controls off it.
        Dispatcher.UIThread.InvokeAsync(() => UpdateComboBox(connectionData));
    }

    private void VpnServiceStateHandlerSslVpnServiceAvailableChanged(bool isAvailable, Exception? exception)
    {
        // The isAvailable and exception arguments are not used; the state is read again through
        // Connection.CollectData and IsServiceConnected.
        Dispatcher.UIThread.InvokeAsync(() => UpdateComboBox(Connection.CollectData()));
    }

    private void UpdateComboBox(ConnectionData connectionData)
    {
        if (!_isInitialized)
            return;

        // Both conditions are needed: a disconnected state with the service down, or any connected
        // state, takes the greyed-out branch and disables the toggle so the selection cannot
        // change.
        if (connectionData.IsDisconnected && VpnServiceStateHandler.IsServiceConnected)
        {
            _mainBorder.Background = new SolidColorBrush(Color.Parse("#FFFFFF"));
            _mainBorder.BorderBrush = new SolidColorBrush(Color.Parse("#D2D2D2"));
            _toggleButton.BorderBrush = new SolidColorBrush(Color.Parse("#D2D2D2"));
            _toggleButton.Background = new SolidColorBrush(Color.Parse("#D2D2D2"));
            _toggleButton.IsEnabled = true;
        }
        else
        {
            _mainBorder.Background = new SolidColorBrush(Color.Parse("#8293A4"));
            _mainBorder.BorderBrush = new SolidColorBrush(Color.Parse("#6C7C8D"));
            _toggleButton.BorderBrush = new SolidColorBrush(Color.Parse("#6C7C8D"));
            _toggleButton.Background = new SolidColorBrush(Color.Parse("#6C7C8D"));
            _toggleButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// CornerRadius runs top-left, top-right, bottom-right, bottom-left: when open, only the top
    /// outer corners stay rounded and the main border drops its bottom edge so the box meets the
    /// flyout below; when closed, the main border rounds its left side and the toggle its right
    /// side.
    /// </summary>
    private void OnFlyoutStateChanged(object? sender, EventArgs eventArgs)
    {
        if (_toggleButton.Flyout!.IsOpen)
        {
            _mainBorder.CornerRadius = new CornerRadius(6, 0, 0, 0);
            _mainBorder.BorderThickness = new Thickness(1, 1, 1, 0);
            _toggleButton.CornerRadius = new CornerRadius(0, 6, 0, 0);
        }
        else
        {
            _mainBorder.CornerRadius = new CornerRadius(6, 0, 0, 6);
            _mainBorder.BorderThickness = new Thickness(1);
            _toggleButton.CornerRadius = new CornerRadius(0, 6, 6, 0);
        }
    }
}
