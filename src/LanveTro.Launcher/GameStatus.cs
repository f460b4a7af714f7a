namespace LanveTro.Launcher;

using System.Net.Http;
using System.Text.Json;

/// <summary>Where the top banner stands, and how it's worded.</summary>
public static class GameStatus
{
    // GET {apiBase}api/server-status answers one JSON object:
    //   {"status":"live","checkedAt":"...","onlinePlayers":3}
    // any other status reads as maintenance.
    public const string ApiPath = "api/server-status";
    public static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(6);
    // Static so every call keeps-alive the one socket, not a fresh one
    // per question.
    static readonly HttpClient Http = MakeClient();

    static HttpClient MakeClient()
    {
        HttpClient c = new() { Timeout = ApiTimeout };
        c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        c.DefaultRequestHeaders.CacheControl = new() { NoStore = true, NoCache = true };
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            "LanveTro-Launcher/" + (typeof(GameStatus).Assembly.GetName().Version?.ToString(3) ?? "1"));
        return c;
    }


    // The LIVE verdict is the live server's business alone.
    public static bool IsLiveServer(ServerConfig? c)
    {
        string sfx = (c?.MarginSuffix ?? "").Trim();
        return sfx.Equals(".lanvetro.com", StringComparison.OrdinalIgnoreCase)
            || sfx.Equals(".home.lanvetro.com", StringComparison.OrdinalIgnoreCase);
    }

    // The API answers: null = no usable answer (dead API, broken JSON,
    // odd answer), else maintenance or live. A 429 rate limit is no
    // verdict on the server: it asks the caller to keep what is shown,
    // which is why the HTTP status code is part of the answer too.
    public static GameStatusResult? Parse(int httpStatus, string? body)
    {
        if (httpStatus == 429)
            return new GameStatusResult { KeepShown = true, ShowCount = true, FromApi = true };
        if (httpStatus is < 200 or > 299 || string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var o = doc.RootElement;
            if (o.ValueKind != JsonValueKind.Object
                || !o.TryGetProperty("status", out var ss)
                || ss.ValueKind != JsonValueKind.String)
                return null;
            GameStatusResult r = new()
            {
                ShowCount = true, FromApi = true
            };
            if (o.TryGetProperty("checkedAt", out var ca) && ca.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(ca.GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
                r.Checked = t.LocalDateTime;
            if (ss.GetString() == "live")
            {
                r.State = GameState.Live;
                if (o.TryGetProperty("onlinePlayers", out var p)
                    && p.ValueKind == JsonValueKind.Number
                    && p.TryGetDouble(out double n) && n >= 0 && n < 1_000_000)
                    r.Players = (int)Math.Floor(n);
            }
            else
            {
                r.State = GameState.Maintenance;
                r.Players = 0;
            }
            return r;
        }
        catch { return null; }
    }

    public static async Task<GameStatusResult> CheckAsync(
        ServerConfig? c, string? apiBase, bool haveShown)
    {
        bool live = IsLiveServer(c);
        // off the live server there is no API to ask
        if (live && !string.IsNullOrEmpty(apiBase))
        {
            GameStatusResult? api = null;
            try
            {
                using var cts = new CancellationTokenSource(ApiTimeout);
                using HttpResponseMessage resp = await Http.GetAsync(apiBase + ApiPath, cts.Token);
                string body = await resp.Content.ReadAsStringAsync(cts.Token);
                api = Parse((int)resp.StatusCode, body);
                // the rate limit: keep what's shown if there is any; on a
                // cold start there is nothing yet, so the probe is the fallback
            }
            catch { /* a dead API is a normal path down the ladder */ }
            if (api != null && (!api.KeepShown || haveShown)) return api;
        }
        ServerStatus s = await StatusProbe.ProbeAsync(c!.Auth, c.AuthPort);
        return new GameStatusResult
        {
            State = s.Up ? GameState.Live : GameState.NoSignal,
            ShowCount = live,
            Checked = s.Checked,
        };
    }

    // The UI asks one place for its words.
    public static string CountText(GameStatusResult r)
        => r.State == GameState.Maintenance ? "0" : r.Players?.ToString() ?? "–";

    public static string StripText(GameStatusResult r) => r.State switch
    {
        GameState.Live => "GAME SERVER LIVE"
                          + ((r.ShowCount && r.Players != null)
                                ? " · " + r.Players + " ONLINE" : ""),
        GameState.Maintenance => "GAME SERVER MAINTENANCE",
        GameState.NoSignal => "GAME SERVER: NO SIGNAL",
        _ => "CHECKING THE GAME SERVER",
    };

    public static string LampText(GameState s) => s switch
    {
        GameState.Live => "LIVE",
        GameState.Maintenance => "MAINTENANCE",
        GameState.NoSignal => "NO SIGNAL",
        _ => "DIALING…",
    };

}
