namespace Ralbetix.Loader.Core;

/// <summary>
/// The release server's signed envelope: Payload is the release JSON and Signature its base64
/// signature. The same record is written as the stage marker .release.json.
/// </summary>
public sealed record SignedRelease(string Payload, string Signature);

/// <summary>
/// DownloadPath is the zip's path relative to the server's base address; hashes are lowercase
/// SHA-256 hex, as ReleaseVerifier.HashFile gives them.
/// </summary>
public sealed record Release(string Version, string DownloadPath, long Size, string Sha256, IReadOnlyList<ReleaseFile> Files);

public sealed record ReleaseFile(string Path, long Size, string Sha256);

/// <summary>Client of the release server; Http's base address is the server the caller names.</summary>
public sealed class ApiClient
{
    public ApiClient(Uri server) => Http = new HttpClient { BaseAddress = server };
    public HttpClient Http { get; }
}
