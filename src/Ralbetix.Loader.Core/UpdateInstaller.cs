/*
 * Installs a signed release under a root folder and starts it from the "current" subfolder.
 * InstallAsync runs one call at a time. It refuses while the installed executable is running and
 * rejects downgrades. It streams the package to a temporary zip, checks the zip's size and hash,
 * and extracts it into a unique stage folder checked against the release file list. It then writes
 * the signed record and swaps the stage into current, keeping the old tree as "previous".
 * InstalledAsync reads that record back, and LaunchAsync depends on it.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Ralbetix.Loader.Core;

public sealed class UpdateInstaller
{
    /// <summary>
    /// Lets only one InstallAsync run at a time on this instance; separate instances for the same
    /// root are not serialized by it.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    public UpdateInstaller(string root) { Root = Path.GetFullPath(root);_gate=new(1,1); }
    public string Root { get; }
    public string Current => Path.Combine(Root, "current");
    /// <summary>
    /// Returns null only when no record file exists. Otherwise it decodes the stored signed record
    /// and, unless verifyFiles is false, passes the current folder and release to
    /// ReleaseVerifier.VerifyFiles, so a bad record throws instead of returning null.
    /// </summary>
    public async Task<Release?> InstalledAsync(CancellationToken ct = default, bool verifyFiles = true)
    {
        var path = Path.Combine(Current, ".release.json");
        if (!File.Exists(path)) return null;
        var signed = JsonSerializer.Deserialize<SignedRelease>(await File.ReadAllTextAsync(path, ct), ReleaseVerifier.Json) ?? throw new InvalidDataException("Yerel sürüm kaydı geçersiz.");
        var release=ReleaseVerifier.Decode(signed,null);
        if (verifyFiles) await ReleaseVerifier.VerifyFiles(Current, release, ct);
        return release;
    }
    /// <summary>
    /// Counts only processes whose main module path equals the executable in current, compared
    /// case-insensitively. Processes whose module cannot be read, because access is denied or they
    /// have exited, are skipped.
    /// </summary>
    public bool IsRunning()
    {
        foreach(var process in Process.GetProcessesByName("Ralbetix"))
        using(process) try { if(string.Equals(process.MainModule?.FileName,Path.Combine(Current,"Ralbetix.exe"),StringComparison.OrdinalIgnoreCase))return true; } catch(System.ComponentModel.Win32Exception){}catch(InvalidOperationException){}
        return false;
    }
    public async Task InstallAsync(ApiClient api, SignedRelease signed, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var release=ReleaseVerifier.Decode(signed,null);
        // The gate is taken before the try, so the finally only releases a gate this call holds,
        // even when cleanup throws; a cleanup error never hides the install's own error.
        // Stage and archive names are unique per call.
        await _gate.WaitAsync(ct);string stage=Path.Combine(Root,"stage-"+Guid.NewGuid().ToString("N")),archive=stage+".zip";bool failed=false;
        // failed decides whether errors from the cleanup in the finally are swallowed so the
        // install's own error propagates.
        try{
        // Checked again after extraction, because the program may be started during the download.
        if(IsRunning())throw new IOException("Güncellemek için Ralbetix’yı durdurup kapatın.");
        // Only these two folders are checked for reparse points here; whole trees are checked
        // before deletion.
        CheckOwnedTree(Root,false);CheckOwnedTree(Current,false);
        Release? existing=null;
        // An invalid existing record is treated as no installation, so a broken install can still
        // be replaced. File verification is skipped because only the version is read.
        try{existing=await InstalledAsync(ct,false);}catch(Exception error) when(error is InvalidDataException or JsonException or CryptographicException){}
        // Equal versions pass, so the same release can be reinstalled. For example, installed
        // 2.1.0 and offered 2.0.9 is refused.
        if(existing!=null&&Version.Parse(existing.Version)>Version.Parse(release.Version))throw new InvalidDataException("Eski sürüme otomatik geçiş engellendi.");
        Directory.CreateDirectory(Root);
        using(var response=await api.Http.GetAsync(release.DownloadPath,HttpCompletionOption.ResponseHeadersRead,ct)){
            if(!response.IsSuccessStatusCode)throw new IOException("Paket indirilemedi; hesabın erişimini kontrol edin.");
            // A missing Content-Length gives null, which never equals Size, so such responses are
            // rejected too.
            if(response.Content.Headers.ContentLength!=release.Size)throw new InvalidDataException("Paket boyutu uyuşmuyor.");
            await using var input=await response.Content.ReadAsStreamAsync(ct);await using var output=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None,1048576,true);
            var buffer=new byte[1048576];long written=0;int count;
            // The download maps to 0–85 percent of progress: 40 MiB of an 80 MiB package reports
            // 42.5. Reading stops as soon as more bytes than Size arrive.
            while((count=await input.ReadAsync(buffer,ct))>0){written+=count;if(written>release.Size)throw new InvalidDataException("Paket çok büyük.");await output.WriteAsync(buffer.AsMemory(0,count),ct);progress?.Report(written*85.0/release.Size);}
            if(written!=release.Size)throw new InvalidDataException("İndirme yarım kaldı.");
        }
        if(await ReleaseVerifier.HashFile(archive,ct)!=release.Sha256)throw new InvalidDataException("İndirilen paket özeti uyuşmuyor.");
        await ExtractAsync(archive,stage,release,ct);progress?.Report(95);
        // Written after extraction so that InstalledAsync in the new current reads the same signed
        // data used here.
        await File.WriteAllTextAsync(Path.Combine(stage,".release.json"),JsonSerializer.Serialize(signed,ReleaseVerifier.Json),ct);
        if(IsRunning())throw new IOException("Ralbetix açıldı; güncelleme ertelendi.");
        // After this point cancellation is no longer checked, so the folder swap runs to its end.
        ct.ThrowIfCancellationRequested();var old=Path.Combine(Root,"previous");
        if(Directory.Exists(old))DeleteOwned(old);
        if(Directory.Exists(Current))Directory.Move(Current,old);
        // If the stage cannot be moved in, the old tree is moved back to current before the error
        // propagates.
        try{Directory.Move(stage,Current);}catch{if(Directory.Exists(old)&&!Directory.Exists(Current))Directory.Move(old,Current);throw;}
        progress?.Report(100);
        }catch{failed=true;throw;}finally{try{if(File.Exists(archive))File.Delete(archive);if(Directory.Exists(stage))DeleteOwned(stage);}catch when(failed){}finally{_gate.Release();}}
    }
    /// <summary>
    /// Requires each zip entry to be listed in the release exactly once, with the listed size and
    /// not a symbolic link. The extracted tree is then verified as a whole.
    /// </summary>
    public static async Task ExtractAsync(string archive, string destination, Release release, CancellationToken ct = default)
    {
        var expected=release.Files.ToDictionary(f=>f.Path,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(destination);using var zip=ZipFile.OpenRead(archive);
        // Equal counts plus the duplicate check below mean that every listed file appears in the
        // archive.
        if(zip.Entries.Count!=expected.Count)throw new InvalidDataException("Paket dosya sayısı uyuşmuyor.");
        foreach(var entry in zip.Entries)
        {
            ReleaseVerifier.CheckPath(entry.FullName);
            // The high 16 bits of ExternalAttributes hold a Unix mode, and file type bits 0xA000
            // mark a symbolic link.
            if(!expected.TryGetValue(entry.FullName,out var file)||!seen.Add(entry.FullName)||entry.Length!=file.Size||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("Paket içeriği uyuşmuyor.");
            // FileMode.CreateNew makes an entry that resolves to an existing target fail instead
            // of overwriting it.
            var target=ReleaseVerifier.ContainedPath(destination,entry.FullName);Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input=entry.Open();await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true);await input.CopyToAsync(output,ct);
        }
        await ReleaseVerifier.VerifyFiles(destination,release,ct);
    }
    /// <summary>
    /// Throws when the directory is a reparse point. With recursive set, it walks every
    /// subdirectory as well before any deletion.
    /// </summary>
    private static void CheckOwnedTree(string path,bool recursive)
    {
        if(!Directory.Exists(path))return;
        if(new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Güncelleme klasöründe yönlendirme kullanılamaz.");
        if(recursive)foreach(var child in Directory.EnumerateDirectories(path))CheckOwnedTree(child,true);
    }
    private void DeleteOwned(string path)
    {
        var full=Path.GetFullPath(path);
        // Only paths strictly inside Root pass; Root itself fails because the check appends a
        // separator.
        if(!full.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Güncelleme temizliği güvenli değil.");
        CheckOwnedTree(full,true);Directory.Delete(full,true);
    }
    public async Task LaunchAsync()
    {
        // InstalledAsync verifies files by default, so a failed check throws here instead of
        // launching.
        if(await InstalledAsync()==null)throw new IOException("Önce güncel sürümü kurun.");
        Process.Start(new ProcessStartInfo(Path.Combine(Current,"Ralbetix.exe")){WorkingDirectory=Current,UseShellExecute=false});
    }
}
