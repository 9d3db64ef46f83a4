using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdeDex.Licensing;
using Microsoft.Win32;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// Ties a checkout to this PC: the payment link carries a claim id, and the website hands the key
/// for that id back once the payment went through - now, or the next time the app opens.
/// </summary>
public sealed class PurchaseActivation
{
    private const string PendingValue = "PendingPurchase";

    private readonly ProductProfile _profile;

    public PurchaseActivation(ProductProfile profile)
    {
        _profile = profile;
    }

    private string KeyPath => $@"SOFTWARE\{_profile.StorageName}";

    /// <summary>A claim id is waiting for its key.</summary>
    public bool HasPending => PendingId() != null;

    /// <summary>
    /// Only a Stripe payment link can carry a claim id; any other URL opens as it is and starts no
    /// wait.
    /// </summary>
    public (string url, bool started) Begin(string purchaseUrl)
    {
        if (!purchaseUrl.StartsWith("https://buy.stripe.com/", StringComparison.Ordinal))
        {
            return (purchaseUrl, false);
        }
        var id = Guid.NewGuid().ToString("N");
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true))
        {
            key.SetValue(PendingValue, id, RegistryValueKind.String);
        }
        return (purchaseUrl + (purchaseUrl.Contains('?') ? "&" : "?") + "client_reference_id=" + id, true);
    }

    public void Clear()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(PendingValue, throwOnMissingValue: false);
    }

    /// <summary>The key bought under the pending claim id; null while unpaid or unreachable.</summary>
    public async Task<string?> ClaimAsync(CancellationToken ct = default)
    {
        var id = PendingId();
        if (id == null)
        {
            return null;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await http.GetAsync(
                $"https://{_profile.Domain}/api/claim?product={_profile.PricingProduct}&ref={id}", ct);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            var claim = await response.Content.ReadFromJsonAsync<Claim>(ct);
            return string.IsNullOrWhiteSpace(claim?.Key) ? null : claim.Key;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private string? PendingId()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(PendingValue) is string { Length: > 0 } id ? id : null;
    }

    private sealed record Claim([property: JsonPropertyName("key")] string? Key);
}
