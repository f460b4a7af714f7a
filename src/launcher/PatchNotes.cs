using System.Net;
using System.Net.Http;
using System.IO;
using System.Text.RegularExpressions;

namespace LanveTro.Launcher;

/// <summary>One parsed build: the stamp plus the lines under it.</summary>
public sealed class NoteBuild
{
    public string Id = "";
    public string Date = "";
    public List<string> Lines = new();
}

/// <summary>What the server currently says, kept apart from the builds so the launcher can
/// truthfully say it could not reach the server instead of quoting old news.</summary>
public sealed class NotesFeed
{
    public List<string> KnownIssues = new();
    public List<NoteBuild> Builds = new();
    public string Source = "";     // "server", "offline copy from <date>", "offline"
}

/// <summary>
/// Fetches the patch notes from a URL - as plain text or as the HTML page - and parses them.
/// </summary>
public static class PatchNotes
{
    /// <summary>The last notes that were downloaded, kept so an offline start is warm instead of
    /// a dead end.</summary>
    private static string CachePath => Path.Combine(Paths.DataDir, "patchnotes-cache.txt");
    /// <summary>
    /// Plain notes: "!! " lines are known issues, "== id (date)" starts a build, any other line
    /// belongs to the current build with a leading "- " dropped; blank and "#" lines are skipped.
    /// </summary>
    public static NotesFeed ParsePlain(string text)
    {
        var f = new NotesFeed();
        NoteBuild? cur = null;
        foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("!! ")) f.KnownIssues.Add(line[3..]);
            else if (line.StartsWith("== "))
            {
                string h = line[3..];
                int open = h.IndexOf('(');
                cur = new NoteBuild { Id = (open > 0 ? h[..open] : h).Trim(), Date = open > 0 ? h[open..].Trim('(', ')', ' ') : "" };
                f.Builds.Add(cur);
            }
            else if (cur != null) cur.Lines.Add(line.StartsWith("- ") ? line[2..] : line);
        }
        return f;
    }

    /// <summary>Today's HTML page converted to the same plain text, so one parser serves both.</summary>
    public static string HtmlToPlain(string html)
    {
        var o = new System.Text.StringBuilder();
        var issues = Regex.Match(html, @"<div class=""issues"">(.*?)</div>", RegexOptions.Singleline);
        if (issues.Success)
            foreach (Match li in Regex.Matches(issues.Groups[1].Value, @"<li>(.*?)</li>", RegexOptions.Singleline))
                o.Append("!! ").Append(Text(li.Groups[1].Value)).Append('\n');
        string body = issues.Success ? html[(issues.Index + issues.Length)..] : html;
        foreach (Match h2 in Regex.Matches(body, @"<h2>(.*?)</h2>\s*<ul>(.*?)</ul>", RegexOptions.Singleline))
        {
            o.Append("== ").Append(Text(h2.Groups[1].Value)).Append('\n');
            foreach (Match li in Regex.Matches(h2.Groups[2].Value, @"<li>(.*?)</li>", RegexOptions.Singleline))
                o.Append(Text(li.Groups[1].Value)).Append('\n');
        }
        return o.ToString();
    }

    private static string Text(string h) => WebUtility.HtmlDecode(
        Regex.Replace(h, "<[^>]+>", "")).Trim();

    public static async Task<NotesFeed> LoadAsync(string url)
    {
        string? raw = null;
        string src = "";
        if (!string.IsNullOrWhiteSpace(url) && (url.StartsWith("http://") || url.StartsWith("https://")))
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                string body = await http.GetStringAsync(url);
                raw = body.TrimStart().StartsWith("<") ? HtmlToPlain(body) : body;
                // Only a body that parses into at least one build counts as a live answer.
                if (ParsePlain(raw).Builds.Count == 0)
                {
                    raw = null;
                }
                else
                {
                    src = "server";
                    try { Directory.CreateDirectory(Paths.DataDir); File.WriteAllText(CachePath, raw); }
                    catch { }
                }
            }
            catch { raw = null; }
        }
        if (raw == null && File.Exists(CachePath))
            try { raw = File.ReadAllText(CachePath); src = "offline copy from " + File.GetLastWriteTime(CachePath).ToString("MMMM d"); }
            catch { }
        if (raw == null)
        {
            raw = "== Offline\nThe patch notes could not be loaded. They appear here once the server answers.";
            src = "offline";
        }
        var feed = ParsePlain(raw);
        feed.Source = src;
        return feed;
    }
}
