/*
 * Turns launcher command-line arguments into one LaunchRequest. It scans left to right, and each
 * recognised flag sets the mode, so the last mode-setting argument wins. Some flags consume the
 * arguments that follow them. Any bare argument is taken as a file to preview. With no arguments
 * the mode stays Welcome.
 */
using System.Text.RegularExpressions;

namespace EvdeDex.Licensing;

/// <summary>What the launcher was asked to do with no file behind it.</summary>
public enum LaunchMode { Preview, Activate, EnterKey, Buy, RemoveLeftovers, Settings, Takeover, Fix, Welcome }

public sealed record LaunchRequest(
    LaunchMode Mode,
    IReadOnlyList<string> Paths,
    string? ActivateKey,
    string? Section = null,
    string? TakeoverFormat = null,
    bool TakeoverOn = false,
    string? FixName = null);

public static class LaunchArgs
{
    private static readonly Regex BuyUri = new(@"^[a-z][a-z0-9.+-]+:/*buy/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex EnterKeyUri = new(@"^[a-z][a-z0-9.+-]+:/*enter-key/?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static LaunchRequest Parse(string[] args)
    {
        var paths = new List<string>();
        var mode = LaunchMode.Welcome;
        string? key = null;
        string? section = null;
        string? takeoverFmt = null;
        var takeoverOn = false;
        string? fixName = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (string.Equals(arg, "--activate", StringComparison.OrdinalIgnoreCase))
            {
                mode = LaunchMode.Activate;
                if (i + 1 < args.Length)
                {
                    // The next argument is taken as the key even if it starts with "--".
                    key = args[++i].Trim('"');
                }
            }
            else if (string.Equals(arg, "--buy", StringComparison.OrdinalIgnoreCase) || BuyUri.IsMatch(arg))
            {
                mode = LaunchMode.Buy;
            }
            else if (string.Equals(arg, "--enter-key", StringComparison.OrdinalIgnoreCase) || EnterKeyUri.IsMatch(arg))
            {
                mode = LaunchMode.EnterKey;
            }
            else if (string.Equals(arg, "--remove-leftovers", StringComparison.OrdinalIgnoreCase))
            {
                mode = LaunchMode.RemoveLeftovers;
            }
            else if (string.Equals(arg, "--takeover", StringComparison.OrdinalIgnoreCase))
            {
                mode = LaunchMode.Takeover;
                if (i + 1 < args.Length)
                {
                    // Takeover consumes up to two following arguments with no flag check. For
                    // example, "--takeover pdf ON" gives format "pdf" with TakeoverOn true, and
                    // any second word other than "on" gives false.
                    takeoverFmt = args[++i];
                }
                if (i + 1 < args.Length)
                {
                    takeoverOn = string.Equals(args[++i], "on", StringComparison.OrdinalIgnoreCase);
                }
            }
            else if (string.Equals(arg, "--fix", StringComparison.OrdinalIgnoreCase))
            {
                mode = LaunchMode.Fix;
                if (i + 1 < args.Length)
                {
                    // The next argument is consumed unconditionally and lowercased.
                    fixName = args[++i].ToLowerInvariant();
                }
            }
            else if (string.Equals(arg, "--settings", StringComparison.OrdinalIgnoreCase))
            {
                mode = LaunchMode.Settings;
                // The section is optional. It is consumed only when the next argument is not
                // another flag.
                if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    section = args[++i].ToLowerInvariant();
                }
            }
            else if (string.Equals(arg, "--preview", StringComparison.OrdinalIgnoreCase))
            {
                mode = LaunchMode.Preview;
                // Takes every following argument up to the next "--" flag. Surrounding quotes are
                // trimmed, and arguments that become empty are skipped.
                while (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    var p = args[++i].Trim('"');
                    if (p.Length > 0)
                    {
                        paths.Add(p);
                    }
                }
            }
            else if (!arg.StartsWith("--", StringComparison.Ordinal) && arg.Length > 0)
            {
                mode = LaunchMode.Preview;
                paths.Add(arg.Trim('"'));
            }
        }

        return new LaunchRequest(mode, paths, key, section, takeoverFmt, takeoverOn, fixName);
    }
}
