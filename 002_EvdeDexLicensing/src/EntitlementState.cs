namespace EvdeDex.Licensing;

public enum EntitlementKind
{
    Licensed,
    Trial,
    Expired,
}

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
