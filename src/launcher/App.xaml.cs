using System.Windows;

namespace LanveTro.Launcher;

public partial class App : Application
{
    public static bool Offscreen;

    private static int _crashing;

    private static void Crashed(Exception e, string where)
    {
        if (Interlocked.Exchange(ref _crashing, 1) != 0) return;
        try
        {
            Paths.Log("launcher crashed (" + where + "): " + e.GetType().Name);
            string path = ReportClient.WriteCrash(e);
            ReportClient.ClearRunning();
            if (!Offscreen)
            {
                string why = ReportClient.OpenStarterReport(ReportClient.Folder(LauncherSettings.Load()), "launcher", path);
                if (why != null) Paths.Log("report window not opened: " + why);
            }
        }
        catch { }
        Environment.Exit(1);
    }

    /// <summary>Leaves no marker behind - otherwise the next start asks about a crash that
    /// never happened.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        ReportClient.ClearRunning();
        base.OnExit(e);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += (_, x) => { x.Handled = true; Crashed(x.Exception, "window"); };
        AppDomain.CurrentDomain.UnhandledException += (_, x) => Crashed(x.ExceptionObject as Exception ?? new Exception("unknown error"), "background");
        TaskScheduler.UnobservedTaskException += (_, x) =>
        {
            x.SetObserved();
            Paths.Log("background task error (ignored): " + x.Exception?.InnerException?.GetType().Name);
        };

        var win = new MainWindow();
        MainWindow = win;
        if (!Offscreen) ReportClient.MarkRunning();
        win.Show();
    }
}
