/*
 * Defines the serialized document shape, binding each property to a lowercase JSON key, with
 * defaults that fill any key left absent.
 */
using System.Text.Json.Serialization;

namespace TelviNia;

/// <summary>
/// On-disk document: { version, updated, folders[], records[] }.
/// </summary>
public sealed class BibleDoc
{
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("updated")] public string Updated { get; set; } = "";
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    [JsonPropertyName("folders")] public List<BibleFolder> Folders { get; set; } = new();
    [JsonPropertyName("records")] public List<Bookmark> Records { get; set; } = new();
}
