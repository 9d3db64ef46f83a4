/*
 * Loads the product profile from the install folder and builds the entitlement and purchase
 * services that views read through these static properties, so they must be set before any window
 * opens. The parsed arguments then pick a mode. The four helper modes do their work with no window
 * and shut down with exit code 0 on success or 1 otherwise. Every other mode applies the theme,
 * prepares the store install and runs the thumbnail cache step before opening its windows, and
 * each such window that stays open gets a hook to claim a pending purchase once it has rendered.
 */
using System.Windows;
using EvdeDex.Launcher.Services;
using EvdeDex.Launcher.Views;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher;

public partial class App
{
    /// <summary>
    /// Profile starts as an empty profile and is replaced in OnStartup; Entitlement and Purchases
    /// stay null until OnStartup assigns them.
    /// </summary>
    public static ProductProfile Profile { get; private set; } = new();
    public static EntitlementService? Entitlement { get; private set; }
    public static PurchaseActivation? Purchases { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Profile = ProductProfile.Load(AppContext.BaseDirectory);
        Entitlement = new EntitlementService(Profile);
        Purchases = new PurchaseActivation(Profile);
        var request = LaunchArgs.Parse(e.Args);

        // The elevated helper modes open no window; whoever started them reads the exit code.
        switch (request.Mode)
        {
            case LaunchMode.Activate:
                // A missing key is passed as an empty string rather than null.
                Shutdown(Entitlement.ActivateLicense(request.ActivateKey ?? "").Success ? 0 : 1);
                return;
            case LaunchMode.RemoveLeftovers:
                Shutdown(new Troubleshooter(Profile, Entitlement).ApplyForAllUsers("leftovers") ? 0 : 1);
                return;
            case LaunchMode.Takeover:
                // The format id is matched ignoring case; an unknown or missing id leaves format
                // null, so SetForAllUsers is not called and the exit code is 1.
                var format = Profile.Formats.FirstOrDefault(f =>
                    string.Equals(f.Id, request.TakeoverFormat, StringComparison.OrdinalIgnoreCase));
                Shutdown(format != null && HandlerTakeover.SetForAllUsers(format, request.TakeoverOn) ? 0 : 1);
                return;
            case LaunchMode.Fix:
                Shutdown(new Troubleshooter(Profile, Entitlement).ApplyForAllUsers(request.FixName ?? "") ? 0 : 1);
                return;
        }

        ThemeService.Apply();
        await Entitlement.PrepareStoreInstallAsync();
        ThumbnailCache.ClearOnceForVersion(Profile);

        switch (request.Mode)
        {
            case LaunchMode.Preview:
                // A file no format handles is passed over.
                var previews = request.Paths
                    .Select(path => (path, format: Profile.FormatFor(path)))
                    .Where(p => p.format != null)
                    .Select(p => new PreviewWindow(p.path, p.format!))
                    .ToList();
                // If no path maps to a format, for example when only unhandled files were passed,
                // the app shuts down without opening a window.
                if (previews.Count == 0)
                {
                    Shutdown();
                    return;
                }
                foreach (var preview in previews)
                {
                    // The reload task is discarded, so nothing waits for it to finish.
                    ClaimPendingPurchase(preview, () => _ = preview.ReloadLicenseAsync());
                    preview.Show();
                }
                break;
            case LaunchMode.Settings:
                var settings = new SettingsWindow();
                if (request.Section != null)
                    settings.ShowSection(request.Section);
                ClaimPendingPurchase(settings, settings.LoadLicense);
                settings.Show();
                break;
            case LaunchMode.Buy:
                // Buy and EnterKey show a modal dialog with no owner, and the app shuts down once
                // that dialog closes.
                LicenseKeyWindow.Buy(null, Entitlement.PurchaseUrl(Entitlement.Current));
                Shutdown();
                break;
            case LaunchMode.EnterKey:
                LicenseKeyWindow.EnterKey(null);
                Shutdown();
                break;
            default:
                var welcome = new WelcomeWindow();
                ClaimPendingPurchase(welcome, welcome.RefreshStatus);
                welcome.Show();
                break;
        }
    }

    /// <summary>
    /// Waits for ContentRendered so the claim dialog opens over a window that is already on screen;
    /// refresh runs only when the dialog reports a successful activation.
    /// </summary>
    private static void ClaimPendingPurchase(Window window, Action refresh)
    {
        // The handler is async void, so refresh runs after the claim dialog has closed.
        window.ContentRendered += async (_, _) =>
        {
            if (await LicenseKeyWindow.ClaimPendingAsync(window))
                refresh();
        };
    }
}
