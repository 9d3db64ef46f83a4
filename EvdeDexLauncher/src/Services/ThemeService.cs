/*
 * Chooses light or dark and writes matching brushes, system colour overrides and a Button style
 * into the application's resources. Preference reads the saved choice from the current user's
 * registry, and IsDark turns System into Windows' own app theme setting. Set saves the choice,
 * calls Apply and only then raises Changed, so listeners find the resources already replaced;
 * Apply reads Application.Current and so needs a running WPF application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// Saved as the member name through ToString and read back by Enum.TryParse, so renaming a member
/// makes saved choices read as System.
/// </summary>
public enum ThemePreference { System, Light, Dark }

/// <summary>
/// Light or dark windows: the user's choice, or Windows' app theme while the choice is System.
/// </summary>
public static class ThemeService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static string SettingsKey => $@"SOFTWARE\{App.Profile.StorageName}";

    /// <summary>
    /// Raised only by Set; a change of the Windows theme while System is chosen does not raise it.
    /// </summary>
    public static event Action? Changed;

    /// <summary>A missing or unknown value means System.</summary>
    public static ThemePreference Preference
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(SettingsKey);
            // Enum.TryParse also accepts digits, so a saved "5" yields an undefined value that
            // IsDark sends to its default arm, as for System.
            return Enum.TryParse(key?.GetValue("Theme") as string, out ThemePreference preference)
                ? preference
                : ThemePreference.System;
        }
    }

    public static bool IsDark => Preference switch
    {
        ThemePreference.Dark => true,
        ThemePreference.Light => false,
        _ => WindowsAppsDark(),
    };

    public static void Set(ThemePreference preference)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey, writable: true))
        {
            key.SetValue("Theme", preference.ToString(), RegistryValueKind.String);
        }
        // Apply runs first so Changed handlers see the new palette.
        Apply();
        Changed?.Invoke();
    }

    /// <summary>
    /// Puts the palette into the application's resources, where the windows look up their brushes
    /// and the system colours their backgrounds and text come from.
    /// </summary>
    public static void Apply()
    {
        var dark = IsDark;
        var resources = Application.Current.Resources;
        resources["SuccessBrush"] = Brush(dark ? "#6CCB5F" : "#107C10");
        resources["AccentBorderBrush"] = Brush(dark ? "#FCE100" : "#C19C00");
        resources["ErrorBrush"] = Brush(dark ? "#FF99A4" : "#C42B1C");
        resources["SecondaryForegroundBrush"] = Brush(dark ? "#A0A0A0" : "#605E5C");
        resources[SystemColors.WindowBrushKey] = Brush(dark ? "#202020" : "#FFFFFF");
        resources[SystemColors.WindowTextBrushKey] = Brush(dark ? "#FFFFFF" : "#000000");
        resources[SystemColors.ControlTextBrushKey] = Brush(dark ? "#FFFFFF" : "#000000");
        if (dark)
        {
            var button = new Style(typeof(Button));
            button.Setters.Add(new Setter(Control.BackgroundProperty, Brush("#2D2D2D")));
            button.Setters.Add(new Setter(Control.BorderBrushProperty, Brush("#707070")));
            resources[typeof(Button)] = button;
        }
        else
        {
            // Removing the implicit style gives buttons back their default look in light mode.
            resources.Remove(typeof(Button));
        }
    }

    private static bool WindowsAppsDark()
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        // Only an integer 0 counts as dark; 1, a missing key or a value of another type all give
        // light.
        return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
