/*
 * Reads the product's MSI ProductCode from the registry key named by the profile's storage name,
 * and uses it both to check each format's feature state and to change features. Apply builds one
 * msiexec command line, starts it elevated through the shell, waits for it and turns its exit code
 * into a FeatureChangeResult. With no usable ProductCode, every format reads as installed and
 * Apply fails.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

public enum FeatureChangeResult { Applied, Cancelled, Failed }

/// <summary>
/// Turns this product's MSI features on and off through its installed ProductCode. Each format
/// is a feature, so one msiexec pass changes any set of them.
/// </summary>
public sealed class MsiFeatures
{
  private const int InstallStateLocal = 3; // INSTALLSTATE_LOCAL

  private readonly ProductProfile _profile;

  public MsiFeatures(ProductProfile profile) => _profile = profile;

  public string? ProductCode()
  {
    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + _profile.StorageName);
    // A value that does not parse as a GUID is treated as absent, so IsAvailable turns false.
    return key?.GetValue("ProductCode") is string code && Guid.TryParse(code, out _) ? code : null;
  }

  public bool IsAvailable => ProductCode() is not null;

  public bool IsInstalled(FormatInfo format)
  {
    var product = ProductCode();
    // Only state 3 (installed locally) counts, so an advertised or absent feature reads as not
    // installed.
    return product is null || MsiQueryFeatureState(product, format.Feature) == InstallStateLocal;
  }

  /// <summary>Turns features on and off in one msiexec pass (one UAC prompt).</summary>
  public FeatureChangeResult Apply(IEnumerable<FormatInfo> turnOn, IEnumerable<FormatInfo> turnOff)
  {
    var product = ProductCode();
    if (product is null)
      return FeatureChangeResult.Failed;

    var arguments = MsiFeatureCommand.Arguments(
      product,
      turnOn.Select(f => f.Feature),
      turnOff.Select(f => f.Feature));

    var psi = new System.Diagnostics.ProcessStartInfo("msiexec.exe", arguments)
    {
      UseShellExecute = true,
      Verb = "runas"
    };

    try
    {
      using var process = System.Diagnostics.Process.Start(psi);
      if (process is null)
        return FeatureChangeResult.Failed;
      // No timeout, so the call blocks until msiexec exits.
      process.WaitForExit();
      // 3010 still means the change was made and only a reboot is pending, while 1602 means the
      // user cancelled inside the installer.
      return process.ExitCode switch
      {
        0 or ErrorSuccessRebootRequired => FeatureChangeResult.Applied,
        ErrorInstallUserExit => FeatureChangeResult.Cancelled,
        _ => FeatureChangeResult.Failed
      };
    }
    catch (System.ComponentModel.Win32Exception)
    {
      return FeatureChangeResult.Cancelled; // UAC declined
    }
  }

  private const int ErrorInstallUserExit = 1602;
  private const int ErrorSuccessRebootRequired = 3010;

  [DllImport("msi.dll", EntryPoint = "MsiQueryFeatureStateW", CharSet = CharSet.Unicode)]
  private static extern int MsiQueryFeatureState(string product, string feature);
}
