using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace EvdeDex.Licensing;

/// <summary>
/// The file types one product handles - its friendly name, the formats behind it and how they render.
///
/// Today a product is one format, so product.json lists one entry under formats; nothing here is
/// changed when a product gains more.
/// </summary>
public sealed class FormatInfo
{
    /// <summary>The format's id, e.g. "Psd".</summary>
    [JsonPropertyName("id")]             public string Id           { get; init; } = "";
    [JsonPropertyName("displayName")]    public string DisplayName  { get; init; } = "";
    [JsonPropertyName("friendlyName")]   public string FriendlyName { get; init; } = "";
    /// <summary>
    /// Matched against Path.GetExtension, so entries keep the leading dot; case is ignored.
    /// </summary>
    [JsonPropertyName("extensions")]     public string[] Extensions { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Compared with the prefix a key carries; an entry that is not four letters is dropped from
    /// the product's accepted prefixes.
    /// </summary>
    [JsonPropertyName("licensePrefix")]  public string LicensePrefix { get; init; } = "";
    [JsonPropertyName("renderers")]      public string[] Renderers  { get; init; } = Array.Empty<string>();
    [JsonPropertyName("previewNote")]    public string PreviewNote  { get; init; } = "";
    [JsonPropertyName("noPreviewHint")]  public string NoPreviewHint { get; init; } = "";
    /// <summary>The one dll both build variants ship and every host loads.</summary>
    [JsonPropertyName("sharedDll")]      public string SharedDll    { get; init; } = "";
    /// <summary>The WiX feature holding this format's dll.</summary>
    [JsonPropertyName("feature")]        public string Feature      { get; init; } = "";
    /// <summary>Registry subkeys only the .com variant wrote, removed when the format is taken over whole.</summary>
    [JsonPropertyName("legacyKeys")]     public string[] LegacyKeys { get; init; } = Array.Empty<string>();
    /// <summary>CLSIDs the previewer and the thumbnailer register under.</summary>
    [JsonPropertyName("previewClsid")]   public string PreviewClsid { get; init; } = "";
    [JsonPropertyName("thumbClsid")]     public string ThumbClsid   { get; init; } = "";
    /// <summary>Size limits, in MB.</summary>
    [JsonPropertyName("maxFileMB")]      public int MaxFileMB       { get; init; } = 200;
    /// <summary>
    /// Defaults apply to any limit product.json leaves out, so a partial entry still loads.
    /// </summary>
    [JsonPropertyName("maxCompressedMB")] public int MaxCompressedMB { get; init; } = 200;
    [JsonPropertyName("memoryMB")]       public int MemoryMB        { get; init; } = 1024;
    /// <summary>Other products whose licence can cover this format, asked in order.</summary>
    [JsonPropertyName("converters")]     public ConverterSource[] Converters { get; init; } = Array.Empty<ConverterSource>();

    /// <summary>The extensions as a list - ".psd, .psb".</summary>
    public string ExtensionList => string.Join(", ", Extensions);

    /// <summary>Whether this format handles the file - by extension, because that is what Windows routes on.</summary>
    public bool Handles(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Another product whose licence can cover a format: where it stores its state and the 4-letter
/// licence prefixes its keys carry.
/// </summary>
public sealed class ConverterSource
{
    /// <summary>
    /// Names a subkey under HKCU\SOFTWARE, where the converter's licence state is looked up.
    /// </summary>
    [JsonPropertyName("storage")]    public string Storage    { get; init; } = "";
    /// <summary>
    /// Checked against LicenseKey and PlusLicenseKey alike, since either value may hold a key of
    /// either prefix.
    /// </summary>
    [JsonPropertyName("prefix")]     public string Prefix     { get; init; } = "";
    /// <summary>The prefix under which the converter's bundle sells it - the one a key arrives under.</summary>
    [JsonPropertyName("plusPrefix")] public string PlusPrefix { get; init; } = "";
    /// <summary>
    /// Carried into the entitlement state so the screens can say which product covers the format.
    /// </summary>
    [JsonPropertyName("name")]       public string Name       { get; init; } = "";
}
