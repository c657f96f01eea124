using System.Text.Json.Serialization;

namespace TelviNia;

/// <summary>One credential in the vault; Secret is blank wherever the vault is listed.</summary>
public sealed class VaultItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("user")] public string User { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("updated")] public string Updated { get; set; } = "";
    /// <summary>
    /// Get returns the real secret. Only List blanks it.
    /// </summary>
    [JsonPropertyName("secret")] public string Secret { get; set; } = "";
}
