/*
 * Defines the records kept in bible.json, their folders and archive details, with JSON names set
 * by attribute; DomainOf derives the domain that BibleStore.Add stores on each new record.
 */
using System.Text.Json.Serialization;

namespace TelviNia;

/// <summary>One record of the Bookmark Bible.</summary>
public sealed class Bookmark
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("domain")] public string Domain { get; set; } = "";
    [JsonPropertyName("folder")] public string Folder { get; set; } = "";
    [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
    [JsonPropertyName("note")] public string Note { get; set; } = "";
    /// <summary>
    /// Records lacking "status" in the file load as "active", which Search and Stats require.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "active";
    [JsonPropertyName("added")] public string Added { get; set; } = "";
    [JsonPropertyName("visits")] public int Visits { get; set; }
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("archive")] public ArchiveState? Archive { get; set; }
    /// <summary>
    /// Written to JSON as "archived", but being get-only it is skipped when read back and always
    /// follows Archive.
    /// </summary>
    [JsonPropertyName("archived")] public bool IsArchived => Archive != null;

    /// <summary>The host of a URL, lower case and without "www."; "" when it has none.</summary>
    public static string DomainOf(string url)
    {
        var u = (url ?? "").Trim();
        if (!u.Contains("://")) u = "https://" + u;
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)) return "";
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.") ? host[4..] : host;
    }
}

/// <summary>One of the Bible's folders.</summary>
public sealed class BibleFolder
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = "";
}

/// <summary>Where a record's archive copy lives, and when it was taken.</summary>
public sealed class ArchiveState
{
    [JsonPropertyName("at")] public string At { get; set; } = "";
    [JsonPropertyName("html")] public string Html { get; set; } = "";
    [JsonPropertyName("md")] public string Md { get; set; } = "";
    [JsonPropertyName("shot")] public string? Shot { get; set; }
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
}
