using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralbetix.Loader.Core;

public static class ReleaseVerifier
{
    /// <summary>
    /// Public half (P-256, SubjectPublicKeyInfo) of the stand-in release key whose private half
    /// only stubs/ReleaseServer holds; the maker's key can't be had.
    /// </summary>
    private const string ReleaseKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQeKjzjxOgsvVzDm9LhL//MwZBMrdLwU8gzkEGKhgL9wBMNtV6RpoZzPPu+Yde1fEJpzJ2bkzLR3QiJYjnwac3Q==";

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Checks the ECDSA SHA-256 signature over the payload's UTF-8 bytes with publicKey (base64
    /// SubjectPublicKeyInfo), or the built-in release key when it is null, then reads and checks
    /// the release.
    /// </summary>
    public static Release Decode(SignedRelease signed, string? publicKey = null)
    {
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ReleaseKey), out _);
        var signature = new byte[256];
        if (signed.Payload is null || signed.Signature is null
            || !Convert.TryFromBase64String(signed.Signature, signature, out var length)
            || !key.VerifyData(Encoding.UTF8.GetBytes(signed.Payload), signature.AsSpan(0, length), HashAlgorithmName.SHA256))
            throw new CryptographicException("Sürüm imzası geçersiz.");
        var release = JsonSerializer.Deserialize<Release>(signed.Payload, Json);
        // Paths repeat case-insensitively, as ExtractAsync matches zip entries.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (release is null || !Version.TryParse(release.Version, out _) || release.Size <= 0 || !IsHash(release.Sha256)
            || release.Files is null || release.Files.Any(f => f is null || !IsHash(f.Sha256) || f.Path is null || !paths.Add(f.Path)))
            throw new InvalidDataException("Sürüm kaydı geçersiz.");
        foreach (var file in release.Files) CheckPath(file.Path);
        return release;
    }

    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static async Task<string> HashFile(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }

    public static async Task VerifyFiles(string folder, Release release, CancellationToken ct = default)
    {
        foreach (var file in release.Files)
        {
            var path = ContainedPath(folder, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || await HashFile(path, ct) != file.Sha256)
                throw new InvalidDataException("Dosya doğrulanamadı: " + file.Path);
        }
    }

    /// <summary>Zip entry names are relative, use forward slashes and never climb with "..".</summary>
    public static void CheckPath(string name)
    {
        if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.Contains('\\') || name.Split('/').Contains(".."))
            throw new InvalidDataException("Paket yolu geçersiz: " + name);
    }

    public static string ContainedPath(string root, string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Paket yolu klasör dışına çıkıyor: " + relative);
        return full;
    }
}
