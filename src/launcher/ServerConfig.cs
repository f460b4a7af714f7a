using System.IO;

namespace LanveTro.Launcher;

/// <summary>
/// The server endpoints the starter is pointed at: built-in defaults, overridden by the installer's
/// block in the install's <c>useropts.cfg</c>.
/// </summary>
public sealed class ServerConfig
{
    public string Auth = "203.0.113.10";
    public string AuthPort = "11000";
    public string MarginSuffix = ".realm.example";
    public string Patch = "203.0.113.10";
    public string NotesUrl = "http://203.0.113.10/notes";
    public string World = "Vector";

    public static ServerConfig FromInstall(string folder)
    {
        var s = new ServerConfig();
        try
        {
            string cfg = Path.Combine(folder ?? "", "useropts.cfg");
            if (!File.Exists(cfg)) return s;
            bool seen = false;
            foreach (string raw in File.ReadLines(cfg))
            {
                string line = raw.Trim();
                if (line.StartsWith("# BEGIN MXO-REVIVED")) { seen = true; continue; }
                if (line.StartsWith("# END MXO-REVIVED")) break;
                if (!seen || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string k = line[..eq].Trim();
                string v = line[(eq + 1)..].Trim().Trim('"');
                if (!Good(v)) continue;
                switch (k)
                {
                    case "AuthServerDNSName":      s.Auth = v; break;
                    case "AuthServerPort":         s.AuthPort = v; break;
                    case "MarginServerDNSSuffix":  s.MarginSuffix = v; break;
                    case "PatchServerDNSName":     s.Patch = v; break;
                    case "PatchNotesURL":          s.NotesUrl = v; break;
                }
            }
        }
        catch { }
        return s;
    }

    /// <summary>One cvar value: no whitespace, quotes or terminators, not starting with a flag.</summary>
    public static bool Good(string v) =>
        !string.IsNullOrEmpty(v) && v.Length <= 200 && v[0] is not '+' and not '-' &&
        v.All(ch => ch > 0x20 && ch < 0x7F && ch != '"');

    public string StarterArgs() =>
        $"--from-launcher -ignoreunknownvars +AuthServerDNSName {Auth} " +
        $"+MarginServerDNSSuffix {MarginSuffix} " +
        $"+PatchServerDNSName {Patch} " +
        $"+PatchNotesURL {NotesUrl}";
}
