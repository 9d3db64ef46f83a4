using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace EvdeDex.Licensing;

/// <summary>
/// One product's identity - read from product.json, which the .NET app ships next to itself.
/// </summary>
public sealed class ProductProfile
{
    /// <summary>
    /// Each default takes effect only for a property missing from product.json, or when the file is
    /// absent or unreadable.
    /// </summary>
    [JsonPropertyName("id")]              public string Id            { get; init; } = "Psd";
    [JsonPropertyName("displayName")]     public string DisplayName   { get; init; } = "PSD - Explorer Thumbnails and Preview";
    /// <summary>
    /// Also the name the licence registry path is built from, so changing it leaves existing keys
    /// and trial starts behind.
    /// </summary>
    [JsonPropertyName("storageName")]     public string StorageName  { get; init; } = "PsdEvdeDex";
    [JsonPropertyName("licensePrefix")]   public string LicensePrefix { get; init; } = "PSDP";
    /// <summary>The 4-letter prefix the bundle's keys carry.</summary>
    [JsonPropertyName("bundlePrefix")]    public string BundlePrefix  { get; init; } = "ETAP";
    [JsonPropertyName("domain")]          public string Domain        { get; init; } = "evdedex.example";
    [JsonPropertyName("pricingProduct")]  public string PricingProduct { get; init; } = "psd";
    [JsonPropertyName("isBundle")]        public bool   IsBundle      { get; init; }
    [JsonPropertyName("stripeLink")]      public string StripeLink    { get; init; } = "";
    [JsonPropertyName("buyUrl")]          public string BuyUrl        { get; init; } = "";
    [JsonPropertyName("storeId")]         public string StoreId       { get; init; } = "";
    [JsonPropertyName("storeBuild")]      public bool   StoreBuild    { get; init; }
    /// <summary>
    /// Used when the registry holds no valid trial length; a 0 on the store build counts as a
    /// purchase.
    /// </summary>
    [JsonPropertyName("trialDaysDefault")] public int    TrialDaysDefault { get; init; } = 1;
    [JsonPropertyName("version")]         public string Version       { get; init; } = "";
    /// <summary>
    /// The build's credit list - the components this build is made of and their licences.
    /// </summary>
    [JsonPropertyName("credits")]         public CreditInfo[] Credits  { get; init; } = Array.Empty<CreditInfo>();
    /// <summary>
    /// The formats this product handles. A single-format product is a single-element list.
    /// </summary>
    [JsonPropertyName("formats")]        public FormatInfo[] Formats  { get; init; } =
    {
        new FormatInfo
        {
            // This default list is replaced whole, not merged, when product.json carries a formats
            // array.
            Id = "Psd", DisplayName = "PSD", FriendlyName = "Adobe Photoshop Document",
            Extensions = new[] { ".psd", ".psb" }, LicensePrefix = "PSDP", Feature = "Fmt_Psd",
        },
    };
    /// <summary>Products this build installs over.</summary>
    [JsonPropertyName("supersedes")]     public SupersededProduct[] Supersedes { get; init; } = Array.Empty<SupersededProduct>();

    /// <summary>Where this product's website lives.</summary>
    public string SiteUrl => "https://" + Domain;

    /// <summary>
    /// The URL that opens this product's store page, or "" where there is no registered store id.
    /// </summary>
    public string StoreUrl => string.IsNullOrWhiteSpace(StoreId) ? "" : "ms-windows-store://pdp/?productid=" + StoreId;

    /// <summary>The store build records its key per user; everything else is per-machine.</summary>
    public RegistryKey LicenseRoot => StoreBuild ? Registry.CurrentUser : Registry.LocalMachine;

    /// <summary>The formats' names joined as a sentence - "A, B and C".</summary>
    public string FormatNames
    {
        get
        {
            // Returns "" for no formats, "A" for one, "A, B and C" for three.
            var names = Formats.Select(f => f.DisplayName).ToArray();
            return names.Length switch
            {
                0    => "",
                1    => names[0],
                _    => string.Join(", ", names[..^1]) + " and " + names[^1],
            };
        }
    }

    /// <summary>True where the product handles more formats than reads sensibly inline.</summary>
    public bool ManyFormats => Formats.Length > CompactFormatCount;

    /// <summary>
    /// Formats named before the rest are summarised.
    /// </summary>
    private const int CompactFormatCount = 4;

    /// <summary>What the product handles as a sentence fragment - short enough to read as an answer.</summary>
    public string FormatPhrase =>
        ManyFormats
            ? $"{Formats.Length} file types, including {string.Join(", ", Formats.Take(3).Select(f => f.DisplayName))} and {Formats[CompactFormatCount - 1].DisplayName}"
            : FormatNames + " files";

    /// <summary>
    /// The distinct 4-letter licence prefixes that count as this product - its formats', the bundle's
    /// and its own.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> AcceptedPrefixes =>
        Formats.Select(f => f.LicensePrefix).Append(BundlePrefix).Append(LicensePrefix)
               .Where(p => p.Length == 4)
               .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The first of this product's formats whose extensions match the file, or null for a file it
    /// does not handle.
    /// </summary>
    public FormatInfo? FormatFor(string path) =>
        Formats.FirstOrDefault(f => f.Handles(path));

    /// <summary>Parses a product.json's text. Separate from Load so the tests can give it a string.</summary>
    public static ProductProfile Parse(string json)
        => JsonSerializer.Deserialize<ProductProfile>(json, Options) ?? new ProductProfile();

    /// <summary>Reads product.json from the app's folder; falls back to the PSD product so nothing breaks.</summary>
    public static ProductProfile Load(string baseDirectory)
    {
        // Only a missing file or malformed JSON falls back; other read errors, such as access
        // denied, still throw.
        var path = Path.Combine(baseDirectory, "product.json");
        if (!File.Exists(path)) return new ProductProfile();
        try
        {
            return Parse(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            // Falling back rather than throwing keeps the PSD identity working while product.json
            // is broken.
            return new ProductProfile();
        }
    }

    /// <summary>
    /// Case-insensitive, so "StorageName" in the file binds the same as "storageName".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
}

/// <summary>
/// One component of a build, as product.json's credits array carries it: the component, its
/// version, its licence, where its source is, the notice file, and a note on how the binary differs.
/// </summary>
public sealed class CreditInfo
{
    [JsonPropertyName("id")]      public string Id      { get; init; } = "";
    [JsonPropertyName("name")]    public string Name    { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("license")] public string License { get; init; } = "";
    [JsonPropertyName("url")]     public string Url     { get; init; } = "";
    /// <summary>The licence-text file.</summary>
    [JsonPropertyName("file")]    public string File    { get; init; } = "";
    /// <summary>The notice file that must be reproduced; empty where none is required.</summary>
    [JsonPropertyName("notice")]  public string Notice  { get; init; } = "";
    /// <summary>How the shipped binary differs from the source; empty where unmodified.</summary>
    [JsonPropertyName("note")]    public string Note    { get; init; } = "";
}

/// <summary>
/// A product this build installs over, named by product id and storage name.
/// </summary>
public sealed class SupersededProduct
{
    /// <summary>
    /// Along with the storage name, identifies which earlier install this build takes over.
    /// </summary>
    [JsonPropertyName("id")]          public string Id          { get; init; } = "";
    [JsonPropertyName("storageName")] public string StorageName { get; init; } = "";
}
