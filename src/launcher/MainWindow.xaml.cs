using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanveTro.Launcher;

/// <summary>One "Key = value" line of options.cfg in the editor.</summary>
public sealed class OptionRow
{
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>
/// The launcher's one window: the game server's status, the patch notes, sign-in and play, the
/// game's options, the problem-report inbox and the settings.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LauncherSettings _settings;
    private ServerConfig _config;
    private bool _statusShown;
    private Dictionary<string, string> _options = new();
    private readonly ObservableCollection<OptionRow> _rows = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly CancellationTokenSource _closing = new();

    /// <summary>Where the report files live.</summary>
    private string Folder => ReportClient.Folder(_settings);

    public MainWindow()
    {
        InitializeComponent();
        _settings = LauncherSettings.Load();
        _config = ServerConfig.FromInstall(_settings.ClassicFolder);
        AskAboutLastCrash();

        ShowStatus(new GameStatusResult());
        Account.Text = (_settings.RememberPassword ? CredentialStore.RememberedAccount() : null) ?? _settings.AccountName;
        Remember.IsChecked = _settings.RememberPassword;
        GameFolder.Text = _settings.ClassicFolder;
        Video.IsChecked = _settings.BackgroundVideo;
        Minimize.IsChecked = _settings.MinimizeWhilePlaying;
        Rain.Visibility = _settings.BackgroundVideo ? Visibility.Visible : Visibility.Collapsed;
        foreach (string kind in new[] { "crash", "hang", "problem" })
            Kind.Items.Add(new ComboBoxItem { Content = ReportClient.KindText(kind), Tag = kind });
        Kind.SelectedIndex = 0;
        OptionsGrid.ItemsSource = _rows;
        LoadOptions();
        _timer.Tick += async (_, _) => await RefreshStatus();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        await Task.WhenAll(RefreshStatus(), LoadNotes(), LoadInbox());
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _closing.Cancel();
        _timer.Stop();
        _settings.Save();
        base.OnClosing(e);
    }

