namespace LanveTro.Launcher;

/// <summary>Checking = not checked yet, the state a new result starts in.</summary>
public enum GameState { Checking, Live, Maintenance, NoSignal }

public sealed class GameStatusResult
{
    public GameState State;
    public int? Players;
    public bool ShowCount;
    public bool KeepShown;
    public bool FromApi;
    public DateTime Checked = DateTime.Now;
}
