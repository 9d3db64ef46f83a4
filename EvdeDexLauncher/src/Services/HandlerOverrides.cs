using System.Runtime.InteropServices;
using Microsoft.Win32;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// One extension handler some other component has claimed.
/// </summary>
/// <param name="Extension">e.g. .heic</param>
/// <param name="Kind">Thumbnails or Previews</param>
/// <param name="Clsid">The handler that got there first</param>
/// <param name="AppName">Who that is, or null when it names an application that is not installed</param>
public sealed record HandlerOverride(string Extension, string Kind, string Clsid, string AppName)
{
  // A handler entry still registered for an application that is no longer installed.
  public bool IsLeftover => AppName == null;
}

/// <summary>
/// Finds handlers that already answer for a format's extensions, and when asked, removes the
/// ones for an app that is gone. A working handler is left alone.
/// </summary>
public static class HandlerConflicts
{
  // How one can answer: Explorer's thumbnail provider, the preview pane's host.
  private static readonly (string ShellEx, string Kind)[] Kinds =
  {
    ("{e357fccd-a995-4576-b01f-234630154e96}", "thumbnails"),
    ("{8895b1c6-b41f-4c1c-a562-0d564250836f}", "previews"),
  };

  /// <summary>Every live entry that would win over this app for the format's extensions.</summary>
  public static IReadOnlyList<HandlerOverride> Find(FormatInfo format)
  {
    // A handler that is one of this format's own CLSIDs is not a conflict, whichever slot it sits
    // in.
    var ours = new[] { format.PreviewClsid, format.ThumbClsid };
    var found = new List<HandlerOverride>();

    foreach (var ext in format.Extensions)
      foreach (var (shellEx, kind) in Kinds)
        foreach (var key in OverrideKeys(ext, shellEx))
        {
          // Reads the merged HKCR view, so a claim from either HKCU or HKLM is found here.
          using var handler = Registry.ClassesRoot.OpenSubKey(key);
          var clsid = handler?.GetValue(null) as string;
          if (string.IsNullOrEmpty(clsid) || ours.Any(o => string.Equals(o, clsid, StringComparison.OrdinalIgnoreCase)))
            continue;
          found.Add(new HandlerOverride(ext, kind, clsid, AppNameFor(clsid)));
          // Only one override per extension and kind is reported, even when both the extension and
          // its class name a foreign handler.
          break; // the more specific key wins, so the extension's own claim is the one that matters
        }
    return found;
  }

  /// <summary>One sentence per app that is in the way.</summary>
  public static IReadOnlyList<string> Describe(FormatInfo format, IReadOnlyList<HandlerOverride> overrides)
  {
    var lines = new List<string>();
    // All leftovers share one sentence, since they have no app name to group by.
    var leftovers = overrides.Where(o => o.IsLeftover).ToList();
    if (leftovers.Count > 0)
    {
      var exts = string.Join(", ", leftovers.Select(o => o.Extension).Distinct());
      var kinds = string.Join(" and ", leftovers.Select(o => o.Kind).Distinct());
      lines.Add($"A leftover entry from an app that is no longer installed blocks {exts} {kinds}. Remove it to let this app show them.");
    }
    // Grouped by the trimmed name, so a thumbnail provider and a preview handler from one app read
    // as one line.
    foreach (var group in overrides.Where(o => !o.IsLeftover).GroupBy(o => FriendlyApp(o.AppName, format)))
    {
      var exts = string.Join(", ", group.Select(o => o.Extension).Distinct());
      var kinds = string.Join(" and ", group.Select(o => o.Kind).Distinct());
      lines.Add($"{group.Key} handles {exts} {kinds}, so Windows uses it instead of this app.");
    }
    return lines;
  }

