/*
 * Tests IntegratedUpdater's in-place update. PrepareAsync downloads and verifies a release into a
 * stage folder under Root, and CreateTicketAsync seals a ticket naming that stage and a target
 * install. ApplyAsync, run as if from the stage, swaps the files in and starts the program. Failed
 * applies are written to a failure file that RecentFailure reads back, and Cleanup prunes leftover
 * stages, tickets and backups.
 */
using System.Diagnostics;
using System.Text.Json;
using Ralbetix.Loader.Core;

namespace Ralbetix.Loader.Core.Tests;

public sealed class UpdaterTests : IDisposable
{
    readonly Fixture _f = new();
    readonly IntegratedUpdater _updater;

    /// <summary>The updates folder that ApplyAsync expects, under LocalApplicationData.</summary>
    public UpdaterTests() => _updater = new IntegratedUpdater(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbetix", "updates"));

    public void Dispose() => _f.Dispose();

    [Fact]
    public async Task PrepareAsync_StagesReusesAVerifiedStageAndRemovesFailedOnes()
    {
        var signed = await _f.PublishAsync("2.0.0");
        var progress = new Recorder();
        var stage = await _updater.PrepareAsync(_f.Api, signed, progress);
        // A stage folder name starts with "stage-" and the version, followed by a further suffix.
        Assert.StartsWith("stage-2.0.0-", Path.GetFileName(stage));
        Assert.Equal("sürüm 2.0.0", File.ReadAllText(Path.Combine(stage, "lib", "data.txt")));
        // Preparing a release reports progress only at 90 and 100.
        Assert.Equal([90, 100], progress.Values);
        // Deleting the served zip shows that the second call reuses the verified stage rather than
        // downloading again, since it still returns the same path.
        File.Delete(Path.Combine(_f.Served, "ralbetix-2.0.0.zip"));
        Assert.Equal(stage, await _updater.PrepareAsync(_f.Api, signed));

        // Changing a staged file makes the reused stage fail verification, so PrepareAsync throws
        // IOException and deletes the stage, which leaves Root empty.
        File.WriteAllText(Path.Combine(stage, "lib", "data.txt"), "bozuk");
        await Assert.ThrowsAsync<IOException>(() => _updater.PrepareAsync(_f.Api, signed));
        Assert.Empty(Directory.GetFileSystemEntries(_updater.Root));
        // A release with an unsafe entry is refused with InvalidDataException and, like the
        // previous case, leaves nothing under Root.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await _updater.PrepareAsync(_f.Api, await _f.UnsafeReleaseAsync()));
        Assert.Empty(Directory.GetFileSystemEntries(_updater.Root));
    }

    [Fact]
    public void RecentFailure_CountsTheSameVersionWithinAnHour()
    {
        // Writes a failure record for 2.0.0 timed secondsAgo in Unix seconds, serialized with the
        // verifier's JSON options.
        void Fail(long secondsAgo) => File.WriteAllText(IntegratedUpdater.FailurePath(_f.Dir), JsonSerializer.Serialize(
            new UpdateFailure("2.0.0", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - secondsAgo, "hata"), ReleaseVerifier.Json));
        Assert.Null(IntegratedUpdater.RecentFailure(_f.Dir, "2.0.0"));
        // A failure 60 seconds ago counts for 2.0.0 but not for 2.0.1, while one 3601 seconds ago
        // falls just outside the one-hour window.
        Fail(60);
        Assert.Equal("hata", IntegratedUpdater.RecentFailure(_f.Dir, "2.0.0")!.Reason);
        Assert.Null(IntegratedUpdater.RecentFailure(_f.Dir, "2.0.1"));
        Fail(3601);
        Assert.Null(IntegratedUpdater.RecentFailure(_f.Dir, "2.0.0"));
    }

    [Fact]
    public void Cleanup_RemovesLeftoversAndAllButTheNewestBackup()
    {
        var root = Directory.CreateDirectory(Path.Combine(_f.Dir, "updates")).FullName;
        var install = _f.Install("kurulu");
        // Sets up a stage folder and two timestamped backups beside the install, each holding an
        // exe.
        foreach (var folder in new[] { Path.Combine(root, "stage-1.0.0-aaaa"), install + ".previous-20250101000000-aaaa", install + ".previous-20260101000000-bbbb" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "Ralbetix.exe"), "x");
        // An install temp folder is set up with a last write time two hours in the past.
        Directory.SetLastWriteTimeUtc(Directory.CreateDirectory(Path.Combine(_f.Dir, ".ralbetix-install-x")).FullName, DateTime.UtcNow.AddHours(-2));
        foreach (var file in new[] { "stage-1.0.0-bbbb.zip", "apply-eski.bin", "apply-yeni.bin" }) File.WriteAllText(Path.Combine(root, file), "");
        // One of the two tickets is aged 11 minutes, and the other stays fresh.
        File.SetLastWriteTimeUtc(Path.Combine(root, "apply-eski.bin"), DateTime.UtcNow.AddMinutes(-11));

        IntegratedUpdater.Cleanup(root, install);

        // From the updates root, the stage folder, the stage zip and the 11-minute-old ticket are
        // removed, and only the fresh ticket survives.
        Assert.Equal(["apply-yeni.bin"], Directory.GetFileSystemEntries(root).Select(e => Path.GetFileName(e)));
        // Beside the install, the older backup and the aged temp folder are gone, the newest
        // backup is kept, and "data" and "srv" belong to the fixture.
        Assert.Equal(["Ralbetix", "Ralbetix.previous-20260101000000-bbbb", "data", "srv", "updates"],
            Directory.GetFileSystemEntries(_f.Dir).Select(e => Path.GetFileName(e)).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task CreateTicketAsync_SealsATicketForAVerifiedStage()
    {
        var stage = await _updater.PrepareAsync(_f.Api, await _f.PublishAsync("2.0.0"));
        // A target folder that does not exist is refused with IOException.
        await Assert.ThrowsAsync<IOException>(() => _updater.CreateTicketAsync(stage, Path.Combine(_f.Dir, "yok")));
        var target = _f.Install("eski");
        var path = await _updater.CreateTicketAsync(stage, target);
        // The ticket file is named "apply-" followed by 32 lowercase hex characters.
        Assert.Matches("^apply-[0-9a-f]{32}\\.bin$", Path.GetFileName(path));
        var ticket = SecureStore.Load<UpdateTicket>(path)!;
        // The ticket records the target, the stage, the id of the process that created it, and the
        // SHA-256 of the target's exe as it stood when the ticket was sealed.
        Assert.Equal((target, stage, Environment.ProcessId, await ReleaseVerifier.HashFile(Path.Combine(target, "Ralbetix.exe"))),
            (ticket.Target, ticket.Stage, ticket.ParentPid, ticket.OriginalHash));
    }

    [Fact]
    public async Task ApplyFilesAsync_SwapsTheStageInAndKeepsATimestampedBackup()
    {
        var signed = await _f.PublishAsync("2.0.0");
        var stage = await _updater.PrepareAsync(_f.Api, signed);
        var target = _f.Install("eski");
        // The decoded release is passed alongside the stage, and the install gains a .release.json
        // file.
        await IntegratedUpdater.ApplyFilesAsync(target, stage, ReleaseVerifier.Decode(signed));
        Assert.Equal("sürüm 2.0.0", File.ReadAllText(Path.Combine(target, "lib", "data.txt")));
        Assert.True(File.Exists(Path.Combine(target, ".release.json")));
        // The old install is moved to a sibling "Ralbetix.previous-" folder whose name ends in 14
        // digits and 8 hex characters, and its exe still has the old content.
        var backup = Assert.Single(Directory.GetDirectories(_f.Dir, "Ralbetix.previous-*"));
        Assert.Matches(@"\.previous-\d{14}-[0-9a-f]{8}$", backup);
        Assert.EndsWith("# eski\n", File.ReadAllText(Path.Combine(backup, "Ralbetix.exe")));
    }

    /// <summary>
    /// Plays the helper that StartHelper starts: the new build, run from its stage after the loader
    /// that made the ticket has exited.
    /// </summary>
    async Task<(string Ticket, string Target, string Stage)> ApplyFromStageAsync(Action<string>? beforeApply = null)
    {
        var stage = await _updater.PrepareAsync(_f.Api, await _f.PublishAsync("2.0.0"));
        // The staged exe is made executable so that ApplyAsync can start it.
        File.SetUnixFileMode(Path.Combine(stage, "Ralbetix.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var target = _f.Install("eski");
        var ticket = await _updater.CreateTicketAsync(stage, target);
        // Runs a short-lived "true" process to completion and writes its id into the ticket, so
        // the ticket names a parent that has already exited.
        using (var loader = Process.Start("true"))
        {
            loader.WaitForExit();
            SecureStore.Save(ticket, SecureStore.Load<UpdateTicket>(ticket)! with { ParentPid = loader.Id });
        }
        // This hook runs after the ticket is sealed, so a test can tamper with the stage that the
        // ticket already names.
        beforeApply?.Invoke(stage);
        // AppContext.BaseDirectory is taken from this value, so the call runs as if from the
        // stage. The finally block restores it even when ApplyAsync throws.
        var baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", stage + Path.DirectorySeparatorChar);
        try { await IntegratedUpdater.ApplyAsync(ticket); }
        finally { AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory); }
        return (ticket, target, stage);
    }

    [Fact]
    public async Task ApplyAsync_AppliesTheTicketAndStartsTheNewBuild()
    {
        var (ticket, target, _) = await ApplyFromStageAsync();
        Assert.Equal("sürüm 2.0.0", File.ReadAllText(Path.Combine(target, "lib", "data.txt")));
        // A successful apply deletes its ticket.
        Assert.False(File.Exists(ticket));
        await Fixture.WaitForAsync(Path.Combine(target, "launched"));
    }

    [Fact]
    public async Task ApplyAsync_RecordsTheFailureAndRestartsTheOldBuild()
    {
        // A corrupted staged file makes ApplyAsync throw InvalidDataException after the ticket has
        // been sealed.
        await Assert.ThrowsAsync<InvalidDataException>(() => ApplyFromStageAsync(stage => File.WriteAllText(Path.Combine(stage, "lib", "data.txt"), "bozuk")));
        var target = Path.Combine(_f.Dir, "Ralbetix");
        // After the failure the old exe is back in place, a failure for 2.0.0 is recorded under
        // Root, no ticket files remain, and the old build is started again.
        Assert.EndsWith("# eski\n", File.ReadAllText(Path.Combine(target, "Ralbetix.exe")));
        Assert.NotNull(IntegratedUpdater.RecentFailure(_updater.Root, "2.0.0"));
        Assert.Empty(Directory.GetFiles(_updater.Root, "apply-*.bin"));
        await Fixture.WaitForAsync(Path.Combine(target, "launched"));
    }
}
