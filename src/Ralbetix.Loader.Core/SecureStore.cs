using System.Security.Cryptography;
using System.Text.Json;

namespace Ralbetix.Loader.Core;

/// <summary>
/// Keeps small records, such as the update ticket, sealed for the current user: AES-GCM under a
/// random key in the user's local application data folder. On Unix the key and every saved file
/// are created readable by their owner alone; on Windows that folder is the user's own. A changed
/// file fails the tag check and throws.
/// </summary>
public static class SecureStore
{
    private const int Nonce = 12, Tag = 16;

    public static void Save<T>(string path, T value)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(value, ReleaseVerifier.Json);
        var data = new byte[Nonce + Tag + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, Nonce));
        using (var aes = new AesGcm(Key(), Tag))
            aes.Encrypt(data.AsSpan(0, Nonce), plain, data.AsSpan(Nonce + Tag), data.AsSpan(Nonce, Tag));
        Write(path, data, FileMode.Create);
    }

    /// <summary>Null when the file is missing.</summary>
    public static T? Load<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        var data = File.ReadAllBytes(path);
        if (data.Length < Nonce + Tag) throw new CryptographicException("Güvenli kayıt bozuk.");
        var plain = new byte[data.Length - Nonce - Tag];
        using (var aes = new AesGcm(Key(), Tag))
            aes.Decrypt(data.AsSpan(0, Nonce), data.AsSpan(Nonce + Tag), data.AsSpan(Nonce, Tag), plain);
        return JsonSerializer.Deserialize<T>(plain, ReleaseVerifier.Json);
    }

    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Ralbetix", "store.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        // Another process may create the key first; its key is then the one to use.
        try { Write(path, key, FileMode.CreateNew); return key; }
        catch (IOException) when (File.Exists(path)) { return File.ReadAllBytes(path); }
    }

    private static void Write(string path, byte[] data, FileMode mode)
    {
        var options = new FileStreamOptions { Mode = mode, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var stream = new FileStream(path, options);
        stream.Write(data);
    }
}
