using System.IO;
using System.Text.Json;

namespace LanveTro.Launcher;

public sealed class LauncherSettings
{
    public string ClassicFolder { get; set; } = "";
    public string AccountName { get; set; } = "";
    /// <summary>Off by default.</summary>
    public bool RememberPassword { get; set; } = false;
    public bool BackgroundVideo { get; set; } = true;
    public bool MinimizeWhilePlaying { get; set; } = true;

    private static string PathOf => Path.Combine(Paths.DataDir, "launcher-settings.json");

    public static LauncherSettings Load()
    {
        LauncherSettings? s = null;
        try
        {
            if (File.Exists(PathOf)) s = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(PathOf));
        }
        catch { }
        s ??= new LauncherSettings();
        if (string.IsNullOrWhiteSpace(s.ClassicFolder)) s.ClassicFolder = GuessFolder();
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static string GuessFolder()
    {
        string exe = AppContext.BaseDirectory.TrimEnd('\\');
        if (File.Exists(Path.Combine(exe, "LanveTro-Play.exe"))) return exe;
        return @"C:\Games\MxO Revived";
    }
}
