/*
 * Keeps password entries as one JSON list in a single file, encrypted with DPAPI for the current
 * Windows user. Every public method decrypts the whole list through Read, and Set and Remove
 * rewrite it whole through Write under one lock. Changes read in strict mode, so a vault that
 * fails to decrypt or parse is never overwritten with a fresh list.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TelviNia;

/// <summary>Encrypted password store. Item-by-item ops: set/get/list/remove.
///   List returns entries with the secret blanked.</summary>
public static class VaultStore
{
    static readonly object Gate = new();
    /// <summary>
    /// DPAPI entropy: Protect and Unprotect must receive the same bytes, so changing this string
    /// leaves existing vault files unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TELVINIA-VAULT-v1");
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>An unreadable vault reads as empty, or throws for a change so that no write replaces it.</summary>
    static List<VaultItem> Read(bool forChange = false)
    {
        lock (Gate)
        {
            if (!File.Exists(Paths.VaultFile)) return new List<VaultItem>();
            try
            {
                var blob = ProtectedData.Unprotect(File.ReadAllBytes(Paths.VaultFile), Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<List<VaultItem>>(blob, Opts) ?? new List<VaultItem>();
            }
            catch (Exception ex)
            {
                Log.Error("vault read failed: " + ex.GetType().Name);
                if (forChange) throw;
                return new List<VaultItem>();
            }
        }
    }

    static void Write(List<VaultItem> items)
    {
        lock (Gate)
        {
            Paths.EnsureDirs();
            var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(items, Opts), Entropy, DataProtectionScope.CurrentUser);
            // The new content goes to a side file first and is then swapped in by File.Replace, so
            // a crash mid-write leaves the old vault intact; File.Move covers the first save, when
            // no target exists yet.
            var tmp = Paths.VaultFile + ".tmp";
            File.WriteAllBytes(tmp, blob);
            if (File.Exists(Paths.VaultFile)) File.Replace(tmp, Paths.VaultFile, null, true);
            else File.Move(tmp, Paths.VaultFile);
        }
    }

    public static List<VaultItem> List() =>
        Read().Select(i => new VaultItem { Id = i.Id, Label = i.Label, User = i.User, Url = i.Url, Notes = i.Notes, Updated = i.Updated, Secret = "" })
              .OrderBy(i => i.Label, StringComparer.OrdinalIgnoreCase).ToList();

    public static VaultItem? Get(string id) => Read().FirstOrDefault(i => i.Id == id);

    public static VaultItem Set(string? id, string? label, string? user, string? url, string? notes, string? secret)
    {
        // Monitor locks are reentrant, so Read and Write can take Gate again while Set or Remove
        // already holds it.
        lock (Gate)
        {
            var items = Read(forChange: true);
            // A blank id, or one not found in the list, creates a new entry with a generated id
            // rather than one using the given id.
            var entry = string.IsNullOrWhiteSpace(id) ? null : items.FirstOrDefault(i => i.Id == id);
            if (entry == null)
            {
                // The id is "vt_" plus the first 10 hex digits of a GUID, 13 characters in all.
                entry = new VaultItem { Id = "vt_" + Guid.NewGuid().ToString("N")[..10] };
                items.Add(entry);
            }
            // Null arguments leave fields unchanged, allowing partial updates; an empty secret is
            // also ignored, so Set never clears a stored secret.
            if (label != null) entry.Label = label.Trim();
            if (user != null) entry.User = user.Trim();
            if (url != null) entry.Url = url.Trim();
            if (notes != null) entry.Notes = notes;
            if (!string.IsNullOrEmpty(secret)) entry.Secret = secret;
            entry.Updated = BibleStore.NowIso();
            Write(items);
            Log.Info("vault set " + entry.Id + " label=" + entry.Label);
            return entry;
        }
    }

    public static bool Remove(string id)
    {
        lock (Gate)
        {
            var items = Read(forChange: true);
            bool removed = items.RemoveAll(i => i.Id == id) > 0;
            if (removed) Write(items);
            return removed;
        }
    }

    public static int Count() => Read().Count;
}
