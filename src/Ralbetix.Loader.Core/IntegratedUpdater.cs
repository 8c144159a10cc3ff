/*
 * Downloads a signed release into a private stage folder under Root, hands it to a copy of the app
 * started from that stage, and has that helper swap the staged files into the install folder. The
 * calls run in order: PrepareAsync, CreateTicketAsync, StartHelper, then ApplyAsync in the helper
 * process, which calls ApplyFilesAsync. The ticket file carries the target, the stage, and the
 * identity of the launching process between the two processes. A `.release.json` marker in each
 * stage lets later runs reuse a finished stage. Cleanup, RecentFailure and the failure file are
 * used around these steps.
 */
using System.Text.Json;

namespace Ralbetix.Loader.Core;

public sealed class IntegratedUpdater
{
    /// <summary>
    /// Root is stored as a full path so prefix checks against stage paths compare like with like.
    /// </summary>
    public IntegratedUpdater(string root) => Root = Path.GetFullPath(root);
    public string Root { get; }

    public async Task<string> PrepareAsync(
        ApiClient api,
        SignedRelease signed,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // The decoded release supplies the version, download path, size and SHA-256 that every
        // later step checks against.
        var release = ReleaseVerifier.Decode(signed);
        Directory.CreateDirectory(Root);
        // A stage is reused only if its marker matches this exact signed release and its files
        // still verify, so progress jumps straight to 100.
        if (await FindStageAsync(signed, release, ct) is { } staged)
        {
            progress?.Report(100);
            return staged;
        }
        // Stale stages are deleted only when none could be reused; a folder that cannot be removed
        // is left for Cleanup.
        foreach (var old in Directory.EnumerateDirectories(Root, "stage-*"))
            try { DeleteStage(old, Root); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        // The random eight-character suffix keeps two preparations of the same version apart,
        // giving for example stage-2.1.0-1a2b3c4d.
        var stage = Path.Combine(Root, "stage-" + release.Version + "-" + Guid.NewGuid().ToString("N")[..8]);
        var zip = stage + ".zip";
        try
        {
            using var response = await api.Http.GetAsync(
                release.DownloadPath, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new IOException("Güncelleme indirilemedi; cihaz lisansını kontrol edin.");
            // A missing Content-Length is null and also fails this test, so only a response
            // announcing exactly release.Size bytes is read.
            if (response.Content.Headers.ContentLength != release.Size)
                throw new InvalidDataException("Paket boyutu uyuşmuyor.");

            // CreateNew makes the write fail rather than overwrite if a zip of that name already
            // exists.
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(
                zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            {
                var buffer = new byte[1024 * 1024];
                long total = 0;
                for (int read; (read = await input.ReadAsync(buffer, ct)) > 0; )
                {
                    total += read;
                    // Stops as soon as the stream exceeds the declared size, before writing the
                    // extra bytes.
                    if (total > release.Size) throw new InvalidDataException("Paket çok büyük.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Download fills 0 to 90 percent: with Size 200 MB, 100 MB read reports 45.
                    progress?.Report(total * 90.0 / release.Size);
                }
                // A stream that ends early is rejected here, since the loop only catches overruns.
                if (total != release.Size) throw new IOException("İndirme yarım kaldı.");
            }
            // The hash is taken from the finished zip on disk, after both streams are closed.
            if (await ReleaseVerifier.HashFile(zip, ct) != release.Sha256)
                throw new InvalidDataException("Güncelleme özeti uyuşmuyor.");

            await UpdateInstaller.ExtractAsync(zip, stage, release, ct);
            // The marker is written last, so a folder only becomes reusable by FindStageAsync once
            // extraction has fully succeeded.
            await File.WriteAllTextAsync(
                Path.Combine(stage, ".release.json"),
                JsonSerializer.Serialize(signed, ReleaseVerifier.Json),
                ct);
            progress?.Report(100);
            return stage;
        }
        catch
        {
            // Any failure, cancellation included, removes the half-built stage before rethrowing;
            // the zip is removed in finally either way.
            DeleteStage(stage, Root);
            throw;
        }
        finally
        {
            if (File.Exists(zip)) File.Delete(zip);
        }
    }

    private async Task<string?> FindStageAsync(
        SignedRelease signed,
        Release release,
        CancellationToken ct)
    {
        // Only folders named for this release version are considered; any read, parse or
        // verification error just skips that folder.
        foreach (var stage in Directory.EnumerateDirectories(Root, "stage-" + release.Version + "-*"))
        {
            try
            {
                var json = await File.ReadAllTextAsync(Path.Combine(stage, ".release.json"), ct);
                var marker = JsonSerializer.Deserialize<SignedRelease>(json, ReleaseVerifier.Json);
                // A null marker also fails this test, so unparsable markers are skipped rather
                // than reused.
                if (marker?.Payload != signed.Payload || marker.Signature != signed.Signature)
                    continue;
                await ReleaseVerifier.VerifyFiles(stage, release, ct);
                return stage;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or JsonException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// The failure record lives in the updates root, where ApplyAsync writes it and RecentFailure
    /// reads it.
    /// </summary>
    public static string FailurePath(string root) => Path.Combine(root, "failed.json");

    public static UpdateFailure? RecentFailure(string root, string version)
    {
        try
        {
            var failure = JsonSerializer.Deserialize<UpdateFailure>(
                File.ReadAllText(FailurePath(root)), ReleaseVerifier.Json);
            // A failure counts only for the same version and only if recorded within the last 3600
            // seconds; a missing or unreadable file gives null.
            return failure?.Version == version &&
                DateTimeOffset.UtcNow.ToUnixTimeSeconds() - failure.At < 3600
                ? failure : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException) { return null; }
    }

    public static void Cleanup(string root, string install, int keepBackups = 1)
    {
        static void Try(Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        root = Path.GetFullPath(root);
        // Trimming the trailing separator lets GetParent and GetFileName return the real parent
        // and folder name instead of the folder itself and an empty name.
        install = Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
        if (Directory.Exists(root))
        {
            var running = Path.GetFullPath(AppContext.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar);
            // The stage the current process runs from is skipped, since a helper started by
            // StartHelper executes inside it.
            foreach (var stage in Directory.EnumerateDirectories(root, "stage-*"))
                if (!string.Equals(Path.GetFullPath(stage).TrimEnd(Path.DirectorySeparatorChar),
                    running, StringComparison.OrdinalIgnoreCase))
                    Try(() => DeleteStage(stage, root));
            foreach (var zip in Directory.EnumerateFiles(root, "stage-*.zip"))
                Try(() => File.Delete(zip));
            // Tickets older than ten minutes are removed; ApplyAsync already refuses ones older
            // than five.
            foreach (var ticket in Directory.EnumerateFiles(root, "apply-*.bin"))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(ticket) > TimeSpan.FromMinutes(10))
                    Try(() => File.Delete(ticket));
        }
        var parent = Directory.GetParent(install)?.FullName;
        // Sibling cleanup runs only when the install folder still holds Ralbetix.exe.
        if (parent == null || !File.Exists(Path.Combine(install, "Ralbetix.exe"))) return;
        var folder = Path.GetFileName(install);
        // Leftover copy folders from ApplyFilesAsync are removed only after an hour without
        // writes, so one still being filled is left alone.
        foreach (var orphan in Directory.EnumerateDirectories(parent, ".ralbetix-install-*"))
            if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(orphan) > TimeSpan.FromHours(1))
                Try(() => DeleteStage(orphan, parent));
        // Backup names end in a yyyyMMddHHmmss timestamp, so descending ordinal order puts the
        // newest first; with keepBackups 1 and three backups, the two older ones are deleted.
        var backups = Directory.EnumerateDirectories(parent, folder + ".previous-*")
            .Where(d => File.Exists(Path.Combine(d, "Ralbetix.exe")))
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
            .Skip(Math.Max(0, keepBackups));
        foreach (var backup in backups) Try(() => DeleteStage(backup, parent));
    }

    public async Task<string> CreateTicketAsync(string stage, string target, CancellationToken ct = default)
    {
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        // The stage must sit under Root and the target must be a real install before anything is
        // recorded.
        CheckStage(stage, Root);
        CheckTarget(target);
        var json = await File.ReadAllTextAsync(Path.Combine(stage, ".release.json"), ct);
        var marker = JsonSerializer.Deserialize<SignedRelease>(json, ReleaseVerifier.Json)
            ?? throw new InvalidDataException("Sürüm kaydı eksik.");
        // Files are verified against the release stored in the stage's own marker, not against any
        // caller-supplied release.
        await ReleaseVerifier.VerifyFiles(stage, ReleaseVerifier.Decode(marker), ct);
        var ticket = Path.Combine(Root, "apply-" + Guid.NewGuid().ToString("N") + ".bin");
        // Process id plus start time identify this process even if the id is later reused, and the
        // hash of the current executable lets ApplyAsync detect a changed install.
        SecureStore.Save(ticket, new UpdateTicket(
            Path.GetFullPath(target),
            Path.GetFullPath(stage),
            Environment.ProcessId,
            System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks,
            await ReleaseVerifier.HashFile(Path.Combine(target, "Ralbetix.exe"), ct),
            DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        return ticket;
    }

    /// <summary>
    /// The staged Ralbetix.exe is launched with `--apply-update` and the ticket path, so the helper
    /// runs from the stage and can replace the install folder.
    /// </summary>
    public void StartHelper(string stage, string ticket)
    {
        var helper = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(stage, "Ralbetix.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = stage,
        };
        helper.ArgumentList.Add("--apply-update");
        helper.ArgumentList.Add(ticket);
        if (System.Diagnostics.Process.Start(helper) == null)
            throw new IOException("Güncelleme yeniden başlatılamadı.");
    }

    public static async Task ApplyAsync(string ticketPath)
    {
        // The helper process has no instance Root, so the updates folder is rebuilt from
        // LocalApplicationData and the ticket must lie inside it.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralbetix", "updates");
        if (!Path.GetFullPath(ticketPath).StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new IOException("Güncelleme isteği geçersiz.");
        var ticket = SecureStore.Load<UpdateTicket>(ticketPath)
            ?? throw new IOException("Güncelleme isteği eksik.");
        // The ticket is valid for 300 seconds in either direction of the current clock.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ticket.CreatedAt) > 300)
            throw new IOException("Güncelleme isteği süresi dolmuş.");
        CheckStage(ticket.Stage, root);
        CheckTarget(ticket.Target);
        // The helper must be running from the stage named in the ticket.
        if (!string.Equals(Path.GetFullPath(AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar), ticket.Stage.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase)) throw new IOException("Güncelleme yardımcısının yolu geçersiz.");
        // Starts empty so a failure before the marker is decoded is still recorded, with an empty
        // version.
        var version = "";
        try
        {
            try
            {
                // GetProcessById throws ArgumentException when the parent has already exited; that
                // case skips the identity check and the wait.
                using var parent = System.Diagnostics.Process.GetProcessById(ticket.ParentPid);
                // Matching start time and executable path ensures the process waited on is the one
                // that wrote the ticket and runs from the target.
                if (parent.StartTime.ToUniversalTime().Ticks != ticket.ParentStart ||
                    !string.Equals(parent.MainModule?.FileName,
                    Path.Combine(ticket.Target, "Ralbetix.exe"), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Ana uygulama kimliği değişmiş.");
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                try { await parent.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { throw new IOException("Ralbetix 2 dakika içinde kapanmadı."); }
            }
            catch (ArgumentException) { }
            if (await ReleaseVerifier.HashFile(Path.Combine(ticket.Target, "Ralbetix.exe")) != ticket.OriginalHash)
                throw new IOException("Kurulum dosyası değiştirilmiş.");
            var marker = JsonSerializer.Deserialize<SignedRelease>(
                await File.ReadAllTextAsync(Path.Combine(ticket.Stage, ".release.json")), ReleaseVerifier.Json)
                ?? throw new IOException("Sürüm kaydı eksik.");
            var release = ReleaseVerifier.Decode(marker);
            version = release.Version;
            // Build metadata after '+' is dropped before parsing, so 1.4.2+abc compares as 1.4.2;
            // an unparsable current version does not block the update.
            if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    Path.Combine(ticket.Target, "Ralbetix.exe")).ProductVersion?.Split('+')[0], out var currentVersion)
                && currentVersion > Version.Parse(release.Version))
                throw new IOException("Eski sürüme geçiş engellendi.");
            // Bridge processes running from the install folder are stopped first so their files do
            // not keep the folder in use.
            StopInstallProcesses(ticket.Target);
            await ApplyFilesAsync(ticket.Target, ticket.Stage, release);
            try { File.Delete(FailurePath(root)); } catch (IOException) { }
        }
        catch (Exception ex)
        {
            // On any failure the reason is recorded, the ticket removed and the existing install
            // relaunched if its executable exists, then the error is rethrown.
            try
            {
                File.WriteAllText(FailurePath(root), JsonSerializer.Serialize(
                    new UpdateFailure(version, DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        ex.Message), ReleaseVerifier.Json));
            }
            catch (IOException) { }
            File.Delete(ticketPath);
            if (File.Exists(Path.Combine(ticket.Target, "Ralbetix.exe")))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(ticket.Target, "Ralbetix.exe"))
                { WorkingDirectory = ticket.Target, UseShellExecute = false });
            throw;
        }
        File.Delete(ticketPath);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(ticket.Target, "Ralbetix.exe"))
        { WorkingDirectory = ticket.Target, UseShellExecute = false });
    }

    private static void StopInstallProcesses(string target)
    {
        var prefix = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Only RalbetixBridge processes whose executable lies under the target are killed;
        // processes whose path cannot be read are skipped.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("RalbetixBridge"))
        using (process)
            try
            {
                var path = process.MainModule?.FileName;
                if (path != null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or
                System.ComponentModel.Win32Exception or NotSupportedException) { }
    }

    private static async Task MoveWithRetryAsync(string from, string to, CancellationToken ct)
    {
        // Tries the move up to ten times, one second apart; on the tenth failure the filter no
        // longer matches and the exception propagates.
        for (var attempt = 1; ; attempt++)
        {
            try { Directory.Move(from, to); break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException && attempt < 10)
            {
                await Task.Delay(1000, ct);
            }
        }
    }

    public static async Task ApplyFilesAsync(
        string target,
        string stage,
        Release release,
        CancellationToken ct = default)
    {
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        CheckTarget(target);
        await ReleaseVerifier.VerifyFiles(stage, release, ct);
        // The target was just checked to be a non-root folder, so it always has a parent here.
        var parent = Directory.GetParent(Path.GetFullPath(target))!.FullName;
        // The new copy is built beside the target so the later moves are renames within one parent
        // folder.
        var install = Path.Combine(parent, ".ralbetix-install-" + Guid.NewGuid().ToString("N"));
        var backup = target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")
            + "-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            Directory.CreateDirectory(install);
            // Overwrite is off, so a duplicate file path in the release fails the copy instead of
            // replacing an earlier file.
            foreach (var file in release.Files)
            {
                ct.ThrowIfCancellationRequested();
                var absolute = ReleaseVerifier.ContainedPath(install, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
                File.Copy(ReleaseVerifier.ContainedPath(stage, file.Path), absolute, false);
            }
            File.Copy(Path.Combine(stage, ".release.json"),
                Path.Combine(install, ".release.json"));
            // The copies are verified again before the live folder is touched.
            await ReleaseVerifier.VerifyFiles(install, release, ct);
            ct.ThrowIfCancellationRequested();
            // The current install becomes the backup first, then the new copy takes its name; if
            // the second move fails the backup is moved back.
            await MoveWithRetryAsync(target, backup, ct);
            try { await MoveWithRetryAsync(install, target, ct); }
            catch
            {
                if (!Directory.Exists(target)) Directory.Move(backup, target);
                throw;
            }
        }
        finally
        {
            // After success the copy folder has been moved away, so this only deletes a leftover
            // copy from a failed run.
            if (Directory.Exists(install)) DeleteStage(install, parent);
        }
    }

    private static void CheckTarget(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // Rejects a drive root, a folder without Ralbetix.exe, or a folder that is itself a reparse
        // point.
        if (full == Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar)
            || !File.Exists(Path.Combine(full, "Ralbetix.exe"))
            || new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Kurulum klasörü geçersiz.");
    }

    /// <summary>
    /// Checks the name from the given path, the location from the full path, and refuses a stage
    /// folder that is itself a reparse point.
    /// </summary>
    private static void CheckStage(string path, string root)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(path).StartsWith("stage-", StringComparison.Ordinal)
            || new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Geçici güncelleme klasörü geçersiz.");
    }

    /// <summary>
    /// Any reparse point anywhere in the tree stops deletion, so the recursive delete never
    /// descends into a linked folder.
    /// </summary>
    private static void CheckTree(string path)
    {
        if (new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Temizlik klasörü yönlendirilmiş.");
        foreach (var child in Directory.EnumerateDirectories(path)) CheckTree(child);
    }

    /// <summary>
    /// A missing folder is treated as already deleted; otherwise it must lie strictly below root
    /// and contain no reparse points.
    /// </summary>
    private static void DeleteStage(string path, string root)
    {
        if (!Directory.Exists(path)) return;
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) throw new IOException("Temizlik yolu geçersiz.");
        CheckTree(full);
        Directory.Delete(full, true);
    }
}
