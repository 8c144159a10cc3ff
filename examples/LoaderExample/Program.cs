/*
 * Installs a release the way the loader does: the release server's address, a signed release file
 * and an install folder come from the command line. Prints the install progress, then the version
 * and files that the installer reads back.
 */
using System.Text.Json;
using Ralbetix.Loader.Core;

if (args.Length != 3)
{
    Console.Error.WriteLine("Kullanım: <sunucu adresi> <imzalı sürüm dosyası> <kurulum klasörü>");
    return 2;
}
var signed = JsonSerializer.Deserialize<SignedRelease>(File.ReadAllText(args[1]), ReleaseVerifier.Json)!;
var installer = new UpdateInstaller(args[2]);
await installer.InstallAsync(new ApiClient(new Uri(args[0])), signed, new Printer());
var release = (await installer.InstalledAsync())!;
Console.WriteLine($"Kurulu sürüm: {release.Version}");
foreach (var file in release.Files) Console.WriteLine($"  {file.Path}  {file.Size} bayt  {file.Sha256}");
return 0;

/// <summary>Prints each report as it comes, in order.</summary>
sealed class Printer : IProgress<double>
{
    public void Report(double value) => Console.WriteLine($"Kurulum: %{value:0.#}");
}
