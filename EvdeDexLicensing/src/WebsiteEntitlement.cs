using System;
using System.Linq;
using Microsoft.Win32;

namespace EvdeDex.Licensing;

/// <summary>
/// Decides whether the .NET app offers to preview a format or stands back.
/// </summary>
public sealed class WebsiteEntitlement
{
    private readonly ProductProfile _profile;
    private readonly KeyRing _keys;

    public WebsiteEntitlement(ProductProfile profile)
    {
        _profile = profile;
        _keys = new KeyRing(profile);
    }

    /// <summary>The keys this machine holds, for the screens that list them.</summary>
    public KeyRing Keys => _keys;

    /// <summary>
    /// Where this machine stands with one format, as of now.
    /// </summary>
    public EntitlementState Evaluate(FormatInfo format) => Evaluate(format, DateTimeOffset.UtcNow);

    /// <summary>
    /// Where this machine stands with one format. A store purchase licenses it outright; otherwise
    /// keys and the trial decide, and where those do not license it, another product's licensed
    /// converter still can.
    /// </summary>
    public EntitlementState Evaluate(FormatInfo format, DateTimeOffset now)
    {
        // Both checks return false off the store build, so only the store build is licensed
        // without a key here.
        if (StorePurchased() || StoreSoldWithoutTrial())
            return new EntitlementState(EntitlementKind.Licensed, 0, null);

        // Read from the licence root, which is per-user on the store build and per-machine
        // otherwise.
        var (trialStart, days, stripe) = ReadTrial();
        var state = Evaluate(_keys.StoredKeys(), format.LicensePrefix, _profile.BundlePrefix, trialStart, days, now, stripe);
        // A licensed answer from keys wins outright; converters are asked only when keys and the
        // trial leave the format unlicensed.
        if (state.Kind == EntitlementKind.Licensed) return state;

        // Converters are tried in the order product.json lists them, and the first licensed one
        // names the state.
        var converter = format.Converters.FirstOrDefault(ConverterLicensed);
        return converter == null
            ? state
            : new EntitlementState(EntitlementKind.Licensed, 0, null, LicensedVia: converter.Name);
    }

    private static bool ConverterLicensed(ConverterSource converter)
    {
        // Converters keep their state per user, whichever root this build uses.
        using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + converter.Storage, false);
        if (key == null) return false;

        // A manual state needs no key to say what it says.
        if (string.Equals(key.GetValue("ShellPreview") as string, "licensed", StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (var name in new[] { "LicenseKey", "PlusLicenseKey" })
        {
            if (key.GetValue(name) is not string raw) continue;
            if (LicenseKeyValidator.IsValidConverterKey(converter.Prefix, raw)) return true;
            // A plus prefix that is not four letters is treated as absent.
            if (converter.PlusPrefix.Length == 4
                && LicenseKeyValidator.IsValidConverterKey(converter.PlusPrefix, raw)) return true;
        }
        return false;
    }

    /// <summary>
    /// Records this machine's trial start if it has none; an existing start is never reset.
    /// </summary>
    public void StartTrialIfNeeded()
    {
        // Only the store build records a trial start; elsewhere no start is written, so the trial
        // never runs.
        if (!_profile.StoreBuild) return;
        using var key = _profile.LicenseRoot.CreateSubKey(_keys.RegistryPath, true)!;
        // Leaving an existing start alone means reinstalling or relaunching cannot restart the
        // trial.
        if (key.GetValue("TrialStartUtc") == null)
            key.SetValue("TrialStartUtc", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), RegistryValueKind.QWord);
    }

    /// <summary>
    /// Remembers the trial length and the storefront link.
    /// </summary>
    /// <param name="trialDays">0-365, where 0 means there is no trial.</param>
    public void SavePricing(int trialDays, string stripeLink)
    {
        if (!_profile.StoreBuild) return;
        using var key = _profile.LicenseRoot.CreateSubKey(_keys.RegistryPath, true)!;
        // A length outside 0-365 is ignored, keeping whatever was saved before.
        if (trialDays is >= 0 and <= 365)
            key.SetValue("TrialDays", trialDays, RegistryValueKind.DWord);
        // A blank link is ignored, so an earlier link is not wiped.
        if (!string.IsNullOrWhiteSpace(stripeLink))
            key.SetValue("StripeLink", stripeLink.Trim(), RegistryValueKind.String);
    }

    /// <summary>Whether this machine has ever been given a trial length.</summary>
    public bool HasSavedTrialDays
    {
        get
        {
            using var key = _profile.LicenseRoot.OpenSubKey(_keys.RegistryPath, false);
            // Checks the stored type too: a value written as anything but a DWORD counts as never
            // given.
            return key?.GetValue("TrialDays") is int;
        }
    }

