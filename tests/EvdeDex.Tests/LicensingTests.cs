/*
 * Pins the licensing library's logic to fixed inputs: launch arguments, product profile parsing,
 * loading and wording, trial day counting, website entitlement, key refusal and MSI feature
 * commands. A fixed Now keeps time-based results stable, and ProductProfileParseAndLoad reads
 * product.json from the test output folder, so the shipped profile must be copied there.
 */
using System.IO;
using EvdeDex.Licensing;

namespace EvdeDex.Tests;

public class LicensingTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Extensions come from the lower-cased id, so Format("A") gets ".a"; the prefix is empty
    /// unless given.
    /// </summary>
    private static FormatInfo Format(string id, string prefix = "") =>
        new() { Id = id, DisplayName = id, Extensions = new[] { "." + id.ToLowerInvariant() }, LicensePrefix = prefix };

    [Fact]
    public void LaunchArgsParse()
    {
        Assert.Equal(LaunchMode.Welcome, LaunchArgs.Parse(Array.Empty<string>()).Mode);

        var files = LaunchArgs.Parse(new[] { "a.psd", "\"b.psb\"" });
        Assert.Equal(LaunchMode.Preview, files.Mode);
        Assert.Equal(new[] { "a.psd", "b.psb" }, files.Paths);

        // --preview takes paths only up to the next flag, so --settings is not among them.
        var preview = LaunchArgs.Parse(new[] { "--preview", "a", "b", "--settings" });
        Assert.Equal(new[] { "a", "b" }, preview.Paths);

        // Section and fix names are lower-cased, while the takeover format keeps its case and on
        // or off becomes a bool.
        var settings = LaunchArgs.Parse(new[] { "--settings", "Troubleshoot" });
        Assert.Equal((LaunchMode.Settings, "troubleshoot"), (settings.Mode, settings.Section));
        Assert.Null(LaunchArgs.Parse(new[] { "--settings" }).Section);

        var on = LaunchArgs.Parse(new[] { "--takeover", "Psd", "on" });
        Assert.Equal((LaunchMode.Takeover, "Psd", true), (on.Mode, on.TakeoverFormat, on.TakeoverOn));
        Assert.False(LaunchArgs.Parse(new[] { "--takeover", "Psd", "off" }).TakeoverOn);

        var fix = LaunchArgs.Parse(new[] { "--fix", "Unblock" });
        Assert.Equal((LaunchMode.Fix, "unblock"), (fix.Mode, fix.FixName));

        var activate = LaunchArgs.Parse(new[] { "--activate", "\"KEY\"" });
        Assert.Equal((LaunchMode.Activate, "KEY"), (activate.Mode, activate.ActivateKey));

        Assert.Equal(LaunchMode.Buy, LaunchArgs.Parse(new[] { "evdedex:buy" }).Mode);
        Assert.Equal(LaunchMode.EnterKey, LaunchArgs.Parse(new[] { "evdedex://enter-key/" }).Mode);
        Assert.Equal(LaunchMode.RemoveLeftovers, LaunchArgs.Parse(new[] { "--remove-leftovers" }).Mode);
    }

    [Fact]
    public void ProductProfileParseAndLoad()
    {
        // Property names match regardless of case, and fields not given keep their defaults,
        // including the single Psd format and the PSDP prefix.
        var partial = ProductProfile.Parse("""{ "DisplayName": "Other", "STORAGENAME": "OtherStore" }""");
        Assert.Equal(("Other", "OtherStore", "PSDP"), (partial.DisplayName, partial.StorageName, partial.LicensePrefix));
        Assert.Equal("Psd", Assert.Single(partial.Formats).Id);

        var replaced = ProductProfile.Parse("""
            { "licensePrefix": "ABCDE", "formats": [
              { "id": "Svg", "displayName": "SVG", "extensions": [".svg"], "licensePrefix": "SVGP", "memoryMB": 64 },
              { "id": "Ai", "displayName": "AI", "extensions": [".ai"], "licensePrefix": "AI" },
              { "id": "Eps", "displayName": "EPS", "extensions": [".eps"], "licensePrefix": "SVGP" } ] }
            """);
        Assert.Equal(new[] { "Svg", "Ai", "Eps" }, replaced.Formats.Select(f => f.Id));
        // Size limits absent from the JSON default to 200 each, while a given memoryMB is kept.
        Assert.Equal((200, 200, 64), (replaced.Formats[0].MaxFileMB, replaced.Formats[0].MaxCompressedMB, replaced.Formats[0].MemoryMB));
        // SVGP listed twice appears once, and neither AI nor the top-level ABCDE is included.
        Assert.Equal(new[] { "SVGP", "ETAP" }, replaced.AcceptedPrefixes);
        Assert.Equal("Svg", replaced.FormatFor(@"C:\x\Drawing.SVG")?.Id);
        Assert.Null(replaced.FormatFor("notes.txt"));

        Assert.Equal(("PSD", "PSD files"), (partial.FormatNames, partial.FormatPhrase));
        Assert.Equal(("SVG, AI and EPS", "SVG, AI and EPS files"), (replaced.FormatNames, replaced.FormatPhrase));
        var six = new ProductProfile { Formats = new[] { "A", "B", "C", "D", "E", "F" }.Select(id => Format(id)).ToArray() };
        // Six formats give the count and only the first four names.
        Assert.Equal("6 file types, including A, B, C and D", six.FormatPhrase);

        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Load falls back to defaults both when product.json is absent and when it holds
            // truncated JSON.
            Assert.Equal("PsdEvdeDex", ProductProfile.Load(dir).StorageName);
            File.WriteAllText(Path.Combine(dir, "product.json"), "{ \"storageName\": ");
            Assert.Equal("PsdEvdeDex", ProductProfile.Load(dir).StorageName);
        }
        finally
        {
            Directory.Delete(dir, true);
        }

        var shipped = ProductProfile.Load(AppContext.BaseDirectory).Formats.Single();
        Assert.Equal("EvdeDexShell.dll", shipped.SharedDll);
        Assert.True(Guid.TryParse(shipped.PreviewClsid, out _) && Guid.TryParse(shipped.ThumbClsid, out _));
    }

    [Fact]
    public void TrialMathDaysLeft()
    {
        // A partly used day counts as whole: 12 hours into a 1-day trial leaves 1. A future start
        // still gives at most the length, 3; 3 days into 3 gives 0, and lengths of 0 or less give
        // 0.
        Assert.Equal(1, TrialMath.DaysLeft(Now.AddHours(-12), 1, Now));
        Assert.Equal(3, TrialMath.DaysLeft(Now.AddDays(2), 3, Now));
        Assert.Equal(0, TrialMath.DaysLeft(Now.AddDays(-3), 3, Now));
        Assert.Equal(0, TrialMath.DaysLeft(Now, 0, Now));
        Assert.Equal(0, TrialMath.DaysLeft(Now, -1, Now));
    }

    [Fact]
    public void WebsiteEntitlementEvaluate()
    {
        const string link = "https://buy.stripe.com/test";
        var none = Array.Empty<string>();
        var started = Now.AddDays(-1).ToUnixTimeSeconds();

        // Started one day ago with 7 trial days gives 6 left with previews allowed; the purchase
        // URL passes through unchanged.
        var trial = WebsiteEntitlement.Evaluate(none, "PSDP", "ETAP", started, 7, Now, link);
        Assert.Equal((EntitlementKind.Trial, 6, link, true), (trial.Kind, trial.DaysLeft, trial.PurchaseUrl, trial.AllowsPreview));

        // A start of 0 evaluates straight to Expired.
        var never = WebsiteEntitlement.Evaluate(none, "PSDP", "ETAP", 0, 7, Now, link);
        Assert.Equal((EntitlementKind.Expired, link), (never.Kind, never.PurchaseUrl));

        var ended = WebsiteEntitlement.Evaluate(none, "PSDP", "ETAP", Now.AddDays(-8).ToUnixTimeSeconds(), 7, Now, link);
        Assert.Equal((EntitlementKind.Expired, false), (ended.Kind, ended.AllowsPreview));

        // Keys with the right prefixes that still fail validation unlock nothing, so the state
        // stays Expired.
        var badKeys = new[] { "PSDP-ABCD-EFGH-ZZZZ", "ETAP-ABCD-EFGH-ZZZZ" };
        Assert.Equal(EntitlementKind.Expired, WebsiteEntitlement.Evaluate(badKeys, "PSDP", "ETAP", 0, 7, Now, link).Kind);
    }

    [Fact]
    public void LicenseKeysAreRefused()
    {
        // Normalize upper-cases and removes every whitespace character, including those inside the
        // key.
        Assert.Equal("PSDP-ABCD-EFGH", LicenseKeyValidator.Normalize(" psdp-abcd \t-efgh\n"));

        // Refused for a short last group, a misplaced dash, the wrong prefix and a well-formed key
        // that fails the check.
        var refused = new[]
        {
            "PSDP-ABCD-EFGH-ZZZ",
            "PSDPA-BCD-EFGH-ZZZZ",
            "ETAP-ABCD-EFGH-ZZZZ",
            "PSDP-ABCD-EFGH-ZZZZ",
        };
        foreach (var key in refused)
        {
            Assert.False(LicenseKeyValidator.IsValid("PSDP", key), key);
            Assert.False(LicenseKeyValidator.IsValidConverterKey("PSDP", key), key);
        }
        Assert.False(LicenseKeyValidator.IsValid("PSD", "PSD-ABCD-EFGH-ZZZZ"));
        Assert.False(LicenseKeyValidator.IsValidConverterKey("PSD", "PSD-ABCD-EFGH-ZZZZ"));
        Assert.False(LicenseKeyValidator.IsValid("PSDP", "PSDP-O0I1-EFGH-ZZZZ"));

        var profile = new ProductProfile();
        Assert.Empty(KeyRing.FormatsUnlockedBy(profile, "PSDP-ABCD-EFGH-ZZZZ"));
        Assert.Null(KeyRing.AcceptedPrefixOf(profile, "etap-abcd-efgh-zzzz"));
    }

    [Fact]
    public void MsiFeatureCommandArguments()
    {
        const string code = "12345678-1234-1234-1234-1234567890ab";
        // Duplicates, empty names and names with a semicolon or space are dropped, and the product
        // code gets braces.
        Assert.Equal("/i {12345678-1234-1234-1234-1234567890ab} ADDLOCAL=Fmt_Psd,Fmt_Svg REMOVE=Fmt_Ai /qb! REBOOT=ReallySuppress",
            MsiFeatureCommand.Arguments(code, new[] { "Fmt_Psd", "Fmt_Psd", "", "Fmt;Bad", "Fmt_Svg" }, new[] { "Fmt_Ai" }));
        // When no ADDLOCAL name survives, the ADDLOCAL part is left out entirely.
        Assert.Equal("/i {12345678-1234-1234-1234-1234567890ab} REMOVE=Fmt_Ai /qb! REBOOT=ReallySuppress",
            MsiFeatureCommand.Arguments(code, new[] { "Bad Name" }, new[] { "Fmt_Ai" }));
        // A product code that is not a GUID throws ArgumentException.
        Assert.Throws<ArgumentException>(() => MsiFeatureCommand.Arguments("not-a-code", new[] { "Fmt_Psd" }, Array.Empty<string>()));
    }
}
