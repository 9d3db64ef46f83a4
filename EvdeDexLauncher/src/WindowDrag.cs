using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvdeDex.Launcher;

/// <summary>
/// Attached behavior for calling DragMove on an arbitrary element's
/// left-button-down, for windows that draw their own title bar.
/// </summary>
public static class WindowDrag
{
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached(
            "Enable",
            typeof(bool),
            typeof(WindowDrag),
            new PropertyMetadata(defaultValue: false, OnEnableChanged));

    public static void SetEnable(DependencyObject element, bool value)
        => element.SetValue(EnableProperty, value);

    public static bool GetEnable(DependencyObject element)
        => (bool)element.GetValue(EnableProperty);

    private static void OnEnableChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        // Only setting the value to true hooks the handler; setting it back to false leaves the
        // existing handler in place.
        if (sender is not UIElement element || args.NewValue is not true)
            return;

        element.MouseLeftButtonDown += (_, eventArgs) =>
        {
            // A button on the bar must not drag the window instead of
            // being clicked.
            if (eventArgs.OriginalSource is DependencyObject source && IsInsideButton(source))
                return;
            var window = Window.GetWindow(element);
            // DragMove is skipped when the window is maximized or minimized, where the drag would
            // not move it.
            if (window is null || window.WindowState != WindowState.Normal)
                return;

            window.DragMove();
        };
    }

    /// <summary>
    /// Walks the visual tree from the clicked element up to the root, so a click on text inside a
    /// button still counts as a click on the button.
    /// </summary>
    private static bool IsInsideButton(DependencyObject source)
    {
        for (DependencyObject? current = source;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is Button)
                return true;
        }

        return false;
    }
}
