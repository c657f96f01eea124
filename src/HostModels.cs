using System.Text.Json.Serialization;

namespace TelviNia;

/// <summary>One open tab, as the bridge reports it.</summary>
public sealed class TabInfo
{
    public int Id { get; set; }
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Active { get; set; }
}

/// <summary>One finished navigation.</summary>
public sealed class HistoryEntry
{
    /// <summary>
    /// HistoryStore serializes with default options, so these attributes alone give history.json
    /// its lowercase keys.
    /// </summary>
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("at")] public string At { get; set; } = "";
}

/// <summary>One download of this session.</summary>
public sealed class DownloadEntry
{
    public string Url { get; set; } = "";
    public string Path { get; set; } = "";
    public string State { get; set; } = "";
    /// <summary>
    /// Bytes is a long, so downloads over 2 GiB fit.
    /// </summary>
    public long Bytes { get; set; }
    public string At { get; set; } = "";
}

/// <summary>The user's settings, kept in data/state/settings.json.</summary>
public sealed class Settings
{
    /// <summary>
    /// SettingsStore also uses default options, so these names are what settings.json holds.
    /// </summary>
    [JsonPropertyName("omniEnabled")] public bool OmniEnabled { get; set; }
    [JsonPropertyName("omniModel")] public string OmniModel { get; set; } = "";
}
