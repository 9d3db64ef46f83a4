/*
 * Turns an entitlement state into launcher wording. ForProduct builds the title, body and
 * buy-button settings for the whole product, and ForFormat gives a one-line label for a single
 * format. Both switch on Kind and throw ArgumentOutOfRangeException for any kind other than
 * Licensed, Trial and Expired.
 */
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Views;

// Launcher window copy, in plain language. Data in, strings out; no UI types.
public sealed record StatusView(string Title, string Body, bool ShowBuy, string BuyLabel);

public static class StatusText
{
    /// <summary>
    /// licensedFormats only affects the Trial and Expired bodies, and only when the product has
    /// more than one format. For example, with 3 formats, 1 licensed and a Trial state, the body
    /// says that some types are licensed. A Licensed state with LicensedVia set names that product
    /// and hides the buy button. The body says "all N file types" when ManyFormats is set and uses
    /// FormatNames otherwise. Store builds drop "for every user". A DaysLeft of 1 gives the
    /// singular "day".
    /// </summary>
    public static StatusView ForProduct(ProductProfile profile, EntitlementState state, int licensedFormats) =>
        state.Kind switch
        {
            EntitlementKind.Licensed => state.LicensedVia is { } sibling
                ? new StatusView("Licensed through " + sibling,
                    $"{(profile.ManyFormats ? $"Thumbnails and previews for all {profile.Formats.Length} file types are unlocked" : profile.FormatNames + " thumbnails and previews are unlocked")} because {sibling} is licensed on this PC. No separate license is needed.", false, "")
                : new StatusView("Licensed, thank you!",
                    $"{(profile.ManyFormats ? $"Thumbnails and previews for all {profile.Formats.Length} file types are unlocked" : profile.FormatNames + " thumbnails and previews are unlocked")} {(profile.StoreBuild ? "on this PC." : "for every user on this PC.")}", false, ""),
            EntitlementKind.Trial => new StatusView(
                state.DaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {state.DaysLeft} days left",
                profile.Formats.Length > 1 && licensedFormats > 0
                    ? "Some file types are licensed; the rest work during the trial. Buy a license to keep them after it ends."
                    : "Everything works during the trial. Buy a license to keep thumbnails and previews after it ends.", true, "Buy a license"),
            EntitlementKind.Expired => new StatusView("Trial ended", profile.Formats.Length > 1 && licensedFormats > 0
                ? "Licensed file types keep working. The others are paused until you add a license."
                : "Thumbnails and previews are paused. Buy a license and enter the key to turn them back on.", true, "Buy a license"),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state.Kind, null),
        };

    // One format's state.
    public static string ForFormat(EntitlementState state) => state.Kind switch
    {
        EntitlementKind.Licensed => state.LicensedVia is { } sibling ? "Licensed through " + sibling : "Licensed",
        EntitlementKind.Trial => state.DaysLeft == 1 ? "Trial, 1 day left" : $"Trial, {state.DaysLeft} days left",
        EntitlementKind.Expired => "Trial ended",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state.Kind, null),
    };
}
