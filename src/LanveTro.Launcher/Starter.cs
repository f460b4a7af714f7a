/*
 * Reads and rewrites the game's options.cfg as "Key = value" lines, and starts the game through
 * LanveTro-Play.exe in a chosen folder. It can also check for a running client, an installed
 * starter, or another starter or launcher from the same folder. Read and Write both skip lines
 * with no '=' and lines starting with '#'. Write returns a message when the file is absent rather
 * than creating it.
 */
namespace LanveTro.Launcher;

using System.Diagnostics;
using System.IO;

/// <summary>Options file + starting the game.</summary>
public static class ClassicOptions
{
    public static string FilePath(string folder) => Path.Combine(folder ?? "", "options.cfg");

    // The .cfg is plain "Key = value" lines, '=' optionally spaced,
    // '#' comments.
    public static Dictionary<string, string> Read(string folder)
    {
        Dictionary<string, string> d = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string l in File.ReadLines(FilePath(folder)))
            {
                int i = l.IndexOf('=');
                if (i < 0 || l.TrimStart().StartsWith("#")) continue;
                // Splits at the first '=', so "A = b=c" gives key "A" and value "b=c". A later
                // line with the same key overwrites an earlier one, and surrounding quotes are
                // stripped from the value.
                d[l[..i].Trim()] = l[(i + 1)..].Trim().Trim('"');
            }
        }
        catch { /* absent = defaults */ }
        return d;
    }

    // Rewrites only the named keys, every other line verbatim, inside
    // the game's own format. The first save keeps a backup.
    public static string? Write(string folder, IDictionary<string, string> values)
    {
        string f = FilePath(folder);
        if (!File.Exists(f))
            return "options.cfg not found - start the game once first.";
        try
        {
            List<string> lines = File.ReadAllLines(f).ToList();
            // Case-insensitive like Read. Each key is removed once its line is rewritten, so only
            // the first matching line changes, and whatever is still left afterwards is appended
            // at the end.
            Dictionary<string, string> left = new(values, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq < 0 || lines[i].TrimStart().StartsWith("#")) continue;
                string key = lines[i][..eq].Trim();
                if (!left.TryGetValue(key, out string? v)) continue;
                // The line keeps the file's spelling of the key but is rebuilt with " = " spacing
                // and loses any quotes it had.
                lines[i] = key + " = " + v;
                left.Remove(key);
            }
            foreach (var kv in left) lines.Add(kv.Key + " = " + kv.Value);   // a key it didn't have yet
            string bak = f + ".bak-launcher";
            // Copied only when no backup exists yet, so it holds the file as it was before the
            // first launcher save.
            if (!File.Exists(bak)) File.Copy(f, bak);
            File.WriteAllLines(f, lines);
            return null;
        }
        catch (Exception x)
        {
            // Failures come back as text; a null return means the save happened.
            return "Could not save options.cfg: " + x.Message;
        }
    }
}

/// <summary>The client and its starter.</summary>
public static class Starter
{
    // Process names of a running game client.
    static readonly string[] GameProcs = { "matrix", "mxorev" };

    public static string? RunningGame()
    {
        foreach (string name in GameProcs)
        {
            Process[] p = Process.GetProcessesByName(name);
            foreach (var x in p) x.Dispose();
            // Returns the first listed name with any process, e.g. "matrix.exe" even when both
            // run.
            if (p.Length > 0) return name + ".exe";
        }
        return null;
    }

    public static bool Installed(string folder) =>
        File.Exists(Path.Combine(folder ?? "", "LanveTro-Play.exe"));

    // Another starter or launcher running out of the same folder.
    public static bool ChainRunning(string folder)
    {
        // The trailing separator keeps "C:\Game" from matching files under "C:\Game2\".
        string dir = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        foreach (string name in new[] { "LanveTro-Play", "launcher" })
            foreach (Process p in Process.GetProcessesByName(name))
                using (p)
                    try
                    {
                        // Skips this process itself; reading MainModule can throw for exiting or
                        // protected processes, which the catch ignores.
                        if (p.Id != Environment.ProcessId && (p.MainModule?.FileName ?? "").StartsWith(dir,
                                StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { /* exiting/protected: ignore */ }
        return false;
    }

    /// <summary>
    /// UseShellExecute false runs the exe directly, with the game folder as its working directory.
    /// </summary>
    public static Process Start(string folder, ServerConfig cfg) =>
        Process.Start(new ProcessStartInfo(Path.Combine(folder, "LanveTro-Play.exe"),
                                           cfg.StarterArgs())
        { WorkingDirectory = folder, UseShellExecute = false })!;
}
