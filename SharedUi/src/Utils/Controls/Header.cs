/*
 * Stacks two text lines with 4 units between them: a small faded breadcrumb over a large semibold
 * title. Each line is bound one-way to its styled property, so setting Title or Breadcrumb updates
 * the header with no further code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SharedUi.Utils.Controls;

/// <summary>
/// The header of a page: its breadcrumb above its title.
/// </summary>
public class Header : StackPanel
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<Header, string?>(nameof(Title));
    public static readonly StyledProperty<string?> BreadcrumbProperty = AvaloniaProperty.Register<Header, string?>(nameof(Breadcrumb));

    public Header()
    {
        Margin = new Thickness(24, 16);
        Spacing = 4;
        // Child order sets the layout: the breadcrumb is added first, so it sits above the title.
        // The indexer binds the TextBlock's Text to this control's property.
        Children.Add(new TextBlock { FontSize = 12, Opacity = 0.7, [!TextBlock.TextProperty] = this[!BreadcrumbProperty] });
        Children.Add(new TextBlock { FontSize = 24, FontWeight = FontWeight.SemiBold, [!TextBlock.TextProperty] = this[!TitleProperty] });
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Breadcrumb
    {
        get => GetValue(BreadcrumbProperty);
        set => SetValue(BreadcrumbProperty, value);
    }
}
