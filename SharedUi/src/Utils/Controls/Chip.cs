/*
 * Shows a value as small 11-point text inside a rounded, padded border. Content, Color and
 * BackgroundColor only store values. OnPropertyChanged copies each change into the inner TextBlock
 * or into the border's Background, and that is the only way these values reach the screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SharedUi.Utils.Controls;

/// <summary>
/// A small rounded label: its text in Color on BackgroundColor.
/// </summary>
public class Chip : Border
{
    public static readonly StyledProperty<object?> ContentProperty = AvaloniaProperty.Register<Chip, object?>(nameof(Content));
    public static readonly StyledProperty<Color> ColorProperty = AvaloniaProperty.Register<Chip, Color>(nameof(Color), Colors.Black);
    public static readonly StyledProperty<Color> BackgroundColorProperty = AvaloniaProperty.Register<Chip, Color>(nameof(BackgroundColor), Colors.Transparent);

    /// <summary>
    /// This is the border's only child. The constructor installs it, and OnPropertyChanged writes
    /// its Text and Foreground.
    /// </summary>
    private readonly TextBlock _text = new() { FontSize = 11 };

    public Chip()
    {
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(8, 2);
        Child = _text;
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public Color Color
    {
        get => GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    public Color BackgroundColor
    {
        get => GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    /// <summary>
    /// Content is shown through ToString, so a null Content clears the text. Each color change
    /// builds a fresh SolidColorBrush rather than editing an existing one.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The base call runs first so Border keeps handling its own properties, such as Child and
        // Background.
        base.OnPropertyChanged(change);
        if (change.Property == ContentProperty)
            _text.Text = Content?.ToString();
        else if (change.Property == ColorProperty)
            _text.Foreground = new SolidColorBrush(Color);
        else if (change.Property == BackgroundColorProperty)
            Background = new SolidColorBrush(BackgroundColor);
    }
}
