/*
 * Three file-backed stores, each with its own lock: settings and history are whole JSON files
 * rewritten through Paths.WriteText on every change, while snaps are PNG files grouped in one
 * folder per local day. Failures to read or write settings and history are logged and turned into
 * defaults or dropped rather than thrown.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace TelviNia;

/// <summary>The settings document, data/state/settings.json.</summary>
public static class SettingsStore
{
    static readonly object Gate = new();

    static string FilePath => Path.Combine(Paths.StateDir, "settings.json");

    public static Settings Load()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Settings();
            }
            catch (Exception ex)
            {
                Log.Warn("settings load: " + ex.Message);
            }
            // A missing or unreadable file both give default settings, so callers cannot tell the
            // two apart.
            return new Settings();
        }
    }

    public static void Save(Settings s)
    {
        lock (Gate)
        {
            // Default serializer options, unlike BibleStore; property names come from the
            // JsonPropertyName attributes on Settings.
            try { Paths.WriteText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { Log.Warn("settings save: " + ex.Message); }
        }
    }
}

/// <summary>Finished navigations, oldest first, in data/state/history.json; the newest 5000 are kept.</summary>
public static class HistoryStore
{
    static readonly object Gate = new();
    const int Keep = 5000;

    static string FilePath => Path.Combine(Paths.StateDir, "history.json");

    /// <summary>
    /// Takes no lock itself; every caller holds Gate.
    /// </summary>
    static List<HistoryEntry> Read()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new();
        }
        catch (Exception ex)
        {
            Log.Warn("history load: " + ex.Message);
        }
        return new List<HistoryEntry>();
    }

    static void Write(List<HistoryEntry> items)
    {
        // A failed write is only logged, so Add can lose an entry without the caller knowing.
        try { Paths.WriteText(FilePath, JsonSerializer.Serialize(items)); }
        catch (Exception ex) { Log.Warn("history save: " + ex.Message); }
    }

    public static void Add(string url, string title)
    {
        lock (Gate)
        {
            var items = Read();
            items.Add(new HistoryEntry { Url = url, Title = title, At = BibleStore.NowIso() });
            // Keeps the newest 5000: with 5001 entries, Skip(1) drops the oldest.
            Write(items.Skip(Math.Max(0, items.Count - Keep)).ToList());
        }
    }

    /// <summary>The newest entries, oldest first.</summary>
    public static List<HistoryEntry> Entries(int limit)
    {
        lock (Gate)
        {
            var items = Read();
            // A limit of 0 or below skips everything and gives an empty list; one above the count
            // gives all entries.
            return items.Skip(Math.Max(0, items.Count - limit)).ToList();
        }
    }

    public static int Count()
    {
        lock (Gate) return Read().Count;
    }

    public static void Clear()
    {
        lock (Gate) Write(new List<HistoryEntry>());
    }
}

/// <summary>Snaps of the page: data/shots/{yyyy-MM-dd}/{HHmmss-fff}-{mode}.png; an id is "day/file".</summary>
public static class SnapshotStore
{
    static readonly object Gate = new();

    public static string Root => Path.Combine(Paths.DataDir, "shots");

    static object Info(FileInfo f)
    {
        // The id is the day folder name plus the file name, the form Remove matches.
        var day = f.Directory!.Name;
        return new { id = day + "/" + f.Name, day, file = f.Name, url = $"/shots/{day}/{f.Name}", bytes = f.Length, at = f.LastWriteTimeUtc.ToString("o") };
    }

    /// <summary>
    /// Looks only one level deep, at .png files directly inside each day folder.
    /// </summary>
    static IEnumerable<FileInfo> Files()
        => Directory.Exists(Root)
            ? new DirectoryInfo(Root).GetDirectories().SelectMany(d => d.GetFiles("*.png"))
            : Enumerable.Empty<FileInfo>();

    /// <summary>Every snap, newest first.</summary>
    public static List<object> All()
    {
        lock (Gate) return Files().OrderByDescending(f => f.LastWriteTimeUtc).Select(Info).ToList();
    }

    public static object Save(byte[] png, string mode)
    {
        lock (Gate)
        {
            // Local time names the folder and file, while listings sort by the file's UTC write
            // time.
            var now = DateTime.Now;
            var dir = Directory.CreateDirectory(Path.Combine(Root, now.ToString("yyyy-MM-dd")));
            // A second snap with the same mode in the same millisecond gets the same name and
            // overwrites the first.
            var file = Path.Combine(dir.FullName, $"{now:HHmmss-fff}-{mode}.png");
            File.WriteAllBytes(file, png);
            return Info(new FileInfo(file));
        }
    }

    public static bool Remove(string id)
    {
        lock (Gate)
        {
            // Matches only the exact "day/file" form; an unknown id deletes nothing and returns
            // false.
            var f = Files().FirstOrDefault(f => f.Directory!.Name + "/" + f.Name == id);
            f?.Delete();
            return f != null;
        }
    }
}
