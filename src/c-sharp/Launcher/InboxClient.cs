using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace LanveTro.Launcher;

public sealed class InboxMsg
{
    public long id { get; set; }
    public string from { get; set; }
    public string name { get; set; }
    public string at { get; set; }
    public string text { get; set; }
    public bool unread { get; set; }
}

public sealed class InboxReport
{
    public long id { get; set; }
    public string kind { get; set; }
    public string status { get; set; }
    public string created { get; set; }
    public string updated { get; set; }
    public long unread { get; set; }
    public List<InboxMsg> messages { get; set; } = new();
}

public sealed class InboxAnswer
{
    public bool ok { get; set; }
    public List<InboxReport> reports { get; set; } = new();
    public long unread { get; set; }
    public string error { get; set; }
}

// Talks to the report server: reading the game's report ID and server address, the inbox,
// replies, and writing launcher crash reports.
public static class ReportClient
{
    public const string DefaultServer = "https://signup.lanvetro.com/";

    public const string IdFile = "lanvetro-report-id.dat";
    public const string ServerFile = "lanvetro-report-server.txt";
    public const string RunningMarker = "launcher-running.txt";
    public const string CrashDir = "crashreports";
    public const string WelcomeMarker = "lanvetro-launcher-welcome.txt";

    static readonly byte[] Magic = { 0x4D, 0x58, 0x52, 0x52, 1 }; // "MXRR" + version
    static readonly byte[] Entropy = System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("MxO Revived / report install id / v1"));

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // The folder all the report files live in: the game folder when there is one, else AppData.
    public static string Folder(LauncherSettings s) =>
        !string.IsNullOrWhiteSpace(s?.ClassicFolder) ? s.ClassicFolder! : Paths.DataDir;

    // Reads the report ID the game wrote: the file holds "MXRR" + one version byte + the ID,
    // protected to this Windows account.
    public static string InstallId(string folder)
    {
        try
        {
            string file = Path.Combine(folder ?? "", IdFile);
            if (!File.Exists(file))
                return null;
            byte[] raw = File.ReadAllBytes(file);
            if (raw.Length <= Magic.Length || !raw.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return null;
            byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                raw[Magic.Length..], Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            string id = System.Text.Encoding.ASCII.GetString(plain);
            return System.Text.RegularExpressions.Regex.IsMatch(id, "^[A-Za-z0-9_-]{43}$") ? id : null;
        }
        catch
        {
            return null;
        }
    }

    // The server named in the game folder's server file; the built-in address is the fallback.
    public static string Server(string folder)
    {
        try
        {
            string file = Path.Combine(folder ?? "", ServerFile);
            if (File.Exists(file))
            {
                string s = File.ReadAllText(file).Trim();
                // Only a loopback address is accepted; anything else falls back to
                // the built-in address.
                if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^http://127\.0\.0\.1:[0-9]{2,5}/?$"))
                    return s.TrimEnd('/') + "/";
            }
        }
        catch
        {
        }
        return DefaultServer;
    }

    // POST a JSON body, get a parsed JSON answer back (an empty answer reads as not ok).
    static async Task<JsonDocument> Post(string folder, string path, object body)
    {
        using var r = await Http.PostAsJsonAsync(Server(folder) + path, body);
        string text = await r.Content.ReadAsStringAsync();
        return JsonDocument.Parse(String.IsNullOrWhiteSpace(text) ? "{\"ok\":false}" : text);
    }

    // The inbox, or null if there is no report ID on this PC yet or the server is unreachable.
    public static async Task<InboxAnswer> InboxAsync(string folder)
    {
        string id = InstallId(folder);
        if (id == null)
            return null;
        try
        {
            using var r = await Http.PostAsJsonAsync(Server(folder) + "api/reports/inbox", new { id });
            if (!r.IsSuccessStatusCode)
                return null;
            return await r.Content.ReadFromJsonAsync<InboxAnswer>();
        }
        catch
        {
            return null;
        }
    }

    // Sends a sentence the person typed into a report. Null on success; otherwise the reason
    // it was not sent.
    public static async Task<string> ReplyAsync(string folder, long reportId, string text)
    {
        string id = InstallId(folder);
        if (id == null)
            return "no report id on this PC";
        try
        {
            using var doc = await Post(folder, "api/reports/reply", new { id, report = reportId, text });
            if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return null;
            string err = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "?";
            return err == "rate_limited"
                ? "too many messages right now - please try again later"
                : "not sent (" + err + ")";
        }
        catch (Exception ex)
        {
            return "the MxO Revived server could not be reached (" + ex.GetType().Name + ")";
        }
    }

    // Marks a report's messages as read on the server.
    public static async Task MarkReadAsync(string folder, long reportId)
    {
        string id = InstallId(folder);
        if (id == null)
            return;
        try
        {
            using var doc = await Post(folder, "api/reports/read", new { id, report = reportId });
        }
        catch
        {
        }
    }

    // Starts the starter's problem-report flow. `kind` is crash, hang or problem; `file`
    // (optional) is one specific game log to attach. Null on success, otherwise a reason.
    public static string OpenStarterReport(string folder, string kind, string file = null)
    {
        try
        {
            string starter = Path.Combine(folder ?? "", "LanveTro-Play.exe");
            if (!File.Exists(starter))
                return "LanveTro-Play.exe is not in the game folder";
            // An older starter doesn't know "--report".
            var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(starter);
            if (new Version(ver.FileMajorPart, ver.FileMinorPart, ver.FileBuildPart) < new Version(1, 0, 12))
                return "the MxO Revived starter is older than 1.0.12 - start MxO Revived once to update it";
            var psi = new System.Diagnostics.ProcessStartInfo(starter)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("--report");
            psi.ArgumentList.Add(kind);
            if (file != null)
            {
                psi.ArgumentList.Add("--file");
                psi.ArgumentList.Add(file);
            }
            using var p = System.Diagnostics.Process.Start(psi);
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    // Records that this launcher is running: its process ID and start time (UTC ticks).
    public static void MarkRunning()
    {
        try
        {
            using var me = System.Diagnostics.Process.GetCurrentProcess();
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(Path.Combine(Paths.DataDir, RunningMarker),
                me.Id + "|" + me.StartTime.ToUniversalTime().Ticks);
        }
        catch
        {
        }
    }

    public static void ClearRunning()
    {
        try
        {
            File.Delete(Path.Combine(Paths.DataDir, RunningMarker));
        }
        catch
        {
        }
    }

    // Writes a launcher crash report to crashreports\, named launcher-... Returns the file's
    // path, or null when it could not be written.
    public static string WriteCrash(Exception e)
    {
        try
        {
            string dir = Path.Combine(Paths.DataDir, CrashDir);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "launcher-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            File.WriteAllText(file, "MxO Revived launcher " + typeof(ReportClient).Assembly.GetName().Version
                + " crashed at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + "\r\n"
                + "Windows " + Environment.OSVersion.Version + ", .NET " + Environment.Version + "\r\n\r\n"
                + e);
            // The newest five stay, the rest go.
            foreach (string old in Directory.GetFiles(dir, "launcher-*.txt")
                                            .OrderByDescending(f => f).Skip(5))
            {
                try
                {
                    File.Delete(old);
                }
                catch
                {
                }
            }
            return file;
        }
        catch
        {
            return null;
        }
    }

    // "2025-08-02T14:03:11Z" -> local time of the day.
    public static string When(string s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                          System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToLocalTime().ToString("MMM d, HH:mm")
            : s ?? "";

    public static string KindText(string k) => k switch
    {
        "crash" => "Game crash",
        "hang" => "Game freeze",
        "launcher" => "Launcher crash",
        _ => "Problem report",
    };
}
