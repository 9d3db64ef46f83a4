/*
 * Normalizes, checks and builds license keys of the form PPPP-BBBB-BBBB-CCCC. PPPP is a
 * 4-character prefix, there are two 4-character body groups, and CCCC is a base-36 checksum
 * computed over the prefix and bodies. IsValid and IsValidConverterKey differ only in the
 * characters they allow in the bodies, and Compose builds a key using the same checksum.
 */
using System.Text;

namespace EvdeDex.Licensing;

public static class LicenseKeyValidator
{
    /// <summary>
    /// 32 characters, leaving out I, O, 0 and 1.
    /// </summary>
    public const string Charset = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Removes all whitespace anywhere in the key and uppercases it. Null or empty input gives an
    /// empty string.
    /// </summary>
    public static string Normalize(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }
        var sb = new StringBuilder(key.Length);
        foreach (var c in key)
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(char.ToUpperInvariant(c));
            }
        }
        return sb.ToString();
    }

    /// 12 chars + trailing 4
    public static string Checksum(string body12)
    {
        unchecked
        {
            var acc = 0;
            foreach (var ch in body12)
            {
                // This is acc * 31 + ch with wraparound. Example: for "A", acc is 65, which is
                // "1T" in base 36, and that pads to "001T".
                acc = (acc << 5) - acc + ch;
            }
            // Math.Abs would overflow on int.MinValue, so that value is kept and cast, which gives
            // 2147483648.
            var num = (uint)(acc == int.MinValue ? int.MinValue : Math.Abs(acc));
            // Results longer than four digits keep only the leading four digits.
            return ToBase36(num).PadLeft(4, '0')[..4];
        }
    }

    /// <summary>
    /// Because the key is normalized first, lowercase keys and keys with spaces are accepted. The
    /// prefix is compared exactly as given.
    /// </summary>
    public static bool IsValid(string prefix, string key)
    {
        if (prefix.Length != 4)
        {
            return false;
        }
        var k = Normalize(key);
        if (k.Length != 19)
        {
            return false;
        }
        if (k[4] != '-' || k[9] != '-' || k[14] != '-')
        {
            return false;
        }
        if (!k.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        var b1 = k.Substring(5, 4);
        var b2 = k.Substring(10, 4);
        var sum = k.Substring(15, 4);
        foreach (var c in b1)
        {
            if (Charset.IndexOf(c) < 0)
            {
                return false;
            }
        }
        foreach (var c in b2)
        {
            if (Charset.IndexOf(c) < 0)
            {
                return false;
            }
        }
        return Checksum(prefix + b1 + b2) == sum;
    }

    /// Converter keys use A-Z0-9 only.
    public static bool IsValidConverterKey(string prefix, string key)
    {
        if (prefix.Length != 4)
        {
            return false;
        }
        var k = Normalize(key);
        if (k.Length != 19 || k[4] != '-' || k[9] != '-' || k[14] != '-')
        {
            return false;
        }
        if (!k.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }
        // Converter bodies may use any ASCII uppercase letter or digit, not just Charset.
        var body = k.Substring(5, 4) + k.Substring(10, 4);
        foreach (var c in body)
        {
            if (!(char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)))
            {
                return false;
            }
        }
        return Checksum(prefix + body) == k.Substring(15, 4);
    }

    /// <summary>
    /// Inputs are not validated or normalized. The checksum is computed over the exact strings
    /// passed in.
    /// </summary>
    public static string Compose(string prefix, string body1, string body2)
    {
        return $"{prefix}-{body1}-{body2}-{Checksum(prefix + body1 + body2)}";
    }

    private static string ToBase36(uint value)
    {
        if (value == 0)
        {
            return "0";
        }
        var sb = new StringBuilder();
        for (; value > 0; value /= 36)
        {
            sb.Insert(0, Base36[(int)(value % 36)]);
        }
        return sb.ToString();
    }
}
