using System.IO;
using System.Runtime.InteropServices;
using EvdeDex.Licensing;
using Microsoft.Win32;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// The per-user Windows thumbnail cache reset ("Free up space" backend). Every
/// shell surface reads thumbnail images from this one cache, so it is the most
/// effective refresh there is; the update-time run renews the image for the
/// version you just installed instead of serving the old extension's frame.
/// </summary>
public static class ThumbnailCache
{
    private const string ClearedForValue = "ThumbnailCacheClearedFor";

    /// <summary>Delete this user's thumbnail cache; true when Windows reports the purge succeeded.</summary>
    public static bool Clear()
    {
        IEmptyVolumeCache2? cache = null;
        try
        {
            var cleaner = Type.GetTypeFromCLSID(ThumbnailCacheCleaner, throwOnError: false);
            if (cleaner is null)
            {
                return false;
            }

            cache = (IEmptyVolumeCache2)Activator.CreateInstance(cleaner)!;
            // The cleaner works per volume, so this targets the drive that holds the user's local
            // application data, where the thumbnail cache lives.
            var volume = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ?? "C:\\";
            // InitializeEx is used rather than Initialize because it takes the cleaner's key name;
            // a negative HRESULT means the cleaner refused, and nothing was purged.
            if (cache.InitializeEx(IntPtr.Zero, volume, "Thumbnail Cache", out var displayName, out var description,
                    out var buttonText, out _) < 0)
            {
                return false;
            }

            // The cleaner hands back COM-owned strings; the launcher only needs
            // them released, never displayed.
            Marshal.FreeCoTaskMem(displayName);
            Marshal.FreeCoTaskMem(description);
            Marshal.FreeCoTaskMem(buttonText);

            var progress = new NoProgress();
            // The scan runs before the purge; its result is discarded, and only the purge's
            // HRESULT decides the return value.
            cache.GetSpaceUsed(out _, progress);
            // Asking to free ulong.MaxValue bytes means no limit, so the whole cache is purged.
            var purged = cache.Purge(ulong.MaxValue, progress) >= 0;
            cache.Deactivate(out _);

            // The association-changed notice prompts the shell to drop thumbnails it holds in
            // memory, so cleared images are drawn again rather than reused.
            SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);

            return purged;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or UnauthorizedAccessException)
        {
            return false;
        }
        finally
        {
            if (cache is not null)
            {
                // The release sits in finally so the COM object is freed on every path, including
                // early returns after activation.
                Marshal.ReleaseComObject(cache);
            }
        }
    }

    /// <summary>
    /// Once per released install (each time the version stamp changes), so the
    /// updater's own preview run also renews the newly installed image.
    /// </summary>
    public static void ClearOnceForVersion(ProductProfile profile)
    {
        if (string.IsNullOrEmpty(profile.Version))
        {
            return;
        }

        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, so a first run
            // gets a writable key with no stamp and goes on to clear.
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + profile.StorageName, writable: true);
            // The stamp is compared as an exact string; any change in the version text, including
            // a downgrade, counts as a new install and clears again.
            if (key.GetValue(ClearedForValue) as string == profile.Version)
            {
                return;
            }

            // Stamp only a cache that was actually cleared - stamping a failure
            // would disable the once-per-version attempt permanently.
            if (Clear())
            {
                key.SetValue(ClearedForValue, profile.Version, RegistryValueKind.String);
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException
            or System.Security.SecurityException)
        {
        }
    }

    private const int ShcneAssocChanged = 0x08000000;

    private static readonly Guid ThumbnailCacheCleaner = new("889900c3-59f3-4c2f-ae21-a409ea01e605");

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [ComVisible(true)]
    private sealed class NoProgress : IEmptyVolumeCacheCallBack
    {
        /// <summary>
        /// Returning zero tells the cleaner to continue; the launcher shows no progress.
        /// </summary>
        public int ScanProgress(ulong spaceUsed, uint flags, string? status) => 0;

        public int PurgeProgress(ulong spaceFreed, ulong spaceToFree, uint flags, string? status) => 0;
    }

    [ComImport]
    [Guid("02b7e3ba-4db3-11d2-b2d9-00c04f8eec8c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEmptyVolumeCache2
    {
        [PreserveSig]
        int Initialize(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string volume,
            out IntPtr displayName, out IntPtr description, out uint flags);

        [PreserveSig]
        int GetSpaceUsed(out ulong spaceUsed, IEmptyVolumeCacheCallBack callback);

        [PreserveSig]
        int Purge(ulong spaceToFree, IEmptyVolumeCacheCallBack callback);

        [PreserveSig]
        int ShowProperties(IntPtr hwnd);

        [PreserveSig]
        int Deactivate(out uint flags);

        /// <summary>
        /// This must remain the sixth method, after the five inherited from IEmptyVolumeCache,
        /// because COM calls by vtable slot and not by name.
        /// </summary>
        [PreserveSig]
        int InitializeEx(IntPtr hkRegKey, [MarshalAs(UnmanagedType.LPWStr)] string volume,
            [MarshalAs(UnmanagedType.LPWStr)] string keyName,
            out IntPtr displayName, out IntPtr description, out IntPtr buttonText, out uint flags);
    }

    [ComImport]
    [Guid("6E793361-73C6-11D0-8469-00AA00442901")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEmptyVolumeCacheCallBack
    {
        [PreserveSig]
        int ScanProgress(ulong spaceUsed, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string status);

        [PreserveSig]
        int PurgeProgress(ulong spaceFreed, ulong spaceToFree, uint flags,
            [MarshalAs(UnmanagedType.LPWStr)] string status);
    }
}
