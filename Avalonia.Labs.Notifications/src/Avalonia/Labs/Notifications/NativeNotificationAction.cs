/*
 * Record describing one notification action: its caption, tag and optional icon.
 */
using Avalonia.Media.Imaging;

namespace Avalonia.Labs.Notifications;

public record NativeNotificationAction(string Caption, string Tag)
{
    public string Caption { get; init; } = Caption;

    public string Tag { get; init; } = Tag;

    /// <summary>
    /// Not a constructor parameter; set it with an object initializer.
    /// </summary>
    public Bitmap? Icon { get; init; }
}
