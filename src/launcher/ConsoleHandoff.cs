using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LanveTro.Launcher;

/// <summary>
/// Drives the 2009 sign-in console: writes the sign-in into the console's buffers inside the game
/// process and clears them as soon as the console has consumed it.
/// </summary>
public sealed class ConsoleHandoff : IDisposable
{
    /// <summary>Instructions of the recognised build that reference the login buffers; any mismatch
    /// means an unknown build, which is left alone.</summary>
    private static readonly (uint Va, byte[] Bytes)[] Signature =
    {
        (0x409002, new byte[] { 0xB8,0x70,0x2C,0x4D,0x00 }),       // mov eax, 0x4D2C70
        (0x40901B, new byte[] { 0xB8,0x70,0x30,0x4D,0x00 }),       // mov eax, 0x4D3070
        (0x409110, new byte[] { 0xB8,0x70,0x2D,0x4D,0x00 }),       // mov eax, 0x4D2D70
        (0x409155, new byte[] { 0x88,0x1D,0x70,0x2D,0x4D,0x00 }),  // mov [0x4D2D70], bl
        (0x409DF5, new byte[] { 0xBA,0x70,0x2C,0x4D,0x00 }),       // mov edx, 0x4D2C70
        (0x409E16, new byte[] { 0xBA,0x70,0x2D,0x4D,0x00 }),       // mov edx, 0x4D2D70
        (0x40543C, new byte[] { 0xB8,0x70,0x2E,0x4D,0x00 }),       // mov eax, 0x4D2E70
    };

    /// <summary>Process names the game runs under; the image path decides which instance is ours.</summary>
    private static readonly string[] GameNames = { "mxorev", "matrix" };

    /// <summary>Buffer addresses in the recognised build; <see cref="Verify"/> checks the build
    /// before anything is written.</summary>
    public const uint AccountBuf = 0x4D2C70;
    public const uint PasswordBuf = 0x4D2D70;
    public const uint CharacterBuf = 0x4D2E70;
    public const uint BufLen = 256;

    private static class Native
    {
        public const uint Access = 0x0010 /*READ*/ | 0x0020 /*WRITE*/ | 0x0008 /*OP*/ | 0x0400 /*QUERY_INFORMATION*/
                                   | 0x1000 /*QUERY_LIMITED_INFORMATION*/ | 0x100000 /*SYNCHRONIZE*/;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern nint OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(nint h);

        [DllImport("kernel32.dll")]
        public static extern uint WaitForSingleObject(nint h, uint ms);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadProcessMemory(nint h, nint addr, byte[] buf, nint size, out nint read);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static unsafe extern bool WriteProcessMemory(nint h, nint addr, byte* buf, nint size, out nint written);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(nint h, int flags, StringBuilder sb, ref int size);

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModulesEx(nint h, [Out] nint[] mods, int cb, out int needed, uint filter);

        [DllImport("psapi.dll", CharSet = CharSet.Unicode)]
        private static extern int GetModuleBaseNameW(nint h, nint mod, StringBuilder sb, int size);

        public static string? ImagePath(nint h)
        {
            var sb = new StringBuilder(1024);
            int n = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref n) ? sb.ToString() : null;
        }

