/*
 * Builds an msiexec argument string that reconfigures the features of an installed product.
 */
namespace EvdeDex.Licensing;

public static class MsiFeatureCommand
{
    public static string Arguments(
        string productCode,
        IEnumerable<string> turnOn,
        IEnumerable<string> turnOff)
    {
        // A non-GUID product code throws. Feature names that are empty or contain characters other
        // than letters, digits, "_" and "." are silently dropped.
        if (!Guid.TryParse(productCode, out var guid))
        {
            throw new ArgumentException("Not a product code", nameof(productCode));
        }
        var on = turnOn.Where(f => f.Length > 0 && IsFeatureName(f)).Distinct().ToArray();
        var off = turnOff.Where(f => f.Length > 0 && IsFeatureName(f)).Distinct().ToArray();
        // The B format wraps the GUID in braces.
        var cmd = $"/i {guid:B} ";
        if (on.Length > 0)
        {
            cmd += $"ADDLOCAL={string.Join(",", on)} ";
        }
        if (off.Length > 0)
        {
            cmd += $"REMOVE={string.Join(",", off)} ";
        }
        // For example, turnOn ["A","A"] with nothing to turn off gives "/i {guid} ADDLOCAL=A /qb!
        // REBOOT=ReallySuppress". The /qb! switch shows basic UI with no cancel button, and
        // REBOOT=ReallySuppress prevents restarts.
        return cmd + "/qb! REBOOT=ReallySuppress";
    }

    private static bool IsFeatureName(string name)
    {
        return name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '.');
    }
}
