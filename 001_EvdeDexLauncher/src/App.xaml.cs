using System.Windows;
using EvdeDex.Launcher.Services;
using EvdeDex.Launcher.Views;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher;

public partial class App
{
    public static ProductProfile Profile { get; private set; } = new();
    public static EntitlementService? Entitlement { get; private set; }
    public static PurchaseActivation? Purchases { get; private set; }

    /// <summary>
    /// Waits for ContentRendered so the claim dialog opens over a window that is already on screen;
    /// refresh runs only when the dialog reports a successful activation.
    /// </summary>
    private static void ClaimPendingPurchase(Window window, Action refresh)
    {
        window.ContentRendered += async (_, _) =>
        {
            if (await LicenseKeyWindow.ClaimPendingAsync(window))
                refresh();
        };
    }
}
