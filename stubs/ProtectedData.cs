// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off
// Windows. Only the test project compiles it; the launcher keeps the real DPAPI. It seals with
// AES-GCM under a per-user key kept on this machine, bound to the entropy, so a changed byte or
// another entropy fails as DPAPI does.
namespace System.Security.Cryptography;

using System.IO;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    const int NonceLen = 12, TagLen = 16;

    static byte[] UserKey()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                            Environment.SpecialFolderOption.Create), "dpapi-stand-in");
        string file = Path.Combine(dir, "user.key");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return File.ReadAllBytes(file);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] sealed_ = new byte[NonceLen + TagLen + userData.Length];
        var nonce = sealed_.AsSpan(0, NonceLen);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagLen);
        aes.Encrypt(nonce, userData, sealed_.AsSpan(NonceLen + TagLen), sealed_.AsSpan(NonceLen, TagLen), optionalEntropy);
        return sealed_;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceLen + TagLen) throw new CryptographicException("The data is invalid.");
        byte[] plain = new byte[encryptedData.Length - NonceLen - TagLen];
        using var aes = new AesGcm(UserKey(), TagLen);
        aes.Decrypt(encryptedData.AsSpan(0, NonceLen), encryptedData.AsSpan(NonceLen + TagLen),
                    encryptedData.AsSpan(NonceLen, TagLen), plain, optionalEntropy);
        return plain;
    }
}
