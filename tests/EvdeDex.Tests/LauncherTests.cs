/*
 * Checks the launcher's text and parsing helpers against fixed inputs: status wording for licences
 * and trials, Explorer view names and thumbnail thresholds, the preview-pane setting, log line and
 * CLSID parsing, and handler conflict messages. Each test asserts exact strings or prefixes, so a
 * change to user-facing wording must be mirrored here.
 */
using EvdeDex.Launcher.Services;
using EvdeDex.Launcher.Views;
using EvdeDex.Licensing;

namespace EvdeDex.Tests;

public class LauncherTests
{
    /// <summary>
    /// Every format built here shares the same two extensions and licence prefix; only the id and
    /// display name vary.
    /// </summary>
    private static FormatInfo Format(string name) =>
        new() { Id = name, DisplayName = name, Extensions = new[] { ".psd", ".psb" }, LicensePrefix = "PSDP" };

    [Fact]
    public void StatusTextForProductAndFormat()
    {
        var website = new ProductProfile();
        var store = new ProductProfile { StoreBuild = true };
        var two = new ProductProfile { Formats = new[] { Format("PSD"), Format("PSB") } };
        var many = new ProductProfile { Formats = new[] { "A", "B", "C", "D", "E" }.Select(Format).ToArray() };
        var licensed = new EntitlementState(EntitlementKind.Licensed, 0, "");

        var outright = StatusText.ForProduct(website, licensed, 1);
        Assert.Equal(("Licensed, thank you!", false), (outright.Title, outright.ShowBuy));
        Assert.Equal("PSD thumbnails and previews are unlocked for every user on this PC.", outright.Body);
        // A store build drops "for every user", the only difference from the website wording.
        Assert.Equal("PSD thumbnails and previews are unlocked on this PC.", StatusText.ForProduct(store, licensed, 1).Body);
        // A non-empty LicensedVia replaces the title, even with a count of 0.
        Assert.Equal("Licensed through Sibling",
            StatusText.ForProduct(website, licensed with { LicensedVia = "Sibling" }, 0).Title);
        Assert.StartsWith("Thumbnails and previews for all 5 file types are unlocked", StatusText.ForProduct(many, licensed, 5).Body);

        var oneDay = StatusText.ForProduct(website, new EntitlementState(EntitlementKind.Trial, 1, ""), 0);
        // One day uses the singular; the buy button shows during a trial and stays hidden once
        // licensed.
        Assert.Equal(("Trial: 1 day left", true), (oneDay.Title, oneDay.ShowBuy));
        Assert.StartsWith("Everything works", oneDay.Body);
        Assert.Equal("Trial: 5 days left", StatusText.ForProduct(website, new EntitlementState(EntitlementKind.Trial, 5, ""), 0).Title);
        // With several formats the count decides the body: 1 gives the licensed wording during a
        // trial or after it, 0 after expiry says everything is paused.
        Assert.StartsWith("Some file types are licensed",
            StatusText.ForProduct(two, new EntitlementState(EntitlementKind.Trial, 5, ""), 1).Body);
        Assert.StartsWith("Licensed file types keep working",
            StatusText.ForProduct(two, new EntitlementState(EntitlementKind.Expired, 0, ""), 1).Body);
        Assert.StartsWith("Thumbnails and previews are paused",
            StatusText.ForProduct(two, new EntitlementState(EntitlementKind.Expired, 0, ""), 0).Body);

        Assert.Equal("Licensed", StatusText.ForFormat(licensed));
        Assert.Equal("Licensed through Sibling", StatusText.ForFormat(licensed with { LicensedVia = "Sibling" }));
        Assert.Equal("Trial, 1 day left", StatusText.ForFormat(new EntitlementState(EntitlementKind.Trial, 1, "")));
        Assert.Equal("Trial, 4 days left", StatusText.ForFormat(new EntitlementState(EntitlementKind.Trial, 4, "")));
        Assert.Equal("Trial ended", StatusText.ForFormat(new EntitlementState(EntitlementKind.Expired, 0, "")));
    }

