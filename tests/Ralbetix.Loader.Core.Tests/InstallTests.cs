/*
 * Tests UpdateInstaller against a Fixture that publishes signed releases, with each test using a
 * fresh "kurulum" root. A second install moves the first release into "previous" and becomes
 * Current. A refused install must leave the installed version as it was and remove its staging
 * folder, which Entries checks by listing the root.
 */
using System.Security.Cryptography;
using Ralbetix.Loader.Core;

namespace Ralbetix.Loader.Core.Tests;

public sealed class InstallTests : IDisposable
{
    readonly Fixture _f = new();
    readonly UpdateInstaller _installer;

    public InstallTests() => _installer = new UpdateInstaller(Path.Combine(_f.Dir, "kurulum"));

    public void Dispose() => _f.Dispose();

    /// <summary>
    /// The names are sorted ordinally, so the expected arrays do not depend on the order the file
    /// system lists entries in.
    /// </summary>
    string[] Entries() => [.. Directory.GetFileSystemEntries(_installer.Root).Select(e => Path.GetFileName(e)).Order(StringComparer.Ordinal)];

    [Fact]
    public async Task InstallAsync_InstallsReadsBackAndKeepsPrevious()
    {
        var progress = new Recorder();
        await _installer.InstallAsync(_f.Api, await _f.PublishAsync("1.0.0"));
        await _installer.InstallAsync(_f.Api, await _f.PublishAsync("1.1.0"), progress);
        var release = (await _installer.InstalledAsync())!;
        Assert.Equal(("1.1.0", "Ralbetix.exe lib/data.txt"), (release.Version, string.Join(" ", release.Files.Select(f => f.Path))));
        Assert.Equal("sürüm 1.1.0", File.ReadAllText(Path.Combine(_installer.Current, "lib", "data.txt")));
        Assert.Equal("sürüm 1.0.0", File.ReadAllText(Path.Combine(_installer.Root, "previous", "lib", "data.txt")));
        // Only the second install was given the recorder, and it reported exactly these three
        // values.
        Assert.Equal([85, 95, 100], progress.Values);
        // Only "current" and "previous" are left, so the successful installs left no staging
        // folder behind.
        Assert.Equal(["current", "previous"], Entries());
    }

    public static TheoryData<string> Faults => ["downgrade", "size", "hash", "entry", "signature"];

    [Theory, MemberData(nameof(Faults))]
    public async Task InstallAsync_RefusesABadReleaseAndLeavesNoStage(string fault)
    {
        // Installing 2.0.0 first sets the version that every bad release is measured against, and
        // "downgrade" offers the lower 1.0.0.
        await _installer.InstallAsync(_f.Api, await _f.PublishAsync("2.0.0"));
        var signed = fault switch
        {
            "downgrade" => await _f.PublishAsync("1.0.0"),
            "size" => await _f.PublishAsync("3.0.0", r => r with { Size = r.Size + 1 }),
            "hash" => await _f.PublishAsync("3.0.0", r => r with { Sha256 = new string('0', 64) }),
            "entry" => await _f.UnsafeReleaseAsync(),
            _ => await _f.PublishAsync("3.0.0") is var good ? good with { Payload = good.Payload.Replace("3.0.0", "3.0.1") } : null!,
        };
        var error = await Assert.ThrowsAnyAsync<Exception>(() => _installer.InstallAsync(_f.Api, signed));
        // Only the signature case expects a CryptographicException, and every other fault must
        // raise InvalidDataException.
        Assert.IsType(fault == "signature" ? typeof(CryptographicException) : typeof(InvalidDataException), error);
        Assert.Equal("2.0.0", (await _installer.InstalledAsync())!.Version);
        Assert.Equal(["current"], Entries());
    }

    [Fact]
    public async Task LaunchAsync_StartsTheInstalledProgram()
    {
        // Before anything is installed there is no program to start, so LaunchAsync throws
        // IOException.
        await Assert.ThrowsAsync<IOException>(_installer.LaunchAsync);
        await _installer.InstallAsync(_f.Api, await _f.PublishAsync("1.0.0"));
        // The executable is given user read and execute rights so it can be started, and the test
        // passes once the started program has created "launched" in Current.
        File.SetUnixFileMode(Path.Combine(_installer.Current, "Ralbetix.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        await _installer.LaunchAsync();
        await Fixture.WaitForAsync(Path.Combine(_installer.Current, "launched"));
    }
}
