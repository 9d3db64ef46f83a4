/*
 * Dialog that activates a license key, whether the key is pasted, arrives after an in-app
 * purchase, or is claimed from a pending purchase. Buy, EnterKey and ClaimPendingAsync each build
 * the window through Create and show it modally. They return true only when Activate saved a key
 * and set DialogResult. During a purchase, a loop polls App.Purchases until a key arrives or the
 * time limit passes, then fills in and activates the key it gets. Closing the window or a
 * successful activation cancels that loop through the shared _waiting token. Keys that need
 * administrator rights are handed to an elevated run of the same executable.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Views;

public partial class LicenseKeyWindow : Window
{
    // How often the store is asked whether the payment arrived, and how long
    // the app keeps watching before it stops.
    static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(4);
    static readonly TimeSpan WaitLimit = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Token source of the current polling loop. StartPurchase cancels and replaces it; closing the
    /// window or a successful activation cancels it.
    /// </summary>
    CancellationTokenSource? _waiting;

    public LicenseKeyWindow()
    {
        InitializeComponent();
        var profile = App.Profile;
        SubtitleText.Text = profile.IsBundle
            ? $"Paste the {profile.BundlePrefix}-XXXX-XXXX-XXXX key from your purchase email. " +
              "Keys for a single file type work too. It is saved for every user on this PC, " +
              "and you can add more than one."
            : $"Paste the {profile.LicensePrefix}-XXXX-XXXX-XXXX key from your purchase email. " +
              $"A bundle key ({profile.BundlePrefix}-…) works too. It is saved for every user on this PC.";

        Loaded += (_, _) => KeyTextBox.Focus();
        // Cancelling on close ends the polling loop, whose catch then leaves the closed window's
        // controls untouched.
        Closed += (_, _) => _waiting?.Cancel();
    }

    /// <summary>
    /// Opens checkout and waits for the key to arrive once payment completes.
    /// </summary>
    public static bool Buy(Window? owner, string purchaseUrl)
    {
        var window = Create(owner);
        // Checkout starts before ShowDialog because ShowDialog blocks until the window closes.
        window.StartPurchase(purchaseUrl);
        // ShowDialog returns a nullable bool, so null and false both give false.
        return window.ShowDialog() == true;
    }

    /// <summary>For a customer who bought some other way and already has a key.</summary>
    public static bool EnterKey(Window? owner) => Create(owner).ShowDialog() == true;

    /// <summary>
    /// Completes a pending purchase when a window appears, so buying from an
    /// already-open app activates that app.
    /// </summary>
    public static async Task<bool> ClaimPendingAsync(Window owner)
    {
        // A product that is licensed already drops any pending purchase instead of claiming it, and
        // this method then reports false.
        if (!App.Purchases.HasPending)
            return false;

        if (App.Entitlement!.Current.Kind == EntitlementKind.Licensed)
        {
            App.Purchases.Clear();
            return false;
        }

        var key = await App.Purchases.ClaimAsync();
        // The owner may have been hidden or closed during the await; in that case no dialog is
        // shown.
        if (key is null || !owner.IsVisible)
            return false;

        var window = Create(owner);
        window.TitleText.Text = "Your purchase is complete";
        window.KeyTextBox.Text = key;
        window.ShowPaymentReceived();
        // Activation runs only once the dialog has rendered, so its message box opens over a
        // visible owner, with the purchase thank-you wording.
        window.ContentRendered += (_, _) => window.Activate(claimed: true);
        return window.ShowDialog() == true;
    }

    static LicenseKeyWindow Create(Window? owner)
    {
        var window = new LicenseKeyWindow();
        // With an owner the dialog sits over it; without one it centres on screen and gets its own
        // taskbar entry.
        if (owner is not null)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.ShowInTaskbar = true;
        }
        return window;
    }

    void StartPurchase(string purchaseUrl)
    {
        // When Begin reports that no purchase was started, the browser still opens, but no waiting
        // text or polling follows.
        var (url, started) = App.Purchases.Begin(purchaseUrl);
        ShellMaintenance.OpenUrl(url);
        if (!started)
            return;

        TitleText.Text = "Finish your purchase in the browser";
        ShowWaiting(
            $"{App.Profile.DisplayName} activates by itself as soon as your payment goes through.",
            "Keep this window open. Your key is emailed to you as well, and you can paste it " +
            "below at any time.",
            busy: true);
        BuyButton.Content = "Open checkout again";

        // Cancelling first means repeated Buy clicks leave only one polling loop running.
        _waiting?.Cancel();
        _waiting = new CancellationTokenSource();
        // The task is not awaited. Its continuations resume on the UI thread's context, so the
        // loop can update controls directly.
        _ = WaitForPurchaseAsync(_waiting.Token);
    }

    async Task WaitForPurchaseAsync(CancellationToken ct)
    {
        // With a 4-second interval and a 30-minute limit, about 450 claims are attempted at most.
        var deadline = DateTime.UtcNow + WaitLimit;
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                // The delay comes first, so the first claim happens one interval after checkout
                // opens. Cancellation during the delay or the claim jumps to the catch.
                await Task.Delay(PollInterval, ct);
                var key = await App.Purchases.ClaimAsync(ct);
                if (key is null)
                    continue;

                KeyTextBox.Text = key;
                ShowPaymentReceived();
                Activate(claimed: true);
                return;
            }

            // Reached only when the deadline passes without a key. The spinner stops, but the key
            // box stays usable.
            ShowWaiting(
                "Still waiting for your payment",
                "When it completes, paste the key from your purchase email below. " +
                "A purchase you finish later is also picked up the next time you open the app.",
                busy: false);
        }
        catch (OperationCanceledException)
        {
            // The window closed; there is nothing left to show.
        }
    }

    void ShowPaymentReceived() =>
        ShowWaiting("Payment received. Activating your license…", "", busy: true);

    void ShowWaiting(string title, string body, bool busy)
    {
        WaitingPanel.Visibility = Visibility.Visible;
        WaitingTitle.Text = title;
        WaitingBody.Text = body;
        // An empty body hides its text block, as in ShowPaymentReceived.
        WaitingBody.Visibility = body.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        WaitingProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    void KeyTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        StatusText.Text = "";
        // Any edit clears the previous error. Activate is enabled only if the text unlocks at
        // least one format for this profile.
        ActivateButton.IsEnabled = KeyRing.FormatsUnlockedBy(App.Profile, KeyTextBox.Text).Count > 0;
    }

    void KeyTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && ActivateButton.IsEnabled)
            Activate(claimed: false);
    }

    void Activate_Click(object sender, RoutedEventArgs e) => Activate(claimed: false);

    void Activate(bool claimed)
    {
        // The condition reads as Success || (RequiresElevation && TryElevatedActivate), since &&
        // binds tighter than ||. Elevation is attempted only when the direct save reports that it
        // needs it.
        var result = App.Entitlement!.ActivateLicense(KeyTextBox.Text);

        // A key that needs administrator rights is stored by re-entering the
        // binary elevated.
        if (result.Success || result.RequiresElevation && TryElevatedActivate(KeyTextBox.Text))
        {
            _waiting?.Cancel();
            App.Purchases.Clear();

            var name = App.Profile.DisplayName;
            var thanks = claimed ? $"{name} is activated. Thank you for your purchase!" : $"{name} is activated.";
            var refresh = MessageBox.Show(
                this,
                $"{thanks}\n\nRefresh File Explorer now so thumbnails appear for files it showed as plain icons? Open File Explorer windows will close.",
                name, MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (refresh == MessageBoxResult.Yes)
                ShellMaintenance.RefreshThumbnails();

            // This DialogResult is what makes ShowDialog return true to Buy, EnterKey or
            // ClaimPendingAsync.
            DialogResult = true;
            Close();
            return;
        }

        // The generic message applies when the result carries no error text.
        StatusText.Text = result.Error ?? "The license could not be saved.";
        if (claimed)
        {
            // The purchase went through but its key did not; leave it in the box
            // so activating it is one click.
            ShowWaiting("Payment received", "Your key is filled in below. Click Activate to save it.", busy: false);
        }
    }

    /// <summary>Runs <c>--activate</c> as administrator and reports whether the key is then installed.</summary>
    static bool TryElevatedActivate(string key)
    {
        var exe = Environment.ProcessPath;
        if (exe is null)
            return false;

        // The key is embedded in a quoted command-line argument, where a quote or backslash would
        // change how it is parsed, so such keys are refused.
        var normalized = LicenseKeyValidator.Normalize(key);
        if (normalized is null || normalized.IndexOfAny(new[] { '"', '\\' }) >= 0)
            return false;
        try
        {
            var startInfo = new ProcessStartInfo(exe, "--activate \"" + normalized + "\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            using var process = Process.Start(startInfo);
            // The wait is at most 60 seconds. Success is judged by whether the normalized key now
            // appears among the stored keys, not by the exit code.
            process?.WaitForExit(60000);
            return App.Entitlement!.StoredKeys().Contains(normalized);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false; // The administrator declined the elevation prompt.
        }
    }

    void Buy_Click(object sender, RoutedEventArgs e) =>
        StartPurchase(App.Entitlement!.PurchaseUrl(App.Entitlement.Current));

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