        public static bool HasModule(nint h, string name)
        {
            var mods = new nint[1024];
            if (!EnumProcessModulesEx(h, mods, IntPtr.Size * mods.Length, out int needed, 0x03 /*32-bit+64-bit*/))
                return false;
            int n = Math.Min(mods.Length, needed / IntPtr.Size);
            var sb = new StringBuilder(260);
            for (int i = 0; i < n; i++)
            {
                sb.Clear();
                if (GetModuleBaseNameW(h, mods[i], sb, 260) > 0 && string.Equals(sb.ToString(), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    public enum Outcome { Exited, InGame, TimedOut }

    private nint _h;

    public event Action<string>? Log;
    private void Say(string s) { try { Log?.Invoke(s); } catch { } }

    /// <summary>Running instances of either game process name, taken before the starter launches
    /// anything - so a client already running is never mistaken for a fresh one.</summary>
    public static HashSet<int> SnapshotGames() =>
        new(GameNames.SelectMany(Process.GetProcessesByName).Select(p => { using (p) return p.Id; }));

    /// <summary>Waits for a game process that was not running before and whose image lies under the
    /// install's <c>Temp\</c> folder or is a <c>MatrixOnline.</c> copy in the user's temp folder.</summary>
    public bool WaitForGame(string installFolder, HashSet<int> before, TimeSpan timeout,
                            Func<bool>? alive, CancellationToken ct)
    {
        string temp = Path.GetFullPath(Path.Combine(installFolder, "Temp")).TrimEnd('\\') + '\\';
        string rename = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\') + "\\MatrixOnline.";
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout && !ct.IsCancellationRequested)
        {
            foreach (string name in GameNames)
                foreach (var p in Process.GetProcessesByName(name))
                    using (p)
                    {
                        if (before.Contains(p.Id)) continue;
                        nint h = Native.OpenProcess(Native.Access, false, p.Id);
                        if (h == IntPtr.Zero) continue;
                        string img = Native.ImagePath(h) ?? "";
                        bool ours = img.StartsWith(temp, StringComparison.OrdinalIgnoreCase)
                                    || img.StartsWith(rename, StringComparison.OrdinalIgnoreCase);
                        if (!ours) { Native.CloseHandle(h); before.Add(p.Id); continue; }
                        _h = h; GamePid = p.Id; GamePath = img;
                        Say($"game process found ({Path.GetFileName(img)}, pid {p.Id})");
                        return true;
                    }
            if (alive != null && !alive() && sw.Elapsed > TimeSpan.FromSeconds(3))
            {
                Say("the starter ended before the game started");
                return false;
            }
            Thread.Sleep(80);
        }
        return false;
    }

    public int GamePid { get; private set; }
    public string? GamePath { get; private set; }

    /// <summary>The process is readable and carries our signature - the buffers are worth writing.</summary>
    public bool Verify()
    {
        // Retried briefly: a freshly started process may not be readable yet.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            bool known = true, readable = true;
            foreach (var s in Signature)
            {
                var bytes = Read(s.Va, s.Bytes.Length);
                if (bytes == null) { readable = false; known = false; break; }
                if (!bytes.AsSpan().SequenceEqual(s.Bytes)) { known = false; break; }
            }
            if (known)
            {
                var acct = Read(AccountBuf, 4);
                var pass = Read(PasswordBuf, 4);
                if (acct != null && pass != null && acct[0] == 0 && pass[0] == 0)
                {
                    Say("2009 launcher build recognised");
                    return true;
                }
                Say("the login buffers are already in use - not touched");
                return false;
            }
            if (readable) { Say("unknown launcher build - sign in inside the 2009 launcher"); return false; }
            Thread.Sleep(50);
        }
        Say("could not read the game process - sign in inside the 2009 launcher");
        return false;
    }

    /// <summary>Writes the sign-in where the console reads it.</summary>
    public unsafe bool Hand(string account, ReadOnlySpan<byte> password, string character)
    {
        if (_h == IntPtr.Zero || string.IsNullOrEmpty(account) || password.Length == 0) return false;
        var acct = Encoding.ASCII.GetBytes(account);
        if (acct.Length > 64 || password.Length > 127)
        {
            Say("account name or password too long for the 2009 console");
            return false;
        }

        var buf = stackalloc byte[(int)BufLen];
        try
        {
            new Span<byte>(buf, (int)BufLen).Clear();
            password.CopyTo(new Span<byte>(buf, (int)BufLen));
            if (!WriteRaw(PasswordBuf, buf, password.Length + 1))
            {
                Say("could not hand over the sign-in"); return false;
            }
            new Span<byte>(buf, (int)BufLen).Clear();
            acct.CopyTo(new Span<byte>(buf, (int)BufLen));
            if (!WriteRaw(AccountBuf, buf, acct.Length + 1))
            {
                Wipe(); Say("could not hand over the sign-in"); return false;
            }
            if (!string.IsNullOrEmpty(character) && character.Length < 64)
            {
                new Span<byte>(buf, (int)BufLen).Clear();
                Encoding.ASCII.GetBytes(character).CopyTo(new Span<byte>(buf, (int)BufLen));
                WriteRaw(CharacterBuf, buf, character.Length + 1);
            }
            Say("sign-in handed to the 2009 login console");
            return true;
        }
        finally
        {
            new Span<byte>(buf, (int)BufLen).Clear();
            CryptographicOperations.ZeroMemory(acct);
        }
    }

    public bool Refused { get; private set; }
    public bool Used { get; private set; }

    /// <summary>
    /// Watches the console consume the sign-in and clears the buffers.
    /// <see cref="Refused"/> is set when the console asks again after the password was taken.
    /// </summary>
    public unsafe Outcome Watch(string account, TimeSpan timeout, Action? consumed, Action? refused, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var acct = Encoding.ASCII.GetBytes(account ?? "");
        try
        {
            while (sw.Elapsed < timeout && !ct.IsCancellationRequested)
            {
                if (Exited()) { Say("the game closed"); return Outcome.Exited; }

                if (!Used)
                {
                    // A zeroed first byte means the console has taken the password.
                    var pass = Read(PasswordBuf, 1);
                    if (pass != null && pass[0] == 0)
                    {
                        Used = true;
                        Wipe();
                        // The wipe cleared the account too; it alone is written back.
                        if (acct.Length > 0 && acct.Length < 64)
                            fixed (byte* a = acct)
                            {
                                byte* buf = stackalloc byte[acct.Length + 1];
                                new Span<byte>(a, acct.Length).CopyTo(new Span<byte>(buf, acct.Length + 1));
                                buf[acct.Length] = 0;
                                WriteRaw(AccountBuf, buf, acct.Length + 1);
                            }
                        Say("console typed the handed-over sign-in; password buffer cleared");
                        consumed?.Invoke();
                    }
                }
                else if (!Refused)
                {
                    // A cleared account buffer means the console is asking again.
                    var a = Read(AccountBuf, 1);
                    if (a != null && a[0] == 0)
                    {
                        Refused = true;
                        Wipe();
                        Say("the server did not accept that password - the console asks again");
                        refused?.Invoke();
                    }
                }

                if (Native.HasModule(_h, "client.dll"))
                {
                    Wipe();
                    Say("client.dll loaded - in the game");
                    return Outcome.InGame;
                }
                Thread.Sleep(200);
            }
            return Outcome.TimedOut;
        }
        finally
        {
            // Nothing of the sign-in stays behind in a game that is still running.
            if (!Exited()) Wipe();
        }
    }

    public bool Exited() => _h == IntPtr.Zero || Native.WaitForSingleObject(_h, 0) == /*WAIT_OBJECT_0*/ 0;

    public void WaitExit(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !Exited()) Thread.Sleep(500);
    }

    private unsafe void Wipe()
    {
        var buf = stackalloc byte[(int)BufLen];
        new Span<byte>(buf, (int)BufLen).Clear();
        WriteRaw(PasswordBuf, buf, (int)BufLen);
        WriteRaw(AccountBuf, buf, (int)BufLen);
        WriteRaw(CharacterBuf, buf, (int)BufLen);
    }

    private byte[]? Read(uint va, int n)
    {
        var b = new byte[n];
        return Native.ReadProcessMemory(_h, (nint)va, b, n, out var r) && r == n ? b : null;
    }

    private unsafe bool WriteRaw(uint va, byte* src, int n) =>
        _h != IntPtr.Zero && Native.WriteProcessMemory(_h, (nint)va, src, n, out var w) && w == n;

    public void Dispose()
    {
        if (_h != IntPtr.Zero) { Native.CloseHandle(_h); _h = IntPtr.Zero; }
    }
}
