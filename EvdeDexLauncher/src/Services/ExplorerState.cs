using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace EvdeDex.Launcher.Services
{
    /// <summary>
    /// One open Explorer window, read from the Shell.Application COM object.
    /// Document.CurrentViewMode and IconSize describe the window's view.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1515:Consider making public types internal",
        Justification = "Public contract; the launcher app references it to describe Explorer state.")]
    public sealed record ExplorerWindowView(string Folder, string LocationUrl, int Mode, int IconSize);

    /// <summary>
    /// Mode numbers match Shell CurrentViewMode values; IconSize is in pixels, and the thresholds
    /// in Describe and ShowsThumbnails depend on it.
    /// </summary>
    public static class ExplorerState
    {
        private const string PaneKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Modules\GlobalSettings\DetailsContainer";

        private const int ModeIcon = 1;
        private const int ModeSmallIcon = 2;
        private const int ModeList = 3;
        private const int ModeDetails = 4;
        private const int ModeThumbnail = 5;
        private const int ModeTile = 6;
        private const int ModeThumbstrip = 7;
        private const int ModeContent = 8;

        /// <summary>
        /// Whether Explorer's preview pane is open, read from the current
        /// user's registry. null when the value is missing or unrecognised.
        /// </summary>
        public static bool? PreviewPaneOn()
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PaneKey);
            return ParsePreviewPane(key?.GetValue("DetailsContainer") as byte[]);
        }

        /// <summary>
        /// DetailsContainer value format: little-endian int32s; the second
        /// one is the state (1 = open, 2 = closed). Only the state is read.
        /// </summary>
        public static bool? ParsePreviewPane(byte[]? value)
        {
            // Fewer than eight bytes cannot hold the state field, so this counts as unrecognised
            // rather than throwing.
            if (value == null || value.Length < 8)
            {
                return null;
            }
            // Bytes 4 to 7 hold the second int32. For example, 01 00 00 00 at that offset gives 1
            // and so true, and any state other than 1 or 2 gives null.
            return BitConverter.ToInt32(value, 4) switch
            {
                1 => true,
                2 => false,
                _ => null,
            };
        }

        /// <summary>
        /// A plain-English name for a view, aware of icon size.
        /// </summary>
        public static string Describe(int mode, int iconSize) => mode switch
        {
            ModeIcon when iconSize >= 192 => "Extra large icons",
            ModeIcon when iconSize >= 80 => "Large icons",
            ModeIcon when iconSize >= 40 => "Medium icons",
            ModeIcon => "Small icons",
            ModeSmallIcon => "Small icons",
            ModeList => "List",
            ModeDetails => "Details",
            ModeThumbnail or ModeThumbstrip => "Thumbnails",
            ModeTile => "Tiles",
            ModeContent => "Content",
            _ => $"View {mode}",
        };

        /// <summary>
        /// Whether the view shows a thumbnail for every file.
        /// </summary>
        public static bool ShowsThumbnails(int mode, int iconSize) => mode switch
        {
            ModeIcon => iconSize >= 40,
            ModeThumbnail or ModeTile or ModeThumbstrip or ModeContent => true,
            _ => false,
        };

        /// <summary>
        /// The open Explorer windows, for the app's "current windows" panel.
        /// A window that cannot be read drops out of the list whole.
        /// </summary>
        public static IReadOnlyList<ExplorerWindowView> OpenWindows()
        {
            var views = new List<ExplorerWindowView>();
            // Windows are read again on every call, so the list is a snapshot and may go stale as
            // windows open or close.
            foreach (object window in ExplorerWindows())
            {
                try
                {
                    // Document is read first, so a window with no document fails before any field
                    // is used and is left out whole.
                    dynamic document = ((dynamic)window).Document;
                    string folder = (string)((dynamic)window).LocationName;
                    string locationUrl = (string)((dynamic)window).LocationURL;
                    int mode = (int)document.CurrentViewMode;
                    int iconSize = (int)document.IconSize;
                    views.Add(new ExplorerWindowView(folder, locationUrl, mode, iconSize));
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                    || ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                    // A window mid-navigation, or one whose document has
                    // since gone away: skip it rather than failing the poll.
                }
            }
            return views;
        }

        /// <summary>
        /// Puts the Explorer window at <paramref name="locationUrl"/> into
        /// icon view (mode 1) with IconSize 96. Returns whether a window at
        /// that URL was found and switched.
        /// </summary>
        public static bool UseLargeIcons(string locationUrl)
        {
            // This stops at the first window whose URL matches, so with two windows open on the
            // same folder only one is switched.
            foreach (object window in ExplorerWindows())
            {
                try
                {
                    // URLs are compared without regard to case, so a differently cased path to the
                    // same folder still matches.
                    if (!string.Equals((string)((dynamic)window).LocationURL, locationUrl,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    dynamic document = ((dynamic)window).Document;
                    // The view mode is set before the size, so the icon size applies to icon view.
                    document.CurrentViewMode = ModeIcon;
                    document.IconSize = 96;
                    return true;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // A window mid-navigation or closing is skipped; a later one may still match.
                    continue;
                }
            }
            return false;
        }

        /// <summary>
        /// The open Explorer windows, from a new Shell.Application per call.
        /// </summary>
        private static IEnumerable<object> ExplorerWindows()
        {
            // A null result means the ProgID is not registered; the caller then sees no windows at
            // all instead of an error.
            Type? shellType = Type.GetTypeFromProgID("Shell.Application");
            if (shellType is null)
            {
                yield break;
            }
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic windows = shell.Windows();
            // Count is read once; a window that closes during the loop can make a later Item call
            // throw, and that index is skipped.
            int count = (int)windows.Count;
            for (int i = 0; i < count; i++)
            {
                // Reset on every pass so a failure on one index never yields the previous index's
                // window.
                object? window = null;
                try
                {
                    window = windows.Item(i);
                    // Windows() also lists Internet Explorer and other shell windows; only those
                    // whose host is explorer.exe are kept, and a missing FullName counts as not
                    // Explorer.
                    if (!((string)(((dynamic?)window)?.FullName ?? "")).EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        window = null;
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    window = null;
                }
                if (window != null)
                {
                    yield return window;
                }
            }
        }
    }
}
