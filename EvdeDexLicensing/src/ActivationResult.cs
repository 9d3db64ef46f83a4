/*
 * Result of a key activation attempt, with a flag for needing elevation.
 */
namespace EvdeDex.Licensing;

public sealed record ActivationResult(bool Success, bool RequiresElevation, string? Error);
