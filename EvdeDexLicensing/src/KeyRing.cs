/*
 * Collects and stores license keys for one product profile in the registry. StoredKeys gathers
 * keys from several places: the settings key, a shared Licenses subkey, and any legacy locations
 * each format lists. It returns them normalized and without duplicates. The static helpers use
 * LicenseKeyValidator to decide which formats a key unlocks. Add accepts a key only if it unlocks
 * at least one format, then writes it to the Licenses subkey if possible and otherwise to the
 * settings key.
 */
using System.Security;
using Microsoft.Win32;

namespace EvdeDex.Licensing;

public sealed class KeyRing
{
    private readonly ProductProfile _profile;

    public KeyRing(ProductProfile profile)
    {
        _profile = profile;
    }

    public string RegistryPath => $@"SOFTWARE\{_profile.StorageName}";

    public string LicensesPath => $@"{RegistryPath}\Licenses";

    /// <summary>
    /// Reads the multi-string "Keys", the single "LicenseKey" and the shared "Keys" under
    /// LicenseRoot, then the legacy entries. Any of these that is missing or of another type is
    /// skipped.
    /// </summary>
    public IReadOnlyList<string> StoredKeys()
    {
        var found = new List<string>();

        using (var settings = _profile.LicenseRoot.OpenSubKey(RegistryPath))
        {
            if (settings?.GetValue("Keys") is string[] oldkeys)
            {
                found.AddRange(oldkeys);
            }

            if (settings?.GetValue("LicenseKey") is string onlyKey)
            {
                found.Add(onlyKey);
            }
        }

        using (var shared = _profile.LicenseRoot.OpenSubKey(LicensesPath))
        {
            if (shared?.GetValue("Keys") is string[] sharedKeys)
            {
                found.AddRange(sharedKeys);
            }
        }

        // Each legacy entry has the form "subkeyPath|valueName" and is always read from
        // LocalMachine, not from LicenseRoot.
        foreach (var legacy in _profile.Formats.SelectMany(f => f.LegacyKeys))
        {
            var cut = legacy.IndexOf('|');
            // Entries with no bar, or with a bar as the first character, have no usable path and
            // are ignored.
            if (cut <= 0)
            {
                continue;
            }
            using var legacyKey = Registry.LocalMachine.OpenSubKey(legacy[..cut]);
            if (legacyKey?.GetValue(legacy[(cut + 1)..]) is string legacyKeyText)
            {
                found.Add(legacyKeyText);
            }
        }

        // Whitespace-only keys normalize to empty and are dropped. The same key found in several
        // places is kept once.
        return found
            .Select(LicenseKeyValidator.Normalize)
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The bundle prefix is tried only when it has exactly 4 characters, so an empty bundle prefix
    /// never matches.
    /// </summary>
    public static bool CoversFormat(IEnumerable<string> keys, string formatPrefix, string bundlePrefix)
    {
        return keys.Any(k => LicenseKeyValidator.IsValid(formatPrefix, k)
                             || bundlePrefix.Length == 4 && LicenseKeyValidator.IsValid(bundlePrefix, k));
    }

    public static string? AcceptedPrefixOf(ProductProfile profile, string rawKey)
    {
        var key = LicenseKeyValidator.Normalize(rawKey);
        // When several prefixes validate, the first in AcceptedPrefixes order wins.
        return profile.AcceptedPrefixes.FirstOrDefault(p => LicenseKeyValidator.IsValid(p, key));
    }

    public static IReadOnlyList<FormatInfo> FormatsUnlockedBy(ProductProfile profile, string rawKey)
    {
        var prefix = AcceptedPrefixOf(profile, rawKey);
        if (prefix == null)
        {
            return Array.Empty<FormatInfo>();
        }
        // A bundle key unlocks every format in the profile. Any other prefix unlocks only the
        // formats whose LicensePrefix equals it.
        if (prefix == profile.BundlePrefix)
        {
            return profile.Formats;
        }
        return profile.Formats.Where(f => f.LicensePrefix == prefix).ToArray();
    }

    public ActivationResult Add(string rawKey)
    {
        var key = LicenseKeyValidator.Normalize(rawKey);
        if (FormatsUnlockedBy(_profile, key).Count == 0)
        {
            return new ActivationResult(false, false, $"That is not a license key for {_profile.DisplayName}.");
        }

        // The shared Licenses location is preferred. The settings key is the fallback when that
        // write is skipped or fails.
        if (TryAddToLicenses(key))
        {
            return new ActivationResult(true, false, null);
        }

        try
        {
            using var settings = _profile.LicenseRoot.CreateSubKey(RegistryPath, writable: true);
            var existing = settings.GetValue("Keys") as string[] ?? Array.Empty<string>();
            // Existing entries are normalized before merging, so re-adding a key that only differs
            // in case or spacing leaves a single copy.
            var list = existing.Select(LicenseKeyValidator.Normalize).Append(key).Distinct(StringComparer.Ordinal).ToArray();
            settings.SetValue("Keys", list, RegistryValueKind.MultiString);
            return new ActivationResult(true, false, null);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            // Only access-denied errors are caught here, and they are reported with
            // RequiresElevation set so the caller can retry with more rights.
            return new ActivationResult(false, true, "Administrator permission is needed to save the license for all users.");
        }
    }

    /// <summary>
    /// Returns false without writing on store builds, when the Licenses subkey does not already
    /// exist (it is opened, never created), or when access is denied.
    /// </summary>
    private bool TryAddToLicenses(string key)
    {
        if (_profile.StoreBuild)
        {
            return false;
        }
        try
        {
            using var licenses = _profile.LicenseRoot.OpenSubKey(LicensesPath, writable: true);
            if (licenses == null)
            {
                return false;
            }
            var existing = licenses.GetValue("Keys") as string[] ?? Array.Empty<string>();
            var list = existing.Select(LicenseKeyValidator.Normalize).Append(key).Distinct(StringComparer.Ordinal).ToArray();
            licenses.SetValue("Keys", list, RegistryValueKind.MultiString);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            return false;
        }
    }
}
