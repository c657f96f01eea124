using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelviNia;

/// <summary>
/// Where everything lives: the app's own folder, its pages under web/ and its data under data/.
/// </summary>
public static class Paths
{
    static readonly object Gate = new();
    static string? _token;

    public static string Root => AppContext.BaseDirectory;
    public static string WebDir => Path.Combine(Root, "web");
    public static string DataDir => Path.Combine(Root, "data");
    public static string StateDir => Path.Combine(DataDir, "state");
    public static string ArchiveDir => Path.Combine(DataDir, "archive");
    public static string ModelsDir => Path.Combine(DataDir, "models");
    public static string VaultFile => Path.Combine(StateDir, "vault.bin");

    public static void EnsureDirs()
    {
        Directory.CreateDirectory(StateDir);
        Directory.CreateDirectory(ArchiveDir);
        Directory.CreateDirectory(ModelsDir);
    }

    /// <summary>The control token POSTs carry: random, made once, read again by every later process.</summary>
    public static string Token()
    {
        lock (Gate)
        {
            if (_token != null) return _token;
            var file = Path.Combine(StateDir, "token.txt");
            if (File.Exists(file)) _token = File.ReadAllText(file, Encoding.UTF8).Trim();
            if (string.IsNullOrEmpty(_token))
            {
                EnsureDirs();
                _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                WriteText(file, _token);
            }
            return _token;
        }
    }

    /// <summary>Writes a whole file through a tmp file, so a crash never leaves half of it.</summary>
    public static void WriteText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(tmp, path, null, true);
        else File.Move(tmp, path);
    }
}
