using Xunit;

namespace LanveTro.Launcher.Tests;

/// <summary>The rules the jobs rest on: reading the status API and the patch notes.</summary>
public class RuleTests
{
    [Fact]
    public void GameStatus_Parse_takes_only_a_usable_answer()
    {
        Assert.True(GameStatus.Parse(429, null)!.KeepShown);
        Assert.Null(GameStatus.Parse(503, """{"status":"live"}"""));
        Assert.Null(GameStatus.Parse(200, "not json"));
        Assert.Null(GameStatus.Parse(200, """{"status":1}"""));

        var live = GameStatus.Parse(200, """{"status":"live","checkedAt":"2026-12-01T10:00:00Z","onlinePlayers":3.9}""")!;
        Assert.Equal((GameState.Live, 3), (live.State, live.Players));
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), live.Checked);
        Assert.Null(GameStatus.Parse(200, """{"status":"live","onlinePlayers":-1}""")!.Players);

        var other = GameStatus.Parse(200, """{"status":"down","onlinePlayers":5}""")!;
        Assert.Equal((GameState.Maintenance, 0), (other.State, other.Players));
    }

    [Fact]
    public void GameStatus_words_a_result_not_checked_yet_and_a_live_one_without_count()
    {
        var fresh = new GameStatusResult();
        Assert.Equal(("CHECKING THE GAME SERVER", "DIALING…", "–"),
                     (GameStatus.StripText(fresh), GameStatus.LampText(fresh.State), GameStatus.CountText(fresh)));
        var probed = new GameStatusResult { State = GameState.Live, Players = 3 };
        Assert.Equal("GAME SERVER LIVE", GameStatus.StripText(probed));
    }

    [Fact]
    public void ParsePlain_sorts_known_issues_builds_and_their_lines()
    {
        var f = PatchNotes.ParsePlain("# comment\nbefore any build\r\n!! Lag in Richland\n== 1.0.12 (Dec 1)\n- Fixed\n\nPlain line\n== Hotfix\n- One\n");
        Assert.Equal(["Lag in Richland"], f.KnownIssues);
        Assert.Equal(("1.0.12", "Dec 1"), (f.Builds[0].Id, f.Builds[0].Date));
        Assert.Equal(["Fixed", "Plain line"], f.Builds[0].Lines);
        Assert.Equal(("Hotfix", "", 2), (f.Builds[1].Id, f.Builds[1].Date, f.Builds.Count));
    }

    [Fact]
    public void HtmlToPlain_turns_the_page_into_plain_notes()
    {
        string html = "<h2>Old</h2><ul><li>before the issues</li></ul><div class=\"issues\"><ul><li><b>Lag</b> &lt;Richland&gt;</li></ul></div>" +
                      "<h2>1.0.12 (Dec 1)</h2>\n<ul><li>Fixed</li>\n<li>Tuned</li></ul>";
        Assert.Equal("!! Lag <Richland>\n== 1.0.12 (Dec 1)\nFixed\nTuned\n", PatchNotes.HtmlToPlain(html));
    }
}
