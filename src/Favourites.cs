using System.IO;
using System.Text;
using System.Text.Json;

namespace TelviNia;

/// <summary>
/// The order of the pinned links, kept as its own list of ids.
/// </summary>
public static class Favourites
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(Paths.StateDir, "favourites.json");

    public static List<string> Load()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<string>();
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath, Encoding.UTF8))
                       ?? new List<string>();
            }
            catch (Exception ex)
            {
                Log.Warn("favourites load: " + ex.Message);
                return new List<string>();
            }
        }
    }

    public static void Save(List<string> ids)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.StateDir);
                // Distinct non-empty ids; the order is the order the page shows.
                var clean = (ids ?? new List<string>()).Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
                // Writing a temp file first leaves the old list whole if the write fails.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true }),
                    new UTF8Encoding(false));
                // File.Replace needs an existing target, hence Move for the first save.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null, true);
                else File.Move(tmp, FilePath);
            }
            catch (Exception ex)
            {
                Log.Warn("favourites save: " + ex.Message);
            }
        }
    }

    /// <summary>The live pins in page order; pins not in the list follow, newest first.</summary>
    public static List<Bookmark> Ordered()
    {
        var doc = BibleStore.Load();
        var live = doc.Records.Where(r => r.Status == "active" && r.Tags.Contains("fav")).ToList();
        var order = Load();
        // If the file repeats an id, its first position wins; ids not in the file rank
        // int.MaxValue, so they sort after and fall back to newest first.
        var rank = order.Select((id, i) => (id, i)).GroupBy(x => x.id).ToDictionary(g => g.Key, g => g.First().i);
        return live.OrderBy(r => rank.TryGetValue(r.Id, out var i) ? i : int.MaxValue)
                   .ThenByDescending(r => r.Added).ToList();
    }

    /// <summary>Moves one pin to an index within the pinned set.</summary>
    public static void Move(string id, int targetIndex)
    {
        // Works from the live pins, so the saved list drops ids no longer pinned and fixes the
        // place of unlisted ones.
        var ids = Ordered().Select(r => r.Id).ToList();
        var from = ids.IndexOf(id);
        if (from < 0 || targetIndex == from) return;
        ids.RemoveAt(from);
        // The clamp applies after removal, so with 4 pins a target of 10 becomes 3, the last slot.
        ids.Insert(Math.Clamp(targetIndex, 0, ids.Count), id);
        Save(ids);
    }

    /// <summary>Drops ids that are not among the given live ids.</summary>
    public static void Prune(IEnumerable<string> liveIds)
    {
        var keep = liveIds.ToHashSet();
        var order = Load();
        var cleaned = order.Where(keep.Contains).ToList();
        // Writes only when something was dropped.
        if (cleaned.Count != order.Count) Save(cleaned);
    }
}
