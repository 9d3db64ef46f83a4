using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

public enum CheckStatus { Ok, Info, Warning, Problem }

public enum FixAction { None, Repair, ShowThumbnails, ShowPreviewHandlers, RemovePolicy, Unblock, RemoveLeftovers, TakeOver, PreviewPane, LargeIcons, ClearCache, OpenLog, Buy }

/// <summary>
/// A repairable finding: a plain statement, a result, and optionally the one
/// action that repairs it.
/// </summary>
public sealed record CheckResult(
    string Title,
    CheckStatus Status,
    string Detail,
    FixAction Fix = FixAction.None,
    string FixLabel = "",
    FormatInfo? Format = null);
