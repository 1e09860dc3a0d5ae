/*
 * Shows the main window a quarter of the way into the primary screen, hides it instead of closing
 * it when it is closed as a window, and opens menu-item flyouts on hover. Entering a menu item
 * shows that item's attached flyout and records it in a single tracker field. Pointer moves over
 * the window close the flyout once the cursor leaves the item's bounds. A HideCurrentFlyoutMessage
 * also closes it, so only one flyout is tracked at a time.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using ModuleApi.Messaging;
using ModuleApi.Messaging.Messages;
using SSLVPNClientFrontend.ViewModels;

namespace SSLVPNClientFrontend.Views;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Null while no flyout is open; while set, MenuItemPointerEntered opens no other flyout.
    /// </summary>
    private MenuFlyoutTracker? _currentDisplayedFlyout;

    public MainWindow(MainWindowViewModel mainWindowViewModel, IMessageSubscriber messageSubscriber)
    {
        DataContext = mainWindowViewModel;
        InitializeComponent();
        // set startup position
        var screen = Screens.Primary;
        // For example, a 1920x1080 screen puts the window's top-left corner at (480, 270); with no
        // primary screen it falls back to (100, 100).
        Position = screen != null
            ? new PixelPoint(screen.Bounds.Width / 4, screen.Bounds.Height / 4)
            : new PixelPoint(100, 100);

        TransparencyLevelHint = new List<WindowTransparencyLevel> { WindowTransparencyLevel.None };
        PointerMoved += MainWindowPointerMoved;
        messageSubscriber.Subscribe<HideCurrentFlyoutMessage>(
            (message) =>
            {
                CloseCurrentDisplayedFlyout();
            }
        );
    }

    #region Flyout functionality
    private void MainWindowPointerMoved(object? sender, PointerEventArgs pointerEventArgs)
    {
        if (_currentDisplayedFlyout == null)
        {
            return;
        }
        var currentPosition = pointerEventArgs.GetPosition(this);
        // Skips a move reported at the exact point where the flyout was opened, so that move does
        // not close it.
        if (currentPosition == _currentDisplayedFlyout.EnterPosition)
        {
            return;
        }

        var isOutsideMenuContainer = IsOutsideMenuItemContainerBounds(pointerEventArgs, this, _currentDisplayedFlyout.FlyoutSourceControl);

        if (isOutsideMenuContainer)
        {
            CloseCurrentDisplayedFlyout();
        }
    }
    private void CloseCurrentDisplayedFlyout()
    {
        _currentDisplayedFlyout?.Flyout.Hide();
        _currentDisplayedFlyout = null;
    }
    #endregion


    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only the WindowClosing reason is cancelled and turned into Hide, keeping the window
        // instance alive; any other reason closes normally.
        if (e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            base.OnClosing(e);
        }
    }

    private void MenuItemPointerEntered(object? sender, PointerEventArgs e)
    {
        // A second item entered while a flyout is open is ignored until the first is closed.
        if (sender is not Control ctl || _currentDisplayedFlyout != null)
        {
            return;
        }
        var flyout = FlyoutBase.GetAttachedFlyout(ctl);
        if (flyout == null)
        {
            return;
        }

        _currentDisplayedFlyout = new MenuFlyoutTracker(ctl, flyout, e.GetPosition(this));
        FlyoutBase.ShowAttachedFlyout(ctl);
    }

    private bool IsOutsideMenuItemContainerBounds(PointerEventArgs pointerEventArgs, Control refVisual, Control sourceControl)
    {
        // If the point cannot be translated, the item is treated as starting at the window origin.
        var topLeft = sourceControl.TranslatePoint(new Point(0, 0), this) ?? new Point(0, 0);
        var size = sourceControl.Bounds.Size;
        var cursorPosition = pointerEventArgs.GetPosition(refVisual);
        // Edges count as outside, so a cursor exactly on the item's border closes the flyout.
        return (cursorPosition.X <= topLeft.X ||
                cursorPosition.X >= topLeft.X + size.Width || 
                cursorPosition.Y <= topLeft.Y || 
                cursorPosition.Y >= topLeft.Y + size.Height);
    }

    private class MenuFlyoutTracker(Control ctl, FlyoutBase ctlFlyout, Point enterPosition)
    {
        internal Control FlyoutSourceControl { get; } = ctl;
        internal FlyoutBase Flyout { get; } = ctlFlyout;
        internal Point EnterPosition { get; } = enterPosition;
    }
}
