using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

// The launcher's view of the license state: trial, keys, and per-format switches. Entitlement
// logic lives in EvdeDex.Licensing; this adapts it for the UI.
public sealed class EntitlementService
{
    private readonly ProductProfile _profile;
    private readonly WebsiteEntitlement _website;

    public EntitlementService(ProductProfile profile)
    {
        _profile = profile;
        _website = new WebsiteEntitlement(profile);
        Switches = new FormatSwitches(profile);
    }

    public FormatSwitches Switches { get; }

    public bool IsStoreBuild => _profile.StoreBuild;

    public EntitlementState Current => _website.EvaluateProduct();

    public EntitlementState For(FormatInfo format) => _website.Evaluate(format);

    /// <summary>
    /// Rows follow the order of profile.Formats, and each state is evaluated once when the array is
    /// built.
    /// </summary>
    public IReadOnlyList<(FormatInfo Format, EntitlementState State)> PerFormat() =>
        _profile.Formats.Select(f => (f, For(f))).ToArray();

    public IReadOnlyList<string> StoredKeys() => _website.Keys.StoredKeys();

    // The state's own purchase link first, then the Stripe link, the buy page, and the site.
    public string PurchaseUrl(EntitlementState state) =>
        !string.IsNullOrWhiteSpace(state.PurchaseUrl) ? state.PurchaseUrl :
        !string.IsNullOrWhiteSpace(_profile.StripeLink) ? _profile.StripeLink :
        !string.IsNullOrWhiteSpace(_profile.BuyUrl) ? _profile.BuyUrl : _profile.SiteUrl;

    public ActivationResult ActivateLicense(string key) => _website.Activate(key);

    // Microsoft Store: the shell DLL checks the Store purchase, then the trial starts and
    // pricing is refreshed.
    public async Task PrepareStoreInstallAsync()
    {
        // Only store builds check a Store purchase and fetch pricing; other builds return before
        // any native or network call.
        if (!IsStoreBuild) return;

        // The native check runs on a worker thread so the caller's thread is not blocked, and it
        // finishes before the trial can start.
        await Task.Run(() => CheckStorePurchase());

        // The trial starts only after the purchase check returns.
        _website.StartTrialIfNeeded();
        // With trial days already saved, pricing refreshes in the background.
        if (_website.HasSavedTrialDays)
            _ = RefreshPricingAsync();
        else
            await RefreshPricingAsync();
    }

    // A missing or mismatched shell DLL is ignored.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CheckStorePurchaseFn();

    private static void CheckStorePurchase()
    {
        try
        {
            // The DLL is loaded from the app's own folder by full path. A missing file, a missing
            // export or a DLL built for another architecture is swallowed by the filter below. Any
            // other exception still propagates.
            var module = NativeLibrary.Load(
                Path.Combine(AppContext.BaseDirectory, "EvdeDexShell.dll"));
            var export = NativeLibrary.GetExport(module, "EvdeDex_CheckStorePurchase");
            // The native return value is discarded; any result is recorded by the DLL, not read
            // here.
            Marshal.GetDelegateForFunctionPointer<CheckStorePurchaseFn>(export)();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
        }
    }

    // Website pricing: trial days and a Stripe payment link.
    private async Task RefreshPricingAsync()
    {
        try
        {
            // An 8-second timeout bounds the wait. When trial days are not yet saved, the caller
            // awaits this call.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var p = await http.GetFromJsonAsync<Pricing>(
                $"https://{_profile.Domain}/api/pricing?product={_profile.PricingProduct}");
            // A JSON null body leaves any saved pricing unchanged.
            if (p is null) return;
            var store = p.StripePaymentLink;
            // A store trial length, when present, takes precedence:
            // {"trialDays":14,"storeTrialDays":7} saves 7 days.
            _website.SavePricing(
                p.StoreTrialDays ?? p.TrialDays,
                store is not null && store.StartsWith("https://buy.stripe.com/", StringComparison.Ordinal) ? store : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
        }
    }

    /// <summary>
    /// TrialDays is a non-nullable int, so a response missing "trialDays" yields 0, not null.
    /// </summary>
    private sealed record Pricing(
        [property: JsonPropertyName("trialDays")] int TrialDays,
        [property: JsonPropertyName("storeTrialDays")] int? StoreTrialDays,
        [property: JsonPropertyName("stripePaymentLink")] string? StripePaymentLink);
}
