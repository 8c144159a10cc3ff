/*
 * Stand-in for the maker's release server, which can't be had. `publish` packs a folder into a
 * zip, builds the Release payload for it and signs it with the stand-in release key; `serve`
 * serves a folder's files over HTTP on 127.0.0.1 with Content-Length.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralbetix.Loader.Core;

namespace Ralbetix.ReleaseServer;

public static class Program
{
    /// <summary>
    /// Private half of the stand-in release key; ReleaseVerifier holds its public half. It signs
    /// nothing but releases made for this stand-in.
    /// </summary>
    private const string ReleaseKey = """
        -----BEGIN PRIVATE KEY-----
        MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgw5kGbiuhAFHL8uM1
        pO9bZwmfI2n3gLBIHXZ7ccoScY2hRANCAARB4qPOPE6Cy9XMOb0uEv/8zBkEyt0v
        BTyDOQQYqGAv3AEw21XpGmhnM8+75h17V8QmnMnZuTMtHdCIliOfBpzd
        -----END PRIVATE KEY-----
        """;

    public static async Task<int> Main(string[] args)
    {
        switch (args)
        {
            case ["publish", var folder, var version, var output]:
                Console.WriteLine(await PublishAsync(folder, version, output));
                return 0;
            case ["serve", var folder, var port]:
                using (var stop = new CancellationTokenSource())
                {
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
                    await ServeAsync(folder, int.Parse(port), stop.Token);
                }
                return 0;
            default:
                Console.Error.WriteLine("Kullanım: publish <klasör> <sürüm> <çıktı klasörü> | serve <klasör> <port>");
                return 2;
        }
    }

    /// <summary>
    /// Writes ralbetix-VERSION.zip and ralbetix-VERSION.json (the signed release) into output and
    /// returns the release file's path. The zip's download path is its name, relative to the
    /// served folder.
    /// </summary>
    public static async Task<string> PublishAsync(string folder, string version, string output)
    {
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(output);
        var zip = Path.Combine(output, $"ralbetix-{version}.zip");
        var files = new List<ReleaseFile>();
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var name = Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '/');
                archive.CreateEntryFromFile(file, name);
                files.Add(new(name, new FileInfo(file).Length, await ReleaseVerifier.HashFile(file)));
            }
        var release = new Release(version, Path.GetFileName(zip), new FileInfo(zip).Length, await ReleaseVerifier.HashFile(zip), files);
        var path = Path.ChangeExtension(zip, ".json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(Sign(release), ReleaseVerifier.Json));
        return path;
    }

    public static SignedRelease Sign(Release release)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(ReleaseKey);
        var payload = JsonSerializer.Serialize(release, ReleaseVerifier.Json);
        return new(payload, Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)));
    }

    /// <summary>
    /// Serves GET requests for files under folder until the token is cancelled; prints its address once
    /// the listener has started.
    /// </summary>
    public static async Task ServeAsync(string folder, int port, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"http://127.0.0.1:{port}/ adresinden {Path.GetFullPath(folder)} sunuluyor.");
        using var stop = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (ct.IsCancellationRequested) { break; }
            using var response = context.Response;
            try
            {
                var path = ReleaseVerifier.ContainedPath(folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
                if (!File.Exists(path)) { response.StatusCode = 404; continue; }
                await using var input = File.OpenRead(path);
                response.ContentLength64 = input.Length;
                await input.CopyToAsync(response.OutputStream, ct);
            }
            catch (InvalidDataException) { response.StatusCode = 404; }
            catch (Exception error) when (error is HttpListenerException or IOException) { }
        }
    }
}