    /// <summary>The marker of a launcher that is no longer running: it crashed.</summary>
    private void AskAboutLastCrash()
    {
        string marker = Path.Combine(Paths.DataDir, ReportClient.RunningMarker);
        if (!File.Exists(marker) || StillRunning(marker)) return;
        if (MessageBox.Show("The launcher closed unexpectedly last time. Report the launcher crash?", "MxO Revived",
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        string why = ReportClient.OpenStarterReport(Folder, "launcher");
        if (why != null) MessageBox.Show(why, "MxO Revived");
    }

    /// <summary>The marker's "pid|start ticks" is a process that still runs.</summary>
    private static bool StillRunning(string marker)
    {
        try
        {
            string[] p = File.ReadAllText(marker).Split('|');
            using var proc = Process.GetProcessById(int.Parse(p[0]));
            return proc.StartTime.ToUniversalTime().Ticks == long.Parse(p[1]);
        }
        catch { return false; }
    }

    /// <summary>To the status line and the log; callable from any thread.</summary>
    private void Say(string line)
    {
        Paths.Log(line);
        Dispatcher.InvokeAsync(() => StatusLine.Text = line);
    }

    private void ShowStatus(GameStatusResult r)
    {
        Lamp.Text = GameStatus.LampText(r.State);
        Strip.Text = GameStatus.StripText(r);
        Count.Text = r.ShowCount ? "PLAYERS " + GameStatus.CountText(r) : "";
    }

    private async Task RefreshStatus()
    {
        GameStatusResult r = await GameStatus.CheckAsync(_config, ReportClient.Server(Folder), _statusShown);
        if (r.KeepShown) return;
        ShowStatus(r);
        _statusShown = true;
    }

    private async Task LoadNotes()
    {
        NotesFeed f = await PatchNotes.LoadAsync(_config.NotesUrl);
        var o = new StringBuilder("PATCH NOTES · " + f.Source + "\n");
        if (f.KnownIssues.Count > 0) o.Append("\nKNOWN ISSUES\n");
        foreach (string issue in f.KnownIssues) o.Append("! ").Append(issue).Append('\n');
        foreach (NoteBuild b in f.Builds)
        {
            o.Append('\n').Append(b.Id);
            if (b.Date.Length > 0) o.Append("  (").Append(b.Date).Append(')');
            o.Append('\n');
            foreach (string line in b.Lines) o.Append("  - ").Append(line).Append('\n');
        }
        Notes.Text = o.ToString();
    }

    private void Remember_Click(object sender, RoutedEventArgs e)
    {
        _settings.RememberPassword = Remember.IsChecked == true;
        if (!_settings.RememberPassword) CredentialStore.Forget();
        _settings.Save();
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        string folder = _settings.ClassicFolder;
        if (!Starter.Installed(folder)) { Say("LanveTro-Play.exe is not in the game folder - set the folder under Settings"); return; }
        string? game = Starter.RunningGame();
        if (game != null) { Say(game + " is already running"); return; }
        if (Starter.ChainRunning(folder)) { Say("MxO Revived is already starting from this folder"); return; }

        string account = Account.Text.Trim();
        _settings.AccountName = account;
        _settings.Save();
        byte[]? password = Password.Password.Length > 0 ? Encoding.ASCII.GetBytes(Password.Password) : null;
        Password.Clear();
        if (password != null && _settings.RememberPassword)
            CredentialStore.Save(CredentialStore.Protect(account, password));
        else if (password == null)
        {
            password = CredentialStore.Load(out string? stored);
            if (password != null && stored != account) { CryptographicOperations.ZeroMemory(password); password = null; }
        }

        PlayButton.IsEnabled = false;
        try
        {
            HashSet<int> before = ConsoleHandoff.SnapshotGames();
            using Process starter = Starter.Start(folder, _config);
            if (_settings.MinimizeWhilePlaying) WindowState = WindowState.Minimized;
            await Task.Run(() => HandOff(folder, before, starter, account, password));
        }
        catch (Exception x) { Say("the game could not be started: " + x.Message); }
        finally
        {
            if (password != null) CryptographicOperations.ZeroMemory(password);
            PlayButton.IsEnabled = true;
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }
    }

    /// <summary>Off the UI thread: finds the game the starter launched, hands it the sign-in and
    /// waits until it closes.</summary>
    private void HandOff(string folder, HashSet<int> before, Process starter, string account, byte[]? password)
    {
        using var console = new ConsoleHandoff();
        console.Log += Say;
        if (!console.WaitForGame(folder, before, TimeSpan.FromMinutes(10), () => !starter.HasExited, _closing.Token)) return;
        if (password != null && console.Verify() && console.Hand(account, password, ""))
            console.Watch(account, TimeSpan.FromMinutes(5), null,
                          () => Dispatcher.InvokeAsync(() => MessageBox.Show(
                              "The server did not accept the password. Sign in again in the game's login console.", "MxO Revived")),
                          _closing.Token);
        console.WaitExit(_closing.Token);
    }

    private void LoadOptions()
    {
        _options = ClassicOptions.Read(_settings.ClassicFolder);
        _rows.Clear();
        foreach (var kv in _options) _rows.Add(new OptionRow { Key = kv.Key, Value = kv.Value });
    }

    private void SaveOptions_Click(object sender, RoutedEventArgs e)
    {
        OptionsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var changed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (OptionRow row in _rows)
        {
            string key = row.Key.Trim();
            if (key.Length > 0 && (!_options.TryGetValue(key, out string? was) || was != row.Value)) changed[key] = row.Value;
        }
        string? why = ClassicOptions.Write(_settings.ClassicFolder, changed);
        OptionsNote.Text = why ?? "Saved to options.cfg.";
        if (why == null) LoadOptions();
    }

    private async Task LoadInbox(long select = 0)
    {
        InboxAnswer inbox = await ReportClient.InboxAsync(Folder);
        Reports.Items.Clear();
        InboxNote.Text = inbox == null
            ? "There is no report ID on this PC yet, or the MxO Revived server could not be reached."
            : "";
        foreach (InboxReport r in inbox?.reports ?? new())
        {
            var item = new ListBoxItem { Content = ReportLine(r), Tag = r };
            Reports.Items.Add(item);
            if (r.id == select) Reports.SelectedItem = item;
        }
    }

    private static string ReportLine(InboxReport r) =>
        ReportClient.KindText(r.kind) + " · " + r.status + " · " + ReportClient.When(r.updated)
        + (r.unread > 0 ? " · " + r.unread + " unread" : "");

    private async void Reports_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Reports.SelectedItem is not ListBoxItem { Tag: InboxReport r } item) { Messages.Text = ""; return; }
        Messages.Text = string.Join("\n\n", r.messages.Select(m => m.name + "  " + ReportClient.When(m.at) + "\n" + m.text));
        if (r.unread == 0) return;
        await ReportClient.MarkReadAsync(Folder, r.id);
        r.unread = 0;
        item.Content = ReportLine(r);
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (Reports.SelectedItem is not ListBoxItem { Tag: InboxReport r } || Reply.Text.Trim().Length == 0) return;
        string why = await ReportClient.ReplyAsync(Folder, r.id, Reply.Text.Trim());
        if (why != null) { InboxNote.Text = why; return; }
        Reply.Clear();
        await LoadInbox(r.id);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadInbox();

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        string why = ReportClient.OpenStarterReport(Folder, (string)((ComboBoxItem)Kind.SelectedItem).Tag);
        if (why != null) InboxNote.Text = why;
    }

    private async void GameFolder_LostFocus(object sender, RoutedEventArgs e)
    {
        string folder = GameFolder.Text.Trim();
        if (folder == _settings.ClassicFolder) return;
        _settings.ClassicFolder = folder;
        _settings.Save();
        _config = ServerConfig.FromInstall(folder);
        LoadOptions();
        await Task.WhenAll(RefreshStatus(), LoadNotes(), LoadInbox());
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        _settings.BackgroundVideo = Video.IsChecked == true;
        _settings.MinimizeWhilePlaying = Minimize.IsChecked == true;
        Rain.Visibility = _settings.BackgroundVideo ? Visibility.Visible : Visibility.Collapsed;
        _settings.Save();
    }
}