    /// <summary>
    /// True when the current user bought a full licence through the store.
    /// </summary>
    private bool StorePurchased()
    {
        if (!_profile.StoreBuild) return false;
        using var key = Registry.CurrentUser.OpenSubKey(_keys.RegistryPath, false);
        return key?.GetValue("StorePurchase") is int purchased && purchased != 0;
    }

    /// <summary>
    /// On the store build a trial length of 0 means no trial is offered, so the app was bought:
    /// access is granted and recorded as a purchase.
    /// </summary>
    private bool StoreSoldWithoutTrial()
    {
        if (!_profile.StoreBuild) return false;
        // Creates the key even on a read, so the purchase flag can be written in the same pass.
        using var key = Registry.CurrentUser.CreateSubKey(_keys.RegistryPath, true)!;
        // With no saved length the default decides, so a default of 0 grants access on first run.
        var days = key.GetValue("TrialDays") is int d ? d : _profile.TrialDaysDefault;
        if (days != 0) return false;
        // Recorded so the grant survives a later change of trial length.
        key.SetValue("StorePurchase", 1, RegistryValueKind.DWord);
        return true;
    }

    /// <summary>
    /// Where this machine stands with the whole product, as of now.
    /// </summary>
    public EntitlementState EvaluateProduct() => EvaluateProduct(DateTimeOffset.UtcNow);

    public EntitlementState EvaluateProduct(DateTimeOffset now)
    {
        var states = _profile.Formats.Select(f => Evaluate(f, now)).ToArray();

        // The product is licensed only when every format is; otherwise the first format that is not decides.
        if (states.Length > 0 && states.All(s => s.Kind == EntitlementKind.Licensed))
            return states[0];
        // With no formats at all, the product reads as expired with the profile's link.
        return states.FirstOrDefault(s => s.Kind != EntitlementKind.Licensed)
            ?? new EntitlementState(EntitlementKind.Expired, 0, _profile.StripeLink, null);
    }

    /// <summary>
    /// Evaluates one format's state from raw values. Separate from Evaluate so the tests can cover it
    /// without a registry.
    ///
    /// A format is licensed by a key carrying its prefix or the bundle's; otherwise a running trial
    /// gives its days left, and anything else is expired.
    /// </summary>
    public static EntitlementState Evaluate(
        System.Collections.Generic.IReadOnlyList<string> keys, string formatPrefix, string bundlePrefix,
        long trialStartUnix, int trialDays, DateTimeOffset now, string? stripe)
    {
        if (KeyRing.CoversFormat(keys, formatPrefix, bundlePrefix))
            return new EntitlementState(EntitlementKind.Licensed, 0, null);

        // A start of 0 means no trial has run, which lands on expired.
        if (trialStartUnix > 0)
        {
            var left = TrialMath.DaysLeft(DateTimeOffset.FromUnixTimeSeconds(trialStartUnix), trialDays, now);
            // Zero or fewer days left falls through to expired.
            if (left > 0)
                return new EntitlementState(EntitlementKind.Trial, left, stripe);
        }
        return new EntitlementState(EntitlementKind.Expired, 0, stripe);
    }

    /// <summary>
    /// Trial start, day count and storefront link. A missing start means no trial has run here yet.
    /// </summary>
    private (long, int, string?) ReadTrial()
    {
        using var key = _profile.LicenseRoot.OpenSubKey(_keys.RegistryPath, false);
        var stripe = key?.GetValue("StripeLink") as string;
        // Link fallback order: saved link, then the profile's storefront link, then its buy URL.
        if (string.IsNullOrWhiteSpace(stripe)) stripe = _profile.StripeLink;
        if (string.IsNullOrWhiteSpace(stripe)) stripe = _profile.BuyUrl;
        // A saved 0 is not a usable length here and falls back to the default; store purchases are
        // decided before this.
        var days = key?.GetValue("TrialDays") is int d && d is >= 1 and <= 365 ? d : _profile.TrialDaysDefault;
        // Read as either QWORD or DWORD, since the start may have been written as either type.
        var start = key?.GetValue("TrialStartUtc") is long s ? s : key?.GetValue("TrialStartUtc") is int i ? i : 0L;
        return (start, days, string.IsNullOrWhiteSpace(stripe) ? null : stripe);
    }

    /// <summary>Adds a key to this machine's key ring.</summary>
    public ActivationResult Activate(string rawKey) => _keys.Add(rawKey);
}
