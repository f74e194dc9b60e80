/*
 * Stand-in for Windows DPAPI, built only off Windows: data is encrypted with AES-GCM under a
 * random key kept for the current user (readable by that user alone) in
 * <LocalApplicationData>/dpapi/user.key, so only the same user can decrypt it.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData {
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static byte[] UserKey()
    {
        string folder = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                                 Environment.SpecialFolderOption.Create), "dpapi");
        string path = IO.Path.Combine(folder, "user.key");
        if (!IO.File.Exists(path)) {
            IO.Directory.CreateDirectory(folder);
            IO.File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            IO.File.SetUnixFileMode(path, IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite);
        }
        return IO.File.ReadAllBytes(path);
    }

    /// <summary>
    /// The scope argument is ignored in this stub, so LocalMachine data is still bound to the
    /// current user's key, unlike Windows DPAPI, where any user of the machine can decrypt it.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] output = new byte[NonceSize + TagSize + userData.Length];
        Span<byte> nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using AesGcm aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) {
            throw new CryptographicException("The data is not protected data");
        }
        byte[] output = new byte[encryptedData.Length - NonceSize - TagSize];
        using AesGcm aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), output, optionalEntropy);
        return output;
    }
}
