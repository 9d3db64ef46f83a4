namespace EvdeDex.Licensing;

/// <summary>The states the shell extension can resolve on its side from the same machine facts.</summary>
public enum EntitlementKind
{
    Licensed,
    Trial,
    Expired,
}

/// <summary>
/// Resolved entitlement for the launcher and trial prompt. Machine-local: the shell extension
/// reads the same registry inputs independently.
/// </summary>
/// <param name="Kind">Licensed, trialing, or expired.</param>
/// <param name="DaysLeft">Days remaining while trialing.</param>
/// <param name="PurchaseUrl">
/// Storefront link for the preview button once the trial is up.
/// </param>
/// <param name="LicensedVia">
/// When set, the format is licensed through another product's converter.
/// </param>
public sealed record EntitlementState(EntitlementKind Kind, int DaysLeft, string PurchaseUrl, string? LicensedVia = null)
{
    public bool AllowsPreview => Kind is EntitlementKind.Licensed or EntitlementKind.Trial;
}

public static class TrialMath
{
    public static int DaysLeft(DateTimeOffset start, int trialDays, DateTimeOffset now)
    {
        if (trialDays <= 0)
        {
            return 0;
        }
        var remaining = start.AddDays(trialDays) - now;
        if (remaining <= TimeSpan.Zero)
        {
            return 0;
        }
        return Math.Min((int)Math.Ceiling(remaining.TotalDays), trialDays);
    }
}
