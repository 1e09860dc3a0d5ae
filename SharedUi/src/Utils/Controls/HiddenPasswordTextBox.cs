/*
 * Builds a DockPanel holding a masking TextBox and a ToggleButton docked to its right. While the
 * toggle is checked, the TextBox reveals the password. Text is bound two-way from the outer
 * control through to the inner box. Watermark, UseFloatingWatermark and HorizontalContentAlignment
 * are only passed down. Password is just another read of Text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace SharedUi.Utils.Controls;

/// <summary>
/// A password field whose text is hidden unless the eye button beside it is held checked.
/// </summary>
public class HiddenPasswordTextBox : UserControl
{
    /// <summary>
    /// Registered as TwoWay by default, so a binding on Text writes typed text back to its source
    /// without stating a mode.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<HiddenPasswordTextBox, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<HiddenPasswordTextBox, string?>(nameof(Watermark));

    public static readonly StyledProperty<bool> UseFloatingWatermarkProperty =
        AvaloniaProperty.Register<HiddenPasswordTextBox, bool>(nameof(UseFloatingWatermark));

    private readonly TextBox _textBox;

    public HiddenPasswordTextBox()
    {
        var reveal = new ToggleButton { Content = "👁", VerticalAlignment = VerticalAlignment.Stretch };
        // The !! binding is two-way, so typing updates Text and setting Text updates the box. The
        // ! bindings flow only from this control down. RevealPassword follows the toggle's
        // IsChecked.
        _textBox = new TextBox
        {
            PasswordChar = '•',
            [!!TextBox.TextProperty] = this[!!TextProperty],
            [!TextBox.WatermarkProperty] = this[!WatermarkProperty],
            [!TextBox.UseFloatingWatermarkProperty] = this[!UseFloatingWatermarkProperty],
            [!TextBox.HorizontalContentAlignmentProperty] = this[!HorizontalContentAlignmentProperty],
            [!TextBox.RevealPasswordProperty] = reveal[!ToggleButton.IsCheckedProperty],
        };
        // The toggle is docked right and added first, so the TextBox, as the last child, fills the
        // remaining width.
        DockPanel.SetDock(reveal, Dock.Right);
        Content = new DockPanel { Children = { reveal, _textBox } };
    }

    public string? Text
    {
        get => GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>The password typed, the same as Text.</summary>
    public string? Password => Text;

    public string? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public bool UseFloatingWatermark
    {
        get => GetValue(UseFloatingWatermarkProperty);
        set => SetValue(UseFloatingWatermarkProperty, value);
    }

    public void FocusTextBox() => _textBox.Focus();
}
