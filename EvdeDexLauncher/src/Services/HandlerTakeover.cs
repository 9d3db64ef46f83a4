using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

public enum TakeoverResult { Done, Cancelled, Failed }

/// <summary>
/// Replaces handlers another app registered for a format's extensions with this app's own, and
/// puts them back. The format's shell library does the work and records each handler it replaces,
/// so it can be restored; machine-wide changes run in an elevated copy of the launcher.
/// </summary>
public static class HandlerTakeover
{
  private const string StateKey = @"SOFTWARE\LandeBex\EvdeDex\Takeover";

  public static bool IsOn(FormatInfo format)
    => Wanted(Registry.LocalMachine, format.Id) || Wanted(Registry.CurrentUser, format.Id);

  /// <summary>Names of the handlers this takeover replaced, from the records under either hive.</summary>
  public static IReadOnlyList<string> TakenFrom(FormatInfo format)
    => new[] { Registry.LocalMachine, Registry.CurrentUser }
         .SelectMany(root => Records(root, format.Id))
         .Select(previous => HandlerConflicts.AppNameFor(previous) ?? "an app that is no longer installed")
         .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

  /// <summary>
  /// Done when applied, in process or through one elevated pass for the machine-wide keys.
  /// Cancelled when elevation is declined. Failed otherwise.
  /// </summary>
  public static TakeoverResult Set(FormatInfo format, bool take)
  {
    // The per-user pass always runs first, and its failure stops the machine pass.
    if (!Call(format, take, machine: false)) return TakeoverResult.Failed;
    // Elevation is asked for only when HKLM has something to change, so a per-user-only takeover
    // never prompts.
    if (!NeedsMachine(format, take)) return TakeoverResult.Done;

    var host = Environment.ProcessPath;
    if (host == null) return TakeoverResult.Failed;
    // The elevated copy is started with --takeover, the format id and on or off.
    var psi = new ProcessStartInfo(host, $"--takeover {format.Id} {(take ? "on" : "off")}") { UseShellExecute = true, Verb = "runas" };
    try
    {
      using var process = Process.Start(psi);
      if (process == null) return TakeoverResult.Failed;
      // Waits at most a minute; a copy still running then counts as failed.
      return process.WaitForExit(60000) && process.ExitCode == 0 ? TakeoverResult.Done : TakeoverResult.Failed;
    }
    catch (System.ComponentModel.Win32Exception) { return TakeoverResult.Cancelled; } // UAC declined
  }

  /// <summary>Sets the takeover machine-wide, in this process.</summary>
  public static bool SetForAllUsers(FormatInfo format, bool take) => Call(format, take, machine: true);

  private static bool Call(FormatInfo format, bool take, bool machine)
  {
    try
    {
      // The export lives in the format's shell library. A missing or wrong-architecture DLL, or
      // one without the export, reports failure instead of throwing.
      var library = NativeLibrary.Load(RendererService.ShellDllPath(format));
      try
      {
        var ptr = NativeLibrary.GetExport(library, "EvdeDex_SetTakeover");
        var set = Marshal.GetDelegateForFunctionPointer<SetTakeoverFn>(ptr);
        // A negative return is treated as failure, so any zero or positive result counts as success.
        return set(format.Id, take ? 1 : 0, machine ? 1 : 0) >= 0;
      }
      finally { NativeLibrary.Free(library); }
    }
    catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
    { return false; }
  }

  /// <summary>
  /// True when the machine-level records would change: taking over a format that isn't ours yet,
  /// or restoring one that is (its HKLM record and Wanted value live there).
  /// </summary>
  private static bool NeedsMachine(FormatInfo format, bool take)
  {
    // Restoring needs the machine pass when HKLM holds either the wanted flag or a replacement
    // record for this format.
    if (!take) return Wanted(Registry.LocalMachine, format.Id) || Records(Registry.LocalMachine, format.Id).Any();
    var ours = new[] { format.PreviewClsid, format.ThumbClsid };
    // Only HKLM's own classes are checked here, not the merged view, because only those keys need
    // elevation.
    using var hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes");
    if (hklm == null) return false;
    foreach (var ext in format.Extensions)
    {
      using var progId = Registry.ClassesRoot.OpenSubKey(ext);
      var extProg = progId?.GetValue(null) as string;
      foreach (var shellEx in Shellexes)
      foreach (var key in string.IsNullOrWhiteSpace(extProg) ? new[] { $@"{ext}\ShellEx\{shellEx}" } : new[] { $@"{ext}\ShellEx\{shellEx}", $@"{extProg}\ShellEx\{shellEx}" })
      {
        using var sub = hklm.OpenSubKey(key);
        var clsid = sub?.GetValue(null) as string;
        if (!string.IsNullOrEmpty(clsid) && !ours.Any(o => string.Equals(o, clsid, StringComparison.OrdinalIgnoreCase)))
          return true;
      }
    }
    return false;
  }

  private static bool Wanted(RegistryKey root, string formatId)
  {
    using var wanted = root.OpenSubKey(StateKey + @"\Wanted");
    return wanted?.GetValue(formatId) is int v && v != 0;
  }

  // The handlers recorded as replaced for this format, one record per taken key.
  private static IEnumerable<string> Records(RegistryKey root, string formatId)
  {
    using var applied = root.OpenSubKey(StateKey + @"\Applied");
    if (applied == null) yield break;
    foreach (var name in applied.GetSubKeyNames())
    {
      using var record = applied.OpenSubKey(name);
      // Records with no Format value, another format's id, or no Previous value are skipped.
      if (record?.GetValue("Format") is string format && string.Equals(format, formatId, StringComparison.OrdinalIgnoreCase)
          && record.GetValue("Previous") is string previous)
        yield return previous;
    }
  }

  private static readonly string[] Shellexes =
  {
    "{e357fccd-a995-4576-b01f-234630154e96}",
    "{8895b1c6-b41f-4c1c-a562-0d564250836f}"
  };

  [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
  private delegate int SetTakeoverFn(string formatId, int take, int machine);
}