  /// <summary>Deletes the leftover handler entries. This app's own registrations are never touched.</summary>
  public static int RemoveLeftovers(IEnumerable<FormatInfo> formats)
  {
    var removed = 0;
    // Each hive is scanned and cleaned separately, because a key deleted under one can still be
    // present under the other.
    foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
    using (var associations = root.OpenSubKey(@"Software\Classes", writable: true))
    {
      if (associations == null) continue;
      // Distinct ignoring case, so an extension shared by two formats is visited once per hive.
      foreach (var ext in formats.SelectMany(f => f.Extensions).Distinct(StringComparer.OrdinalIgnoreCase))
        foreach (var (shellEx, _) in Kinds)
        foreach (var key in OverrideKeys(ext, shellEx))
        {
          using var handler = associations.OpenSubKey(key);
          var clsid = handler?.GetValue(null) as string;
          // Only entries whose CLSID resolves to no installed server or package are deleted; a
          // working handler, or this app's own, always resolves to a name.
          if (string.IsNullOrEmpty(clsid) || AppNameFor(clsid) != null) continue;
          // The open read handle is closed before the tree is deleted.
          handler!.Close();
          associations.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
          removed++;
        }
    }
    // Explorer is told associations changed only when something was removed, so its cached
    // thumbnails and previews are reread.
    if (removed > 0) SHChangeNotify(ShcneAssocChanged, 0, nint.Zero, nint.Zero);
    return removed;
  }

  // The extension's own key first, then the key of the class the extension names.
  private static IEnumerable<string> OverrideKeys(string ext, string shellEx)
  {
    // The class is read from HKCR even when the caller is walking one hive, so both hives look
    // under the same class name.
    yield return $@"{ext}\ShellEx\{shellEx}";
    string? progId;
    using (var handler = Registry.ClassesRoot.OpenSubKey(ext))
      progId = handler?.GetValue(null) as string;
    if (!string.IsNullOrWhiteSpace(progId))
      yield return $@"{progId}\ShellEx\{shellEx}";
  }

  /// <summary>
  /// The name the handler registered for itself. A CLSID in-process server carries its own name;
  /// a Microsoft Store handler names a package, so its display name is looked up there. Null when
  /// the registration names an application that is not installed, which is what a leftover is.
  /// </summary>
  public static string AppNameFor(string clsid)
  {
    using (var server = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}"))
    if (server != null)
    {
      var name = server.GetValue(null) as string;
      // An unnamed but registered server still counts as installed, so it gets a placeholder name
      // rather than null.
      return string.IsNullOrWhiteSpace(name) ? $"Another app ({clsid})" : name;
    }

    foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
    using (var index = root.OpenSubKey($@"Software\Classes\PackagedCom\ClassIndex\{clsid}"))
    {
      if (index == null) continue;
      // The package is taken from the first subkey name, falling back to the key's default value.
      var package = index.GetSubKeyNames().FirstOrDefault() ?? index.GetValue(null) as string;
      return string.IsNullOrWhiteSpace(package) ? "A Microsoft Store app" : PackageFamilyName(package) + " (Microsoft Store)";
    }
    return null;
  }

  // Strips the version, architecture and id a full package name carries, leaving the name a person recognises.
  private static string PackageFamilyName(string fullName)
  {
    var underscore = fullName.IndexOf('_');
    return underscore > 0 ? fullName[..underscore] : fullName;
  }

  private static string FriendlyApp(string name, FormatInfo format)
  {
    // Most handler registrations read "<App name> Thumbnail Provider" or "<App name> Preview Handler".
    var trimmed = name.Replace("Thumbnail Provider", "").Replace("Preview Handler", "")
                      .Replace("ThumbnailProvider", "").Replace("PreviewHandler", "").Trim();
    // Names shorter than four characters, or equal to this format's own display name, say nothing
    // useful and become "Another app".
    return trimmed.Length >= 4 && !string.Equals(trimmed, format.DisplayName, StringComparison.OrdinalIgnoreCase)
      ? trimmed
      : "Another app";
  }

  // ----- shell change notification --------------------------------------------------------

  private const int ShcneAssocChanged = 0x08000000;

  [DllImport("shell32.dll")]
  private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