    [Fact]
    public void ExplorerStateViews()
    {
        // Mode 1 is named by icon size, with 40 the lowest Medium and 39 already Small; mode 7
        // ignores size, and an unknown mode shows its number.
        Assert.Equal("Extra large icons", ExplorerState.Describe(1, 192));
        Assert.Equal("Large icons", ExplorerState.Describe(1, 80));
        Assert.Equal("Medium icons", ExplorerState.Describe(1, 40));
        Assert.Equal("Small icons", ExplorerState.Describe(1, 39));
        Assert.Equal("Thumbnails", ExplorerState.Describe(7, 0));
        Assert.Equal("View 42", ExplorerState.Describe(42, 96));

        // Mode 1 shows thumbnails from size 40 up, the same boundary as Medium; mode 6 does at 16,
        // mode 4 not even at 256.
        Assert.True(ExplorerState.ShowsThumbnails(1, 40));
        Assert.False(ExplorerState.ShowsThumbnails(1, 39));
        Assert.True(ExplorerState.ShowsThumbnails(6, 16));
        Assert.False(ExplorerState.ShowsThumbnails(4, 256));

        // Null for the seven-byte buffer and for the one whose leading byte differs; the nine-byte
        // buffer still parses.
        Assert.Null(ExplorerState.ParsePreviewPane(new byte[] { 2, 0, 0, 0, 1, 0, 0 }));
        Assert.True(ExplorerState.ParsePreviewPane(new byte[] { 2, 0, 0, 0, 1, 0, 0, 0 }));
        Assert.False(ExplorerState.ParsePreviewPane(new byte[] { 2, 0, 0, 0, 2, 0, 0, 0, 9 }));
        Assert.Null(ExplorerState.ParsePreviewPane(new byte[] { 1, 0, 0, 0, 3, 0, 0, 0 }));
    }

    [Fact]
    public void TroubleshooterLogLinesAndClsids()
    {
        // The prefix needs milliseconds, an offset and a level; the trailing carriage return is
        // trimmed from the message.
        var parsed = Troubleshooter.ParseLogLine("[2026-04-01 09:15:00.123 +00:00 INF] Renderer missing: magick\r");
        Assert.Equal((new DateTime(2026, 4, 1, 9, 15, 0, 123), "Renderer missing: magick"), parsed);
        Assert.Null(Troubleshooter.ParseLogLine("[2026-04-01 09:15:00.1]"));
        Assert.Null(Troubleshooter.ParseLogLine("2026-04-01 09:15:00.123 +00:00 INF message"));
        Assert.Null(Troubleshooter.ParseLogLine("[2026-13-01 09:15:00.123 +00:00 INF] message"));

        // Braces and letter case are ignored; null or unparsable input never matches, even when
        // both sides are equal.
        Assert.True(Troubleshooter.SameClsid("{33B1E6FF-04F5-4706-A419-A8A0A0ED398D}", "33b1e6ff-04f5-4706-a419-a8a0a0ed398d"));
        Assert.False(Troubleshooter.SameClsid(null, null));
        Assert.False(Troubleshooter.SameClsid("not a guid", "not a guid"));
    }

    [Fact]
    public void HandlerConflictsDescribe()
    {
        const string thumbs = "thumbnails", previews = "previews";
        var format = Format("Photoshop");

        // A null description marks a leftover registration; both entries merge into one message
        // listing both extensions and both kinds.
        var leftovers = HandlerConflicts.Describe(format, new[]
        {
            new HandlerOverride(".psd", thumbs, "{1}", null!),
            new HandlerOverride(".psb", previews, "{2}", null!),
        });
        Assert.Equal("A leftover entry from an app that is no longer installed blocks .psd, .psb thumbnails and previews. " +
                     "Remove it to let this app show them.", Assert.Single(leftovers));

        var oneApp = HandlerConflicts.Describe(format, new[]
        {
            new HandlerOverride(".psd", thumbs, "{3}", "Contoso Viewer Thumbnail Provider"),
            new HandlerOverride(".psd", previews, "{4}", "Contoso Viewer Preview Handler"),
        });
        Assert.Equal("Contoso Viewer handles .psd thumbnails and previews, so Windows uses it instead of this app.", Assert.Single(oneApp));

        // Descriptions that name no common app fall back to "Another app".
        var unnamed = HandlerConflicts.Describe(format, new[]
        {
            new HandlerOverride(".psd", thumbs, "{5}", "Abc ThumbnailProvider"),
            new HandlerOverride(".psb", previews, "{6}", "photoshop PreviewHandler"),
        });
        Assert.Equal("Another app handles .psd, .psb thumbnails and previews, so Windows uses it instead of this app.", Assert.Single(unnamed));
    }
}
