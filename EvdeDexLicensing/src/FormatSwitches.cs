/*
 * Reads and writes a per-user on/off switch for each format, stored as a DWORD named "Disabled"
 * under a per-format key in the current user's registry hive. IsOn only reads and Set creates the
 * key when needed.
 */
using Microsoft.Win32;

namespace EvdeDex.Licensing;

public sealed class FormatSwitches
{
    private readonly ProductProfile _profile;

    public FormatSwitches(ProductProfile profile)
    {
        _profile = profile;
    }

    private string KeyPath(string formatId) => $@"SOFTWARE\{_profile.StorageName}\Formats\{formatId}";

    public bool IsOn(string formatId)
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath(formatId));
        // A format counts as on when the key or value is missing, when the value is not an int, or
        // when it is 0.
        return key?.GetValue("Disabled") is not int disabled || disabled == 0;
    }

    public void Set(string formatId, bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath(formatId), writable: true);
        key.SetValue("Disabled", on ? 0 : 1, RegistryValueKind.DWord);
    }
}
