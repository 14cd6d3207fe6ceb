// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
// Windows, for the tests on Linux. It really encrypts: AES-GCM with a random key kept in a file in
// the user's local application folder. The program itself keeps the real DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadKey()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(folder, "protecteddata-standin.key");
        if (File.Exists(path))
            return File.ReadAllBytes(path);
        var key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        return key;
    }
}
