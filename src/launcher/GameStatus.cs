namespace LanveTro.Launcher;

public sealed class GameStatusResult
{
    public GameState State;
    public int? Players;
    public bool ShowCount;
    public bool KeepShown;
    public bool FromApi;
    public DateTime Checked = DateTime.Now;
}
