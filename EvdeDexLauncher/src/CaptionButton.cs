/*
 * Lets a XAML button minimize, maximize or restore, or close its window through an attached string
 * property. Setting the property on a Button hooks that button's Click. On click, the window that
 * contains the button is looked up and the matching SystemCommands call is made. Strings other
 * than the three handled ones, and buttons that are not inside a window, do nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvdeDex.Launcher;

/// <summary>
/// Custom caption buttons have no system menu behind them, so the window
/// commands are raised directly.
/// </summary>
public static class CaptionButton
{
    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.RegisterAttached(
            "Action",
            typeof(string),
            typeof(CaptionButton),
            new PropertyMetadata(defaultValue: null, OnActionChanged));

    public static void SetAction(DependencyObject element, string? value)
        => element.SetValue(ActionProperty, value);

    public static string? GetAction(DependencyObject element)
        => (string?)element.GetValue(ActionProperty);

    private static void OnActionChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs args)
    {
        // Only a Button given a string is wired. Setting null, or setting the property on another
        // element type, attaches nothing.
        if (sender is not Button button || args.NewValue is not string action)
            return;

        // The lambda captures the action string current at this moment.
        button.Click += (_, _) => Run(button, action);
    }

    private static void Run(Button button, string action)
    {
        var window = Window.GetWindow(button);
        if (window is null)
            return;

        switch (action)
        {
            case "minimize":
                SystemCommands.MinimizeWindow(window);
                break;
            case "maximize":
                // The single maximize action toggles: a maximized window is restored, and any
                // other state is maximized.
                if (window.WindowState == WindowState.Maximized)
                    SystemCommands.RestoreWindow(window);
                else
                    SystemCommands.MaximizeWindow(window);
                break;
            case "close":
                SystemCommands.CloseWindow(window);
                break;
        }
    }
}
