using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanveTro.Launcher.Tests;

/// <summary>Plays a server on 127.0.0.1: each request gets what <c>answer(path, body)</c> returns.</summary>
sealed class FakeServer : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";
    /// <summary>"path body" of each request, in order.</summary>
    public List<string> Requests { get; } = new();

    public FakeServer(Func<string, string, (int Status, string Body)> answer)
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                string path = c.Request.Url!.AbsolutePath, body = new StreamReader(c.Request.InputStream).ReadToEnd();
                lock (Requests) Requests.Add(path + " " + body);
                var (status, text) = answer(path, body);
                c.Response.StatusCode = status;
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(text));
                c.Response.Close();
            }
        });
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
