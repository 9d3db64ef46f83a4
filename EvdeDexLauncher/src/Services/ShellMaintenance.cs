using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// Shell chores the screens offer: opening links and folders, and restarting File Explorer with
/// a fresh thumbnail cache.
/// </summary>
public static class ShellMaintenance
{
    public static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    /// <summary>The first folder the previewer's shell.log is read from.</summary>
    public static string LogFolder(ProductProfile profile) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), profile.StorageName);

    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Ends this user's File Explorer, clears the thumbnail cache while nothing holds it, and starts
    /// File Explorer again; open Explorer windows close.
    /// </summary>
    public static void RefreshThumbnails()
    {
        var session = Process.GetCurrentProcess().SessionId;
        foreach (var explorer in Process.GetProcessesByName("explorer"))
        {
            using (explorer)
            {
                if (explorer.SessionId != session)
                {
                    continue;
                }
                try
                {
                    explorer.Kill();
                    explorer.WaitForExit(5000);
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                }
            }
        }
        ThumbnailCache.Clear();
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true })?.Dispose();
    }
}
