/*
 * The main launcher window. The constructor fills the static wording from App.Profile.
 * RefreshStatus then reads the product state and each format's state and applies StatusText's
 * wording to the status area and buttons. The buy, key, settings and troubleshoot handlers each
 * call RefreshStatus after their dialog returns. The theme toggle mirrors ThemeService and follows
 * its Changed event until the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Views;

public partial class WelcomeWindow : Window
{
    public WelcomeWindow()
    {
        InitializeComponent();
        // Passes RefreshStatus to LicenseWatcher as a callback; it is also called directly below
        // so the status is filled in at once.
        LicenseWatcher.Attach(this, RefreshStatus);
        var profile = App.Profile;
        TitleText.Text = profile.DisplayName;
        Title = "Welcome";
        // With one format this reads, for example, "<FriendlyName> files"; with more it uses the
        // profile's phrase.
        var formatSubject = profile.Formats.Length == 1
            ? profile.Formats[0].FriendlyName + " files"
            : profile.FormatPhrase;
        SubtitleText.Text = $"Thumbnails and a preview pane for {formatSubject}, inside Windows Explorer.";
        var singleFile = profile.Formats.Length == 1 ? $"a {profile.Formats[0].DisplayName} file" : "a supported file";
        Step2Text.Text = $"Click Preview pane on the same tab, or press Alt+P, then select {singleFile}.";
        Step3Text.Text = $"For a larger view, right-click {singleFile} and choose Open with, then Preview.";
        FooterText.Text = $"© {DateTime.Now.Year} Fabrikam Software • {profile.Domain}";
        RefreshStatus();
        RefreshThemeToggle();
        ThemeService.Changed += RefreshThemeToggle;
        // Removes the handler on close, so later theme changes no longer reach this window's
        // controls.
        Closed += (_, _) => ThemeService.Changed -= RefreshThemeToggle;
    }

    private void RefreshThemeToggle()
    {
        DarkModeToggle.IsChecked = ThemeService.IsDark;
        // The Match Windows link is hidden when the preference already follows the system.
        MatchWindowsLink.Visibility = ThemeService.Preference == ThemePreference.System
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// IsChecked is nullable; only true selects Dark, and false or null selects Light.
    /// </summary>
    private void DarkModeToggle_Click(object sender, RoutedEventArgs e) =>
        ThemeService.Set(DarkModeToggle.IsChecked == true ? ThemePreference.Dark : ThemePreference.Light);

    private void MatchWindows_Click(object sender, RoutedEventArgs e) =>
        ThemeService.Set(ThemePreference.System);

    public void RefreshStatus()
    {
        var perFormat = App.Entitlement.PerFormat();
        var state = App.Entitlement.Current;
        // Counts formats whose own state is Licensed. For example, 3 formats with 2 licensed gives
        // 2, which StatusText uses to choose the trial or expired wording.
        var licensed = perFormat.Count(p => p.State.Kind == EntitlementKind.Licensed);
        var view = StatusText.ForProduct(App.Profile, state, licensed);
        StatusTitle.Text = view.Title;
        StatusBody.Text = view.Body;
        BuyButton.Visibility = view.ShowBuy ? Visibility.Visible : Visibility.Collapsed;
        BuyButton.Content = view.BuyLabel;
        // Hidden for any product-level Licensed state, including a license through another
        // product.
        EnterKeyButton.Visibility = state.Kind == EntitlementKind.Licensed
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Refreshes only when Buy reports true.
        if (LicenseKeyWindow.Buy(this, App.Entitlement.PurchaseUrl(App.Entitlement.Current)))
            RefreshStatus();
    }

    private void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new LicenseKeyWindow { Owner = this };
        if (dialog.ShowDialog() == true)
            RefreshStatus();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
        // Refreshes whatever the dialog returns, since settings may have changed.
        RefreshStatus();
    }

    private void Troubleshoot_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SettingsWindow { Owner = this };
        // Selected before ShowDialog because ShowDialog blocks until the window closes.
        dialog.ShowSection("troubleshoot");
        dialog.ShowDialog();
        RefreshStatus();
    }

    private void OpenExplorer_Click(object sender, RoutedEventArgs e) => ExplorerFolders.OpenPictures();

    private void ShowWizard_Click(object sender, RoutedEventArgs e) =>
        new SetupWizard { Owner = this }.ShowDialog();
}
