using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the jobs share Paths.DataDir

namespace LanveTro.Launcher.Tests;

/// <summary>One test a job, through the launcher's own classes as the main window joins them.</summary>
public class JobTests
{
    /// <summary>A new game folder in temp, holding the given files.</summary>
    static string GameFolder(params (string Name, string Text)[] files)
    {
        string folder = Directory.CreateTempSubdirectory("lanvetro-").FullName;
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(folder, name), text);
        return folder;
    }

    static void WriteStarter(string folder, string script)
    {
        string exe = Path.Combine(folder, "LanveTro-Play.exe");
        File.WriteAllText(exe, script);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    static string Block(int authPort, string suffix) =>
        $"# BEGIN MXO-REVIVED\nAuthServerDNSName = 127.0.0.1\nAuthServerPort = {authPort}\nMarginServerDNSSuffix = {suffix}\n# END MXO-REVIVED\n";

    [Fact]
    public void ServerConfig_takes_only_the_installers_block()
    {
        string folder = GameFolder(("useropts.cfg", """
            AuthServerDNSName = outside.example
            # BEGIN MXO-REVIVED
            AuthServerDNSName = "127.0.0.1"
            AuthServerPort = 11001
            MarginServerDNSSuffix = -injected
            PatchNotesURL = http://127.0.0.1:9/notes
            # END MXO-REVIVED
            PatchServerDNSName = after.example
            """));
        var c = ServerConfig.FromInstall(folder);
        Assert.Equal(("127.0.0.1", "11001"), (c.Auth, c.AuthPort));
        Assert.Equal((new ServerConfig().MarginSuffix, new ServerConfig().Patch), (c.MarginSuffix, c.Patch));
        Assert.Contains("+AuthServerDNSName 127.0.0.1 ", c.StarterArgs());
        Assert.EndsWith("+PatchNotesURL http://127.0.0.1:9/notes", c.StarterArgs());
    }

    [Fact]
    public async Task GameStatus_probes_the_auth_port_off_the_live_server()
    {
        var auth = new TcpListener(IPAddress.Loopback, 0);
        auth.Start();
        string folder = GameFolder(("useropts.cfg", Block(((IPEndPoint)auth.LocalEndpoint).Port, ".realm.example")));
        var config = ServerConfig.FromInstall(folder);
        var up = await GameStatus.CheckAsync(config, ReportClient.Server(folder), false);
        Assert.Equal((GameState.Live, false), (up.State, up.ShowCount));
        auth.Stop();
        Assert.Equal(GameState.NoSignal, (await GameStatus.CheckAsync(config, ReportClient.Server(folder), true)).State);
    }

    [Fact]
    public async Task GameStatus_asks_the_api_on_the_live_server()
    {
        (int, string) answer = (200, """{"status":"live","onlinePlayers":3}""");
        using var api = new FakeServer((_, _) => answer);
        string folder = GameFolder(("useropts.cfg", Block(FakeServer.FreePort(), ".lanvetro.com")), (ReportClient.ServerFile, api.Url));
        var config = ServerConfig.FromInstall(folder);
        Task<GameStatusResult> Check(bool shown) => GameStatus.CheckAsync(config, ReportClient.Server(folder), shown);

        Assert.Equal("GAME SERVER LIVE · 3 ONLINE", GameStatus.StripText(await Check(false)));
        answer = (200, """{"status":"maintenance"}""");
        var down = await Check(true);
        Assert.Equal(("GAME SERVER MAINTENANCE", "0"), (GameStatus.StripText(down), GameStatus.CountText(down)));
        answer = (429, "");
        Assert.True((await Check(true)).KeepShown);
        var cold = await Check(false);   // nothing shown yet: the probe answers
        Assert.Equal((false, false, GameState.NoSignal), (cold.KeepShown, cold.FromApi, cold.State));
    }

    [Fact]
    public async Task PatchNotes_from_the_server_then_the_cached_copy_then_offline()
    {
        using var server = new FakeServer((path, _) => path.EndsWith(".html")
            ? (200, "<html><div class=\"issues\"><ul><li>Lag in Richland</li></ul></div><h2>1.0.12 (Dec 1)</h2><ul><li>Fixed &amp; tuned</li></ul></html>")
            : (200, "== 1.0.11 (Nov 3)\n- Faster start\n"));
        string cache = Path.Combine(Paths.DataDir, "patchnotes-cache.txt");
        File.Delete(cache);

        var plain = await PatchNotes.LoadAsync(server.Url + "notes.txt");
        Assert.Equal(("server", "1.0.11", "Faster start"), (plain.Source, plain.Builds[0].Id, plain.Builds[0].Lines[0]));
        var html = await PatchNotes.LoadAsync(server.Url + "notes.html");
        Assert.Equal(("server", "Lag in Richland", "Fixed & tuned"), (html.Source, html.KnownIssues[0], html.Builds[0].Lines[0]));

        string gone = $"http://127.0.0.1:{FakeServer.FreePort()}/notes";
        var cached = await PatchNotes.LoadAsync(gone);
        Assert.StartsWith("offline copy from ", cached.Source);
        Assert.Equal("1.0.12", cached.Builds[0].Id);
        File.Delete(cache);
        Assert.Equal("offline", (await PatchNotes.LoadAsync(gone)).Source);
    }

    [Fact]
    public void Settings_come_back_after_Save()
    {
        var saved = new LauncherSettings
        {
            ClassicFolder = GameFolder(), AccountName = "neo",
            RememberPassword = true, BackgroundVideo = false, MinimizeWhilePlaying = false,
        };
        saved.Save();
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(LauncherSettings.Load()));
    }

    [Fact]
    public void CredentialStore_keeps_the_sign_in_until_it_is_changed_or_forgotten()
    {
        CredentialStore.Save(CredentialStore.Protect("neo", "redpill"u8));
        Assert.Equal("redpill"u8.ToArray(), CredentialStore.Load(out string? account));
        Assert.Equal(("neo", "neo"), (account, CredentialStore.RememberedAccount()));

        byte[] file = File.ReadAllBytes(CredentialStore.FilePath);
        file[^1] ^= 1;
        File.WriteAllBytes(CredentialStore.FilePath, file);
        Assert.Null(CredentialStore.Load(out account));
        Assert.Null(account);
        Assert.Null(CredentialStore.RememberedAccount());

        CredentialStore.Forget();
        Assert.False(CredentialStore.Exists);
    }

    [Fact]
    public void ClassicOptions_Write_changes_only_the_named_keys_and_keeps_the_first_backup()
    {
        const string original = "# Height = 1\nWidth = 800\nHeight=600\n";
        string folder = GameFolder(("options.cfg", original));
        Assert.Null(ClassicOptions.Write(folder, new Dictionary<string, string> { ["height"] = "768", ["Gamma"] = "1.2" }));
        Assert.Equal(["# Height = 1", "Width = 800", "Height = 768", "Gamma = 1.2"], File.ReadAllLines(ClassicOptions.FilePath(folder)));
        Assert.Null(ClassicOptions.Write(folder, new Dictionary<string, string> { ["Width"] = "1024" }));
        Assert.Equal("1024", ClassicOptions.Read(folder)["width"]);
        Assert.Equal(original, File.ReadAllText(ClassicOptions.FilePath(folder) + ".bak-launcher"));

        Assert.Equal("options.cfg not found - start the game once first.",
                     ClassicOptions.Write(GameFolder(), new Dictionary<string, string> { ["Width"] = "1" }));
    }

    [Fact]
    public void Play_runs_the_folders_starter_with_the_server_arguments()
    {
        string folder = GameFolder(("useropts.cfg", Block(11000, ".realm.example")));
        WriteStarter(folder, "#!/bin/sh\necho \"$@\" > args.txt\n");
        var config = ServerConfig.FromInstall(folder);
        Assert.True(Starter.Installed(folder));
        using (var starter = Starter.Start(folder, config)) starter.WaitForExit();
        Assert.Equal(config.StarterArgs(), File.ReadAllText(Path.Combine(folder, "args.txt")).Trim());
    }

    [Fact]
    public async Task Inbox_replies_and_read_marks_go_to_the_report_server()
    {
        string reply = """{"ok":true}""";
        using var server = new FakeServer((path, _) => path switch
        {
            "/api/reports/inbox" => (200, """
                {"ok":true,"unread":1,"reports":[{"id":7,"kind":"crash","status":"open","unread":1,
                 "messages":[{"id":1,"from":"staff","name":"Morpheus","at":"2026-12-01T10:00:00Z","text":"Which zone?","unread":true}]}]}
                """),
            "/api/reports/reply" => (200, reply),
            _ => (200, """{"ok":true}"""),
        });
        const string id = "abcdefghijklmnopqrstuvwxyz0123456789_-ABCDE";
        string folder = GameFolder((ReportClient.ServerFile, server.Url));
        // as the game writes it: "MXRR" + version 1 + the ID sealed to this Windows account
        byte[] entropy = SHA256.HashData(Encoding.UTF8.GetBytes("MxO Revived / report install id / v1"));
        File.WriteAllBytes(Path.Combine(folder, ReportClient.IdFile),
            [.. "MXRR"u8, 1, .. ProtectedData.Protect(Encoding.ASCII.GetBytes(id), entropy, DataProtectionScope.CurrentUser)]);

        var inbox = await ReportClient.InboxAsync(folder);
        Assert.Equal(("crash", "Which zone?"), (inbox.reports[0].kind, inbox.reports[0].messages[0].text));
        Assert.Null(await ReportClient.ReplyAsync(folder, 7, "Richland"));
        reply = """{"ok":false,"error":"rate_limited"}""";
        Assert.Equal("too many messages right now - please try again later", await ReportClient.ReplyAsync(folder, 7, "again"));
        await ReportClient.MarkReadAsync(folder, 7);
        Assert.Contains(server.Requests, r => r.StartsWith("/api/reports/reply ") && r.Contains(id) && r.Contains("Richland"));
        Assert.Contains(server.Requests, r => r.StartsWith("/api/reports/read ") && r.Contains(id) && r.Contains("\"report\":7"));

        string noId = GameFolder((ReportClient.ServerFile, server.Url));
        Assert.Null(await ReportClient.InboxAsync(noId));
        Assert.Equal("no report id on this PC", await ReportClient.ReplyAsync(noId, 7, "hello"));
    }

    [Fact]
    public void Crash_reports_keep_the_newest_five_and_the_running_marker_clears()
    {
        string dir = Path.Combine(Paths.DataDir, ReportClient.CrashDir);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        for (int day = 1; day <= 6; day++) File.WriteAllText(Path.Combine(dir, $"launcher-2000010{day}-000000.txt"), "old");

        string report = ReportClient.WriteCrash(new InvalidOperationException("boom"));
        Assert.Contains("boom", File.ReadAllText(report));
        Assert.Equal(5, Directory.GetFiles(dir, "launcher-*.txt").Length);
        Assert.False(File.Exists(Path.Combine(dir, "launcher-20000102-000000.txt")));

        string marker = Path.Combine(Paths.DataDir, ReportClient.RunningMarker);
        ReportClient.MarkRunning();
        Assert.StartsWith(Environment.ProcessId + "|", File.ReadAllText(marker));
        ReportClient.ClearRunning();
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void Report_a_problem_needs_the_starter_at_1_0_12_or_later()
    {
        string folder = GameFolder();
        Assert.Equal("LanveTro-Play.exe is not in the game folder", ReportClient.OpenStarterReport(folder, "problem"));
        WriteStarter(folder, "#!/bin/sh\n");   // no version resource: 0.0.0
        Assert.Equal("the MxO Revived starter is older than 1.0.12 - start MxO Revived once to update it",
                     ReportClient.OpenStarterReport(folder, "problem"));
    }
}
