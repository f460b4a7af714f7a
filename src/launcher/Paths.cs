using System.IO;

namespace LanveTro.Launcher;

public static class Paths
{
    /// <summary><c>portable.txt</c> beside the exe keeps everything in the install folder -
    /// removable media and test installs; otherwise user state lives in LocalAppData.</summary>
    public static string DataDir
    {
        get
        {
            string exe = AppContext.BaseDirectory.TrimEnd('\\');
            return File.Exists(Path.Combine(exe, "portable.txt"))
                ? exe
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MxO Revived");
        }
    }

    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            string p = Path.Combine(DataDir, "launcher.log");
            if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024) File.Move(p, p + ".old", true);
            File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
        }
        catch { }
    }
}
