/*
 * Diagnoses why File Explorer shows no thumbnail or preview for this app's file types, and carries
 * out the repair offered beside each finding. Run calls each check in turn. Each check reads the
 * registry, the program files, open Explorer windows or the log files, and returns CheckResults
 * whose Fix names a repair. Apply takes such a result back and performs that repair: per-user
 * registry changes happen directly, while machine-wide ones relaunch the current executable
 * elevated with "--fix", so that ApplyForAllUsers does the work in that second process.
 * TestFileAsync renders one chosen file into a throwaway folder and turns the renderer's output
 * into plain-language findings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EvdeDex.Launcher.Views;
using EvdeDex.Licensing;
using Microsoft.Win32;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// The troubleshooting checks, and the repairs the buttons next to them perform.
/// Every check answers "why is there no preview?" in the order the answers matter.
/// </summary>
public sealed class Troubleshooter
{
    // The ShellEx subkeys under which thumbnail and preview handlers are registered.
    private const string ThumbShellex = "{e357fccd-a995-4576-b01f-234630154e96}";
    private const string PreviewShellex = "{8895b1c6-b41f-4c1c-a562-0d564250836f}";

    /// <summary>
    /// AdvancedKey and PaneKey are touched only under CurrentUser, while PolicyKey and BlockedKey
    /// are read under both CurrentUser and LocalMachine, which is why their fixes may need
    /// elevation.
    /// </summary>
    private const string AdvancedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string BlockedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
    private const string PaneKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Modules\GlobalSettings\DetailsContainer";

    /// <summary>
    /// Maps the renderer ids listed in FormatInfo.Renderers to executables, relative to the folder
    /// holding the format's shell DLL. Keys ignore case, and an id missing from this map is simply
    /// not checked by Files.
    /// </summary>
    private static readonly Dictionary<string, string> RendererFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["magick"] = @"ImageMagick\magick.exe",
        ["resvg"] = @"resvg\resvg.exe",
        ["extract"] = @"tools\PreviewExtract.exe",
        ["pdf"] = @"tools\PdfRender.exe",
        ["sevenzip"] = @"7-Zip\7z.exe",
        ["ktx"] = @"KTX\ktx.exe",
        ["ffmpeg"] = @"FFmpeg\ffmpeg.exe",
        ["wpdrender"] = @"WPDRender\WPDRender.exe",
    };

    /// <summary>
    /// 500 × 1024 × 1024 = 524,288,000 bytes. It is computed in int arithmetic, which fits, and
    /// then widened to long.
    /// </summary>
    private const long LowDiskBytes = 500 * 1024 * 1024;

    private readonly ProductProfile _profile;
    private readonly EntitlementService _entitlement;
    /// <summary>
    /// Built from the same profile. For non-Store builds it decides which formats count as
    /// installed, and it supplies the product code that Repair hands to msiexec.
    /// </summary>
    private readonly MsiFeatures _features;

    /// <summary>Asks Explorer to reload its file-type handler choices.</summary>
    private const int ShcneAssocChanged = 0x08000000;

    /// <summary>
    /// Used only through NotifyShell, with the association-changed event and no item pointers, so
    /// Explorer re-reads handler settings after a registry change.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    public Troubleshooter(ProductProfile profile, EntitlementService entitlement)
    {
        _profile = profile;
        _entitlement = entitlement;
        _features = new MsiFeatures(profile);
    }

    /// <summary>
    /// Store builds have no installer. Formats are then switched by entitlement switches instead of
    /// installed features, the Registration check is skipped, and Repair opens Windows Settings
    /// instead of running msiexec.
    /// </summary>
    private bool Store => _entitlement.IsStoreBuild;

    /// <summary>
    /// Lazily filtered on every enumeration, so each caller sees the switches or installed features
    /// as they are at that moment. Files, Registration, Handlers and TestFileAsync rely on this
    /// subset; Blocked and ApplyForAllUsers use every profile format.
    /// </summary>
    private IEnumerable<FormatInfo> ActiveFormats() => _profile.Formats.Where(f =>
        Store ? _entitlement.Switches.IsOn(f.Id) : _features.IsInstalled(f));

    /// <summary>Every finding, in the order a support question usually goes.</summary>
    public IReadOnlyList<CheckResult> Run()
    {
        // The list order is the display order. License and Files come first because they explain
        // most missing previews on their own.
        var results = new List<CheckResult> { License(), Files() };
        if (!Store)
        {
            results.Add(Registration());
        }

        results.Add(Blocked());
        results.Add(ExplorerSettings());
        // Handlers yields one result per format that has a conflict, or a single Ok entry, so the
        // number of results varies from run to run.
        results.AddRange(Handlers());
        results.Add(PreviewPane());
        results.Add(FolderViews());
        results.Add(RecentErrors());
        results.Add(DiskSpace());
        // This entry always appears with Info status, whatever the other checks find, so the
        // ClearCache button is always available.
        results.Add(new CheckResult("Thumbnail cache", CheckStatus.Info,
            "Windows keeps thumbnails it made earlier, including plain icons from before this app " +
            "was installed or licensed. Clearing the cache restarts File Explorer.", FixAction.ClearCache, "Clear cache"));
        return results;
    }

    /// <summary>
    /// The licensed count is taken over per-format entitlements, while the overall state picks the
    /// branch. A Licensed state is Ok, Trial is Info and Expired is a Problem; the last two both
    /// offer Buy. Any other EntitlementKind throws, so a new kind needs its own branch here.
    /// </summary>
    private CheckResult License()
    {
        EntitlementState state = _entitlement.Current;
        int paid = _entitlement.PerFormat().Count(p => p.State.Kind == EntitlementKind.Licensed);
        var status = StatusText.ForProduct(_profile, state, paid);
        return state.Kind switch
        {
            EntitlementKind.Licensed => new CheckResult("License", CheckStatus.Ok, status.Title),
            EntitlementKind.Trial => new CheckResult("License", CheckStatus.Info, status.Title + ". " + status.Body,
                FixAction.Buy, "Buy a license"),
            EntitlementKind.Expired => new CheckResult("License", CheckStatus.Problem,
                status.Title + ". Files show plain icons until a license is added. Already bought? " +
                "Enter the key from your purchase email on the License page.", FixAction.Buy, "Buy a license"),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state.Kind, null),
        };
    }

    /// <summary>
    /// Checks each active format's shell DLL, plus each of its known renderer executables, resolved
    /// against the DLL's folder. Only file names are collected, and they are de-duplicated
    /// case-insensitively because formats share DLLs and renderers.
    /// </summary>
    private CheckResult Files()
    {
        var missing = new List<string>();
        foreach (FormatInfo f in ActiveFormats())
        {
            string dll = RendererService.ShellDllPath(f);
            // GetDirectoryName returns null only for a root or an empty path. In that case
            // renderers are looked up beside the launcher instead.
            string dir = Path.GetDirectoryName(dll) ?? AppContext.BaseDirectory;
            if (!File.Exists(dll))
            {
                missing.Add(Path.GetFileName(dll));
            }

            foreach (string renderer in f.Renderers)
            {
                if (RendererFiles.TryGetValue(renderer, out string? exe) && !File.Exists(Path.Combine(dir, exe)))
                {
                    missing.Add(exe);
                }
            }
        }

        missing = missing.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // At most four names are listed. For example, six missing files read "a, b, c, d and 2
        // more".
        return missing.Count == 0
            ? new CheckResult("Program files", CheckStatus.Ok, "Every file the previewers need is in place.")
            : new CheckResult("Program files", CheckStatus.Problem,
                "Missing: " + string.Join(", ", missing.Take(4)) + (missing.Count > 4 ? $" and {missing.Count - 4} more" : "") +
                ". Antivirus software sometimes removes them. Repair puts them back.", FixAction.Repair, RepairLabel);
    }

    /// <summary>
    /// Shared by every Repair button, so in a Store build each one leads to the Settings page that
    /// Repair opens.
    /// </summary>
    private string RepairLabel => Store ? "Open app settings" : "Repair";

    /// <summary>
    /// Works in two stages per active format. First, the InprocServer32 of both the thumbnail and
    /// the preview class must resolve to this format's DLL; if not, the format's display name
    /// counts as broken and its extensions are not examined. Second, each extension's ShellEx
    /// entries must name the format's own classes. Any broken entry outranks entries taken by
    /// another app: Problem is returned before Warning.
    /// </summary>
    private CheckResult Registration()
    {
        var broken = new List<string>();
        var outbid = new List<string>();
        foreach (FormatInfo format in ActiveFormats())
        {
            string dll = RendererService.ShellDllPath(format);
            if (!ServerIs(format.ThumbClsid, dll) || !ServerIs(format.PreviewClsid, dll))
            {
                broken.Add(format.DisplayName);
                continue;
            }

            foreach (string ext in format.Extensions)
            {
                string? thumb = DefaultValue(Registry.ClassesRoot,
                    $@"SystemFileAssociations\{ext}\ShellEx\{ThumbShellex}");
                string? preview = DefaultValue(Registry.ClassesRoot,
                    $@"SystemFileAssociations\{ext}\ShellEx\{PreviewShellex}");
                if (SameClsid(thumb, format.ThumbClsid) && SameClsid(preview, format.PreviewClsid))
                {
                    continue;
                }

                // A thumbnail entry naming a class that HandlerConflicts attributes to another app
                // counts as taken over. A mismatch only in the preview entry, or a thumbnail entry
                // that is missing or unknown, falls through to broken.
                string? other = thumb is null ? null : HandlerConflicts.AppNameFor(thumb);
                if (other is not null && !SameClsid(thumb, format.ThumbClsid))
                {
                    outbid.Add(ext + " (" + other + ")");
                    continue;
                }

                broken.Add(ext);
            }
        }

        if (broken.Count > 0)
        {
            return new CheckResult("Shell registration", CheckStatus.Problem,
                "Windows is not set up to ask this app for " + string.Join(", ", broken.Distinct().Take(6)) +
                ". Repair registers the file types again.", FixAction.Repair, RepairLabel);
        }

        if (outbid.Count > 0)
        {
            return new CheckResult("Shell registration", CheckStatus.Warning,
                "Another installed previewer registered over this one for " + string.Join(", ", outbid.Distinct().Take(4)) +
                ". Uninstall one of them, or Repair this app to take the file types back.", FixAction.Repair, RepairLabel);
        }

        // Counts profile formats outside the active subset. For example, with 5 formats and 3
        // active, the text ends "2 file types are switched off in File types."
        int off = _profile.Formats.Length - ActiveFormats().Count();
        return new CheckResult("Shell registration", CheckStatus.Ok,
            off > 0 ? $"Registered correctly. {off} file type{(off == 1 ? " is" : "s are")} switched off in File types."
                    : "Every file type is registered with File Explorer.");
    }

    /// <summary>
    /// Looks at every profile format's classes, not only active ones, in both the LocalMachine and
    /// CurrentUser block lists.
    /// </summary>
    private CheckResult Blocked()
    {
        return BlockedRoots().Any()
            ? new CheckResult("Blocked handlers", CheckStatus.Problem,
                "Windows lists this app's handlers under Shell Extensions\\Blocked, so File Explorer never loads them. " +
                "Unblocking needs administrator permission for all users.", FixAction.Unblock, "Unblock")
            : new CheckResult("Blocked handlers", CheckStatus.Ok, "Windows has not blocked this app's handlers.");
    }

    /// <summary>
    /// Returns the first condition that matches, so only one setting is reported per run, in this
    /// order: icons-only view, the thumbnail policy in either hive, preview handlers off, and the
    /// network-folder policy. DwordIs needs an int value, so a missing value never counts as set.
    /// </summary>
    private CheckResult ExplorerSettings()
    {
        if (DwordIs(Registry.CurrentUser, AdvancedKey, "IconsOnly", 1))
        {
            return new CheckResult("File Explorer settings", CheckStatus.Problem,
                "File Explorer is set to always show icons, never thumbnails (Folder Options > View).",
                FixAction.ShowThumbnails, "Show thumbnails");
        }

        if (DwordIs(Registry.CurrentUser, PolicyKey, "DisableThumbnails", 1)
            || DwordIs(Registry.LocalMachine, PolicyKey, "DisableThumbnails", 1))
        {
            return new CheckResult("File Explorer settings", CheckStatus.Problem,
                "A policy turns thumbnails off. On a work PC your IT department may have set it, " +
                "and it can come back after removal.", FixAction.RemovePolicy, "Remove policy");
        }

        // Flagged only when ShowPreviewHandlers is explicitly 0. An absent value is treated as on.
        if (DwordIs(Registry.CurrentUser, AdvancedKey, "ShowPreviewHandlers", 0))
        {
            return new CheckResult("File Explorer settings", CheckStatus.Problem,
                "Preview handlers are turned off in Folder Options, so the Preview pane shows nothing for any file.",
                FixAction.ShowPreviewHandlers, "Turn on");
        }

        // Reported as Info because local files are unaffected. It still offers the same
        // RemovePolicy fix, which deletes both policy values.
        if (DwordIs(Registry.CurrentUser, PolicyKey, "DisableThumbnailsOnNetworkFolders", 1)
            || DwordIs(Registry.LocalMachine, PolicyKey, "DisableThumbnailsOnNetworkFolders", 1))
        {
            return new CheckResult("File Explorer settings", CheckStatus.Info,
                "A policy turns thumbnails off in network folders. Files on this PC are not affected.",
                FixAction.RemovePolicy, "Remove policy");
        }

        return new CheckResult("File Explorer settings", CheckStatus.Ok, "Thumbnails and preview handlers are turned on.");
    }

    /// <summary>
    /// An iterator, so it runs only when Run's AddRange enumerates it. A format is skipped when
    /// takeover is on and none of its overrides is a leftover. If any override is a leftover, the
    /// result is a Problem offering RemoveLeftovers; otherwise it is a Warning offering TakeOver.
    /// Either result carries the format, because Apply needs it for TakeOver.
    /// </summary>
    private IEnumerable<CheckResult> Handlers()
    {
        bool any = false;
        foreach (FormatInfo format in ActiveFormats())
        {
            IReadOnlyList<HandlerOverride> found = HandlerConflicts.Find(format);
            if (found.Count == 0)
            {
                continue;
            }

            if (HandlerTakeover.IsOn(format) && found.All(o => !o.IsLeftover))
            {
                continue; // the takeover is in place; nothing to report
            }

            // Set only when a result is yielded, so the Ok entry appears only when no format
            // produced one.
            any = true;
            string reason = string.Join(" ", HandlerConflicts.Describe(format, found));
            yield return found.Any(o => o.IsLeftover)
                ? new CheckResult("Other apps (" + format.DisplayName + ")", CheckStatus.Problem, reason,
                    FixAction.RemoveLeftovers, "Remove leftovers", format)
                : new CheckResult("Other apps (" + format.DisplayName + ")", CheckStatus.Warning, reason,
                    FixAction.TakeOver, "Use this app instead", format);
        }

        if (!any)
        {
            yield return new CheckResult("Other apps", CheckStatus.Ok, "No other app takes these file types over.");
        }
    }

    /// <summary>
    /// PreviewPaneOn is three-way. Only false offers the PreviewPane fix; null, meaning no stored
    /// pane state, gets advice and no button.
    /// </summary>
    private static CheckResult PreviewPane()
    {
        bool? on = ExplorerState.PreviewPaneOn();
        return on switch
        {
            true => new CheckResult("Preview pane", CheckStatus.Ok, "The Preview pane is on."),
            false => new CheckResult("Preview pane", CheckStatus.Info,
                "The Preview pane is off. Press Alt+P in File Explorer, or turn it on here for new windows.",
                FixAction.PreviewPane, "Turn on"),
            _ => new CheckResult("Preview pane", CheckStatus.Info,
                "The Preview pane has never been turned on. Press Alt+P in a File Explorer window."),
        };
    }

    /// <summary>
    /// A window counts as small when its mode and icon size are not a thumbnail view. With no
    /// windows open the result is Info, with none small it is Ok, and otherwise it is a Warning
    /// that names the first three windows.
    /// </summary>
    private static CheckResult FolderViews()
    {
        IReadOnlyList<ExplorerWindowView> windows = ExplorerState.OpenWindows();
        var small = windows.Where(w => !ExplorerState.ShowsThumbnails(w.Mode, w.IconSize)).ToList();
        if (windows.Count == 0)
        {
            return new CheckResult("Folder views", CheckStatus.Info,
                "No File Explorer windows are open. Thumbnails show in Medium icons and larger, Tiles and Content views.");
        }

        if (small.Count == 0)
        {
            return new CheckResult("Folder views", CheckStatus.Ok,
                "Every open File Explorer window uses a view that shows thumbnails.");
        }

        // Each entry reads like "Folder (view)". Windows beyond the third are left out of the
        // text, but the LargeIcons fix still switches them all.
        string names = string.Join(", ", small.Take(3).Select(w => w.Folder + " (" + ExplorerState.Describe(w.Mode, w.IconSize) + ")"));
        return new CheckResult("Folder views", CheckStatus.Warning,
            "These windows show names and icons only: " + names + ".",
            FixAction.LargeIcons, "Use large icons");
    }

    /// <summary>
    /// Counts four marker substrings, ignoring case, in log lines stamped within the last seven
    /// days. The order of the tests sets precedence: a CreateProcess failure (Warning) hides
    /// everything else, a missing renderer (Problem) comes next, and timeouts and size caps are
    /// merged into one Info. For example, 2 timeouts and 1 cap read "This week: 2 files took too
    /// long and showed a plain icon; 1 file was over the size limit."
    /// </summary>
    private CheckResult RecentErrors()
    {
        DateTime since = DateTime.Now.AddDays(-7);
        var lines = LogLines().Where(l => l.when >= since).Select(l => l.line).ToList();
        int cpFailed = lines.Count(l => l.Contains("CreateProcess failed", StringComparison.OrdinalIgnoreCase));
        int missing = lines.Count(l => l.Contains("Renderer missing", StringComparison.OrdinalIgnoreCase));
        int timedOut = lines.Count(l => l.Contains(": timed out", StringComparison.OrdinalIgnoreCase));
        int capped = lines.Count(l => l.Contains("byte cap, refusing", StringComparison.OrdinalIgnoreCase));

        if (cpFailed > 0)
        {
            return new CheckResult("Recent previews", CheckStatus.Warning,
                $"Windows stopped the previewer's helper programs from starting {cpFailed} time{(cpFailed == 1 ? "" : "s")} this week. " +
                "Security software is the usual cause: allow this app's install folder in it.",
                FixAction.OpenLog, "Open log");
        }

        if (missing > 0)
        {
            return new CheckResult("Recent previews", CheckStatus.Problem,
                "Previews failed because a helper program was missing. Repair puts it back.", FixAction.Repair, RepairLabel);
        }

        var notes = new List<string>();
        if (timedOut > 0)
        {
            notes.Add($"{timedOut} file{(timedOut == 1 ? "" : "s")} took too long and showed a plain icon");
        }

        if (capped > 0)
        {
            notes.Add($"{capped} file{(capped == 1 ? " was" : "s were")} over the size limit");
        }

        return notes.Count > 0
            ? new CheckResult("Recent previews", CheckStatus.Info,
                "This week: " + string.Join("; ", notes) + ". Very large or complex files are skipped to keep File Explorer responsive.",
                FixAction.OpenLog, "Open log")
            : new CheckResult("Recent previews", CheckStatus.Ok, "No previewer errors in the last 7 days.");
    }

    /// <summary>
    /// Measures the drive that holds the local application data folder, where temporary render
    /// files are expected. Megabytes use integer division by 1,048,576, so 300,000,000 free bytes
    /// show as 286 MB.
    /// </summary>
    private static CheckResult DiskSpace()
    {
        try
        {
            string? root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            // A path with no root cannot be measured, and it is reported as enough space rather
            // than as an error.
            if (root is null)
            {
                return new CheckResult("Disk space", CheckStatus.Ok, "Enough free space for temporary files.");
            }

            long free = new DriveInfo(root).AvailableFreeSpace;
            return free < LowDiskBytes
                ? new CheckResult("Disk space", CheckStatus.Warning,
                    $"Only {free / (1024 * 1024)} MB free on {root}. Previews of large files need room for temporary files.")
                : new CheckResult("Disk space", CheckStatus.Ok, "Enough free space for temporary files.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new CheckResult("Disk space", CheckStatus.Info, "Free space could not be read.");
        }
    }

    /// <summary>
    /// Renders one file and describes what the previewer did, for "Test a file".
    /// Returns the rendered image's bytes when the file produced one.
    /// </summary>
    public async Task<FileTestResult> TestFileAsync(string path)
    {
        // Warnings that explain why Explorer might still show nothing are gathered before
        // rendering: format switched off, an expired entitlement, and overrides for this exact
        // extension. After rendering, a success or failure line is inserted at the front.
        var findings = new List<string>();
        FormatInfo? format = _profile.FormatFor(path);
        if (format is null)
        {
            // An unknown extension ends the test at once. It lists every extension of every
            // profile format, active or not, and returns no image.
            string all = string.Join(", ", _profile.Formats.SelectMany(f => f.Extensions));
            return new FileTestResult(null, new[] { $"This app does not handle {Path.GetExtension(path)} files. It handles {all}." });
        }

        if (!ActiveFormats().Contains(format))
        {
            findings.Add($"{format.DisplayName} is switched off in File types, so File Explorer does not ask this app for it.");
        }

        if (_entitlement.For(format).Kind == EntitlementKind.Expired)
        {
            findings.Add("The trial has ended: File Explorer shows a plain icon for this file until a license is added.");
        }

        // Overrides are filtered to this file's own extension, ignoring case. They are reported
        // only while takeover is off for the format.
        List<HandlerOverride> overridden = HandlerConflicts.Find(format).Where(o => string.Equals(o.Extension, Path.GetExtension(path),
            StringComparison.OrdinalIgnoreCase)).ToList();
        if (overridden.Count > 0 && !HandlerTakeover.IsOn(format))
        {
            findings.AddRange(HandlerConflicts.Describe(format, overridden));
        }

        // A new folder name per test (32 hex digits from the "N" format) keeps concurrent tests
        // apart. The finally block deletes it however the render ends.
        string dir = Path.Combine(RendererService.TempDirectory(), "troubleshoot-" + Guid.NewGuid().ToString("N"));
        try
        {
            PagesResult result = await RendererService.RenderPagesAsync(path, format, 0, 1, 360, dir, true);
            if (result.Error is null && result.Files.Count > 0)
            {
                // The warning count is captured before the success line is inserted. This way the
                // cache-clearing advice is added only when nothing earlier already explains a
                // plain icon.
                int warnings = findings.Count;
                findings.Insert(0, "This app can show this file" + (result.Kind.Length > 0 ? $" ({result.Kind})" : "") + ".");
                findings.AddRange(result.Details.Select(d => $"{d.Label}: {d.Value}"));
                // A "Saved preview" detail of "None" plus a non-empty hint means the file carries
                // no embedded preview. The hint replaces the cache advice in that case.
                if (result.Details.Any(d => d.Label == "Saved preview" && d.Value == "None") && format.NoPreviewHint.Length > 0)
                {
                    findings.Add(format.NoPreviewHint);
                }
                else if (warnings == 0)
                {
                    findings.Add("If File Explorer still shows a plain icon, clear the thumbnail cache below.");
                }

                // The first output file is read before the finally block deletes the folder.
                return new FileTestResult(await File.ReadAllBytesAsync(result.Files[0]), findings);
            }

            // On failure the renderer's error, or a generic line, comes first, then the format
            // hint and details, and no image is returned.
            findings.Insert(0, result.Error ?? "This file could not be shown.");
            if (format.NoPreviewHint.Length > 0)
            {
                findings.Add(format.NoPreviewHint);
            }

            findings.AddRange(result.Details.Select(d => $"{d.Label}: {d.Value}"));
            return new FileTestResult(null, findings);
        }
        finally
        {
            // DirectoryNotFoundException is an IOException, so this is also harmless when the
            // renderer never created the folder. A folder that cannot be deleted is left behind
            // rather than failing the test.
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Performs the repair a button names. Returns what to tell the user.</summary>
    public string Apply(CheckResult check)
    {
        switch (check.Fix)
        {
            case FixAction.Repair:
                return Repair();

            case FixAction.ShowThumbnails:
                SetDword(Registry.CurrentUser, AdvancedKey, "IconsOnly", 0);
                NotifyShell();
                return "Thumbnails are on. Refresh open folders (F5) to see them.";

            case FixAction.ShowPreviewHandlers:
                SetDword(Registry.CurrentUser, AdvancedKey, "ShowPreviewHandlers", 1);
                NotifyShell();
                return "Preview handlers are on. Select a file again to see its preview.";

            // Per-user values are deleted first. Elevation is requested only if LocalMachine still
            // has either value at 1; that path returns without calling NotifyShell.
            case FixAction.RemovePolicy:
                DeleteValues(Registry.CurrentUser, PolicyKey, "DisableThumbnails", "DisableThumbnailsOnNetworkFolders");
                if (DwordIs(Registry.LocalMachine, PolicyKey, "DisableThumbnails", 1)
                    || DwordIs(Registry.LocalMachine, PolicyKey, "DisableThumbnailsOnNetworkFolders", 1))
                {
                    return Elevated("policy")
                        ? "The policy was removed. Sign out of Windows and back in for it to take effect."
                        : "Nothing changed for all users: the Windows prompt was cancelled.";
                }

                NotifyShell();
                return "The policy was removed. Sign out of Windows and back in for it to take effect.";

            case FixAction.Unblock:
                // BlockedRoots is re-run after the per-user removal, so the prompt appears only
                // while a block is still listed. A successful elevated run falls through to
                // NotifyShell.
                RemoveBlocked(Registry.CurrentUser);
                if (BlockedRoots().Any() && !Elevated("unblock"))
                {
                    return "Nothing changed for all users: the Windows prompt was cancelled.";
                }

                NotifyShell();
                return "Unblocked. Restart File Explorer (or sign out and back in) to load the handlers.";

            case FixAction.RemoveLeftovers:
                // Leftovers always go through the elevated run, which removes them for every
                // profile format.
                return Elevated("leftovers")
                    ? "Leftover entries removed. Refresh open folders (F5) to see thumbnails."
                    : "Nothing changed: the Windows prompt was cancelled.";

            // Format is set only on results from Handlers, so a TakeOver result without one does
            // nothing and returns an empty message. An unrecognised TakeoverResult throws.
            case FixAction.TakeOver:
                return check.Format is null
                    ? ""
                    : HandlerTakeover.Set(check.Format, true) switch
                    {
                        TakeoverResult.Done => $"This app now handles {check.Format.ExtensionList}. Refresh open folders (F5) to see the change.",
                        TakeoverResult.Cancelled => "Nothing changed for all users: the Windows prompt was cancelled.",
                        TakeoverResult.Failed => "The change could not be made. Try Repair, or reinstall the app.",
                        _ => throw new ArgumentOutOfRangeException(nameof(check), check.Fix, null),
                    };

            case FixAction.PreviewPane:
                SetPreviewPaneOn();
                return "The Preview pane is on for File Explorer windows you open from now on.";

            case FixAction.LargeIcons:
                // Windows are queried again at apply time, so every window still in a
                // non-thumbnail view is switched, including ones opened after the check.
                foreach (ExplorerWindowView window in ExplorerState.OpenWindows()
                    .Where(w => !ExplorerState.ShowsThumbnails(w.Mode, w.IconSize)))
                {
                    ExplorerState.UseLargeIcons(window.LocationUrl);
                }

                return "Those windows now use Large icons.";

            case FixAction.ClearCache:
                ShellMaintenance.RefreshThumbnails();
                return "Thumbnail cache cleared. Thumbnails are rebuilt as you open folders.";

            case FixAction.OpenLog:
                ShellMaintenance.OpenFolder(ShellMaintenance.LogFolder(_profile));
                return "";

            case FixAction.Buy:
            case FixAction.None:
                return "";

            default:
                // A new FixAction value without a case here throws instead of silently doing
                // nothing.
                throw new ArgumentOutOfRangeException(nameof(check), check.Fix, null);
        }
    }

    /// <summary>
    /// Applies a fix for every user. Runs elevated via <c>--fix</c> with the fix's name.
    /// </summary>
    public bool ApplyForAllUsers(string fix)
    {
        // Runs in the elevated copy started by Elevated. The accepted names are the exact strings
        // Apply passes there. An unknown name, or an access, security or I/O failure, returns
        // false.
        try
        {
            switch (fix)
            {
                case "unblock":
                    RemoveBlocked(Registry.LocalMachine);
                    return true;

                case "policy":
                    DeleteValues(Registry.LocalMachine, PolicyKey,
                        "DisableThumbnails", "DisableThumbnailsOnNetworkFolders");
                    return true;

                case "leftovers":
                    HandlerConflicts.RemoveLeftovers(_profile.Formats);
                    return true;

                default:
                    return false;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return false;
        }
    }

    private string Repair()
    {
        if (Store)
        {
            // Store apps are repaired from the Settings app, so this only opens the page and
            // returns instructions.
            ShellMaintenance.OpenUrl("ms-settings:appsfeatures");
            return "In Installed apps, find this app, open Advanced options and choose Repair.";
        }

        // Without a product code msiexec has nothing to repair, so the user is sent to the
        // installer instead.
        string? code = _features.ProductCode();
        if (code is null)
        {
            return "The installer's product code was not found. Download the installer again and run it to repair.";
        }

        try
        {
            using Process? p = Process.Start(new ProcessStartInfo("msiexec.exe",
                $"/fa {Guid.Parse(code):B} /qb! REBOOT=ReallySuppress") { UseShellExecute = true, Verb = "runas" });
            // Waits without a time limit, because the repair reinstalls files and re-registers
            // handlers before the result message makes sense.
            p?.WaitForExit();
            // Exit codes 0 and 3010 are both reported as repaired. A null process gives a null
            // ExitCode, which matches neither and reports failure.
            return p?.ExitCode is 0 or 3010
                ? "Repaired. File Explorer restarted with the handlers registered again."
                : "Windows Installer could not repair the app. Reinstall it from the website.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when the "runas" elevation prompt is declined.
            return "Nothing changed: the Windows prompt was cancelled.";
        }
    }

    /// <summary>Runs a fix in this same program under the elevation prompt.</summary>
    private static bool Elevated(string fix)
    {
        // ProcessPath can be null when the executable path cannot be determined. With nothing to
        // relaunch, the fix counts as failed.
        string? exe = Environment.ProcessPath;
        if (exe is null)
        {
            return false;
        }

        try
        {
            using Process? p = Process.Start(new ProcessStartInfo(exe, "--fix " + fix)
            { UseShellExecute = true, Verb = "runas" });
            // Process.Start may return null with UseShellExecute, since no process handle is
            // guaranteed.
            if (p is null)
            {
                return false;
            }

            // The elevated copy of this program reports success only through its exit code, so
            // ApplyForAllUsers' result must reach the exit code of the "--fix" run.
            // A copy still running after one minute counts as failed.
            return p.WaitForExit(60000) && p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>The roots that hold Shell Extensions\Blocked with one of this app's classes in it.</summary>
    private IEnumerable<RegistryKey> BlockedRoots()
    {
        List<string> ours = _profile.Formats.SelectMany(f => new[] { f.ThumbClsid, f.PreviewClsid }).ToList();
        foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            using RegistryKey? key = root.OpenSubKey(BlockedKey);
            if (key is not null && key.GetValueNames().Any(n => ours.Any(o => SameClsid(n, o))))
            {
                yield return root;
            }
        }
    }

    /// <summary>
    /// Deletes only the values naming this app's classes and leaves other blocked entries alone. A
    /// missing Blocked key means there is nothing to unblock.
    /// </summary>
    private void RemoveBlocked(RegistryKey root)
    {
        using RegistryKey? key = root.OpenSubKey(BlockedKey, writable: true);
        if (key is null)
        {
            return;
        }

        List<string> ours = _profile.Formats.SelectMany(f => new[] { f.ThumbClsid, f.PreviewClsid }).ToList();
        foreach (string name in key.GetValueNames().Where(n => ours.Any(o => SameClsid(n, o))).ToList())
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    /// <summary>Whether a handler registration points at this app's DLL for that class.</summary>
    private static bool ServerIs(string clsid, string dll)
    {
        string? server = DefaultValue(Registry.ClassesRoot, $@"CLSID\{clsid}\InprocServer32");
        if (server is null)
        {
            return false;
        }

        string path = Environment.ExpandEnvironmentVariables(server.Trim('"'));
        return File.Exists(path) && string.Equals(Path.GetFullPath(path), Path.GetFullPath(dll), StringComparison.OrdinalIgnoreCase);
    }

    private static string? DefaultValue(RegistryKey root, string path)
    {
        using RegistryKey? key = root.OpenSubKey(path);
        // An absent key, a non-string value and an empty string all give null, so callers can
        // treat "no handler" as a single case.
        return key?.GetValue(null) is string s && s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Both sides must parse as GUIDs. Two nulls, or unparseable text, are never equal, and
    /// "{ABC...}" matches "abc..." without braces.
    /// </summary>
    public static bool SameClsid(string? a, string? b) =>
        Guid.TryParse(a, out Guid ga) && Guid.TryParse(b, out Guid gb) && ga == gb;

    private static bool DwordIs(RegistryKey root, string path, string name, int value)
    {
        using RegistryKey? key = root.OpenSubKey(path);
        // A missing key, a missing value or a non-DWORD value (such as a string "1") all count as
        // not equal.
        return key?.GetValue(name) is int i && i == value;
    }

    private static void SetDword(RegistryKey root, string path, string name, int value)
    {
        using RegistryKey key = root.CreateSubKey(path)!;
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    private static void DeleteValues(RegistryKey root, string path, params string[] names)
    {
        using RegistryKey? key = root.OpenSubKey(path, writable: true);
        if (key is null)
        {
            return;
        }

        foreach (string name in names)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    private static void SetPreviewPaneOn()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(PaneKey)!;
        byte[]? current = key.GetValue("DetailsContainer") as byte[];
        // An existing value of at least eight bytes is kept, with only its first eight bytes
        // rewritten. A shorter or missing value is replaced by these eight bytes, which equal what
        // the two writes below produce.
        byte[] bytes = current is { Length: >= 8 } ? (byte[])current.Clone() : new byte[] { 2, 0, 0, 0, 1, 0, 0, 0 };
        // BitConverter writes each int as four bytes in machine byte order, little-endian on
        // Windows. The first write fills bytes 0–3 and the second fills bytes 4–7.
        BitConverter.GetBytes(2).CopyTo(bytes, 0);
        BitConverter.GetBytes(1).CopyTo(bytes, 4);
        key.SetValue("DetailsContainer", bytes, RegistryValueKind.Binary);
    }

    private static void NotifyShell() => SHChangeNotify(ShcneAssocChanged, 0, 0, 0);

    /// <summary>Lines of every log file, with the time stamped on each.</summary>
    private IEnumerable<(DateTime when, string line)> LogLines()
    {
        // Two folders are searched: the profile's log folder and a LocalLow folder named after
        // StorageName. In each, the rotated "shell.log.1" is read before "shell.log", and missing
        // files are skipped.
        string name = _profile.StorageName;
        string[] roots =
        {
            ShellMaintenance.LogFolder(_profile),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", name),
        };
        foreach (string file in roots.SelectMany(r => new[] { Path.Combine(r, "shell.log.1"), Path.Combine(r, "shell.log") }).Where(File.Exists))
        {
            string text;
            try
            {
                // Sharing ReadWrite and Delete lets the file be read while another process still
                // writes or rotates it. An IOException, including a file that vanished after the
                // Exists check, skips just that file.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                text = reader.ReadToEnd();
            }
            catch (IOException)
            {
                continue;
            }

            // Splitting on '\n' leaves a trailing '\r' on each line, which the Trim in
            // ParseLogLine removes. Lines that do not parse, such as continuation lines, are
            // dropped.
            foreach (string raw in text.Split('\n'))
            {
                if (ParseLogLine(raw) is { } parsed)
                {
                    yield return parsed;
                }
            }
        }
    }

    /// <summary>"[2026-04-01 09:15:00.123 +00:00 INF] message" → (time, "message").</summary>
    public static (DateTime when, string line)? ParseLogLine(string line)
    {
        // The 23-character timestamp after '[' must be followed by at least one more character
        // before the closing bracket, which gives the minimum length of 25.
        if (line.Length < 25 || line[0] != '[')
        {
            return null;
        }

        int close = line.IndexOf(']');
        // Only the 23 characters after '[' are parsed, in the exact format, with the invariant
        // culture. The offset and level inside the brackets are ignored, and the time is returned
        // as written with an unspecified kind. For example, "[" + stamp + " +00:00 INF] Renderer
        // missing" has its first ']' at index 35 and yields "Renderer missing".
        if (close < 24 || !DateTime.TryParseExact(line.AsSpan(1, 23), "yyyy-MM-dd HH:mm:ss.fff",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime when))
        {
            return null;
        }

        return (when, line[(close + 1)..].Trim());
    }
}
