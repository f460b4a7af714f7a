using System.Net.Sockets;

namespace LanveTro.Launcher;

public sealed class ServerStatus
{
    public bool Up;
    public DateTime Checked;
}

/// <summary>
/// Server status for the launcher page - "up", not a player count: checked by connecting to the
/// auth server's TCP port within two seconds.
/// </summary>
public static class StatusProbe
{
    public static async Task<ServerStatus> ProbeAsync(string host, string port)
    {
        var s = new ServerStatus { Checked = DateTime.Now };
        try
        {
            using var t = new TcpClient();
            var conn = t.ConnectAsync(host, int.TryParse(port, out var p) ? p : 11000);
            s.Up = await Task.WhenAny(conn, Task.Delay(2000)) == conn && t.Connected;
        }
        catch { s.Up = false; }
        return s;
    }
}
