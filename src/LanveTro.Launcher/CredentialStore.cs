namespace LanveTro.Launcher;

using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Remember my sign-in: the account name and the password bytes, sealed with DPAPI (CurrentUser
/// scope), so the file is worthless copied off the machine or read by another account. Anything
/// wrong with the file at all - garbled, tweaked, a different machine - and it simply isn't there:
/// the launcher falls back to asking, it never crashes.
/// </summary>
public static class CredentialStore
{
    const string FileName = "launcher-login.dat";

    // magic "MXRL" + version: the envelope kind, so it can grow without guessing
    static readonly byte[] Magic = { 0x4d, 0x58, 0x52, 0x4c, 0x01 };

    public static string Dir => Paths.DataDir;
    public static string FilePath => Path.Combine(Dir, FileName);

    /// <summary>A stored sign-in exists (whether or not it still opens).</summary>
    public static bool Exists => File.Exists(FilePath);

    // Bound to what this file IS, so ciphertext can't round-trip into another
    // context inside the same user account
    static byte[] Entropy() => SHA256.HashData(
        Encoding.UTF8.GetBytes("MxO Revived launcher / remembered sign-in / v1 / "
                               + Path.GetFullPath(FilePath).ToLowerInvariant()));

    /// <summary>
    /// Account + password as one blob, sealed: magic followed by the DPAPI ciphertext. The
    /// plaintext concatenation is zeroed before this returns.
    /// </summary>
    public static byte[] Protect(string account, ReadOnlySpan<byte> password)
    {
        byte[] a = Encoding.UTF8.GetBytes(account ?? "");
        // Each length is stored in a single byte, so neither part may pass 255 bytes. For example,
        // account "neo" with a 4-byte password packs to 9 bytes: [3] n e o [4] followed by the
        // four password bytes.
        if (a.Length > 255 || password.Length > 255) throw new ArgumentException("too long");
        byte[] plain = new byte[2 + a.Length + password.Length];
        try
        {
            plain[0] = (byte)a.Length;
            a.CopyTo(plain, 1);
            plain[1 + a.Length] = (byte)password.Length;
            password.CopyTo(plain.AsSpan(2 + a.Length));
            // The entropy includes the file's full path, so the blob only opens again at this same
            // location. A file moved to another data folder fails to unprotect, and Load returns
            // null.
            byte[] sealed_ = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.CurrentUser);
            byte[] file = new byte[Magic.Length + sealed_.Length];
            Magic.CopyTo(file, 0);
            sealed_.CopyTo(file, Magic.Length);
            return file;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }  // whatever the caller does with the
                                                                // returned ciphertext is not our concern
    }

    public static void Save(byte[] protectedFile)
    {
        Directory.CreateDirectory(Dir);
        string tmp = FilePath + ".tmp";
        File.WriteAllBytes(tmp, protectedFile);            // ciphertext straight to disk
        File.Move(tmp, FilePath, overwrite: true);         // a crash mid-write never eats the old one
    }

    /// <summary>
    /// Account name + password bytes out of the sealed file, or nulls when it can't be read or has
    /// no sane shape. The caller zeroes the returned array.
    /// </summary>
    public static byte[]? Load(out string? account)
    {
        // Cleared first so that every early return and the catch leave the out value null.
        account = null;
        byte[]? plain = null;
        try
        {
            if (!Exists) return null;
            byte[] file = File.ReadAllBytes(FilePath);
            // The file must be strictly longer than the magic, because at least one ciphertext
            // byte has to follow it.
            if (file.Length <= Magic.Length
                || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return null;
            plain = ProtectedData.Unprotect(file.AsSpan(Magic.Length).ToArray(), Entropy(),
                                            DataProtectionScope.CurrentUser);
            int at = plain[0];
            // There must still be a byte left after the account for the password length.
            if (1 + at >= plain.Length) return null;
            account = Encoding.UTF8.GetString(plain, 1, at);
            int pn = plain[1 + at];
            // Trailing bytes past the password are tolerated. Only a password running off the end
            // is rejected.
            if (2 + at + pn > plain.Length) { account = null; return null; }
            // Copied out because the finally block zeroes the plain buffer.
            return plain.AsSpan(2 + at, pn).ToArray();
        }
        catch { account = null; return null; }              // wrong user / corrupt / policy: start clean
        finally
        {
            if (plain != null) CryptographicOperations.ZeroMemory(plain);   // even on the throw path
        }
    }

    /// <summary>The account name only - for prefilling the box; the password bytes are zeroed at once.</summary>
    public static string? RememberedAccount()
    {
        byte[]? password = Load(out string? account);
        if (password == null) return null;
        CryptographicOperations.ZeroMemory(password);
        return account;
    }

    public static void Forget()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // overwrite before deleting: a sealed copy of a password is still a sealed copy
                // of a password - don't leave its bytes sitting where the filesystem can hand
                // them back later
                long n = new FileInfo(FilePath).Length;
                File.WriteAllBytes(FilePath, new byte[n]);
                File.Delete(FilePath);
            }
            // Also removes a .tmp left behind if Save was interrupted between the write and the
            // move.
            if (File.Exists(FilePath + ".tmp")) File.Delete(FilePath + ".tmp");
        }
        catch { }
    }
}
