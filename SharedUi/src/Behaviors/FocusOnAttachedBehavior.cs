/*
 * Gives keyboard focus to an input element each time it is attached to the visual tree, by
 * subscribing to that event when the behavior attaches and unsubscribing when it detaches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;

namespace SharedUi.Behaviors;

public class FocusOnAttachedBehavior : Behavior<InputElement>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.AttachedToVisualTree += AssociatedObjectAttachedToVisualTree;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.AttachedToVisualTree -= AssociatedObjectAttachedToVisualTree;
        base.OnDetaching();
    }

    private void AssociatedObjectAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e) =>
        AssociatedObject?.Focus();
}
