using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Ralbetix.Loader.Core;
using Ralbetix.ReleaseServer;

// The tests move LocalApplicationData and the base directory of the process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralbetix.Loader.Core.Tests;

/// <summary>
/// A temporary folder whose srv/ the release server stand-in serves on a free loopback port. While
/// it lives, LocalApplicationData (XDG_DATA_HOME) points at its data/ folder.
/// </summary>
public sealed class Fixture : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory().FullName;
    public string Served => Path.Combine(Dir, "srv");
    public ApiClient Api { get; }
    readonly CancellationTokenSource _stop = new();
    readonly Task _server;

    public Fixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = Program.ServeAsync(Directory.CreateDirectory(Served).FullName, port, _stop.Token);
        Api = new ApiClient(new Uri($"http://127.0.0.1:{port}/"));
    }

    /// <summary>
    /// Publishes a release whose Ralbetix.exe is a script that leaves a "launched" file in its
    /// working folder; change, when given, alters the release before it is signed again.
    /// </summary>
    public async Task<SignedRelease> PublishAsync(string version, Func<Release, Release>? change = null)
    {
        var source = Directory.CreateDirectory(Path.Combine(Dir, "kaynak-" + version, "lib")).Parent!.FullName;
        File.WriteAllText(Path.Combine(source, "Ralbetix.exe"), "#!/bin/sh\ntouch launched\n");
        File.WriteAllText(Path.Combine(source, "lib", "data.txt"), "sürüm " + version);
        var path = await Program.PublishAsync(source, version, Served);
        var signed = JsonSerializer.Deserialize<SignedRelease>(File.ReadAllText(path), ReleaseVerifier.Json)!;
        return change is null ? signed : Program.Sign(change(ReleaseVerifier.Decode(signed)));
    }

    /// <summary>A signed release whose zip holds one entry that climbs out of its folder.</summary>
    public async Task<SignedRelease> UnsafeReleaseAsync()
    {
        var zip = Path.Combine(Served, "kacak.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../kacak.txt").Open()))
            writer.Write("x");
        var hash = await ReleaseVerifier.HashFile(zip);
        return Program.Sign(new("9.0.0", "kacak.zip", new FileInfo(zip).Length, hash, [new("kacak.txt", 1, new string('0', 64))]));
    }

    /// <summary>An install folder holding an executable Ralbetix.exe with the given note.</summary>
    public string Install(string note)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Dir, "Ralbetix")).FullName;
        File.WriteAllText(Path.Combine(folder, "Ralbetix.exe"), "#!/bin/sh\ntouch launched\n# " + note + "\n");
        File.SetUnixFileMode(Path.Combine(folder, "Ralbetix.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return folder;
    }

    public static async Task WaitForAsync(string path)
    {
        for (var i = 0; i < 100 && !File.Exists(path); i++) await Task.Delay(100);
        Assert.True(File.Exists(path), path + " oluşmadı.");
    }

    public void Dispose()
    {
        _stop.Cancel();
        _server.Wait();
        Directory.Delete(Dir, true);
    }
}

/// <summary>Keeps every progress report, in order, on the reporting thread.</summary>
public sealed class Recorder : IProgress<double>
{
    public List<double> Values { get; } = [];
    public void Report(double value) => Values.Add(value);
}
