namespace EvdeDex.Licensing;
/// <summary>The states the shell extension can resolve on its side from the same machine facts.</summary>
public enum EntitlementKind { Licensed, Trial, Expired }

/// <summary>
/// Resolved entitlement for the launcher and trial prompt. Machine-local: the shell extension
/// reads the same registry inputs independently.
/// </summary>
/// <param name="Kind">Licensed, trialing, or expired.</param>
/// <param name="TrialDaysLeft">Days remaining while trialing.</param>
/// <param name="StipeLink">
/// Storefront link for the preview button once the trial is up.
/// </param>
/// <param name="ConverterName">
/// When set, the format is licensed through another product's converter.
/// </param>
public sealed record EntitlementState(EntitlementKind Kind, int TrialDaysLeft, string? StipeLink,
    string? ConverterName = null);

/// <summary>What the launcher was asked to do with no file behind it.</summary>
public enum LaunchMode { Welcome, Preview, Activate, Buy, EnterKey, Settings, RemoveLeftovers, Takeover, Fix }
