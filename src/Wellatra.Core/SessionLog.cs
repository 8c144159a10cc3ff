/*
 * Appends timestamped lines to day-named log files, moving to numbered part files when a write
 * would pass the per-file limit. One lock guards each write together with the current path and the
 * next cleanup time. After a file switch, and otherwise once per logged hour, it deletes its own
 * log files that are past retention or over the total budget, never the current one.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Wellatra.Core;

public sealed class SessionLog(string directory, long fileLimit = 4 * 1024 * 1024,
    long totalLimit = 64 * 1024 * 1024, int retentionDays = 30)
{
    private static readonly Regex OwnedName = new(@"^\d{4}-\d{2}-\d{2}(?:\.\d{4})?\.log$",
        RegexOptions.CultureInvariant);
    private readonly object _gate = new();
    private string? _path;
    private DateTimeOffset _nextCleanup;

    public void Append(string message, DateTimeOffset? timestamp = null)
    {
        var value = timestamp ?? DateTimeOffset.Now;
        if (message.Length > 8192) message = message[..8192] + " [günlük satırı kısaltıldı]";
        var formatted = $"{value:O}  {message}{Environment.NewLine}";
        var bytes = Encoding.UTF8.GetByteCount(formatted);
        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            var day = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Switch files when none is open, when the timestamp's day differs, or when this line
            // would push the current file past the limit.
            if (_path is null || !Path.GetFileName(_path).StartsWith(day, StringComparison.Ordinal)
                || File.Exists(_path) && new FileInfo(_path).Length + bytes > fileLimit)
            {
                _path = Path.Combine(Path.GetFullPath(directory), day + ".log");
                // Tries the base name, then parts 0001 onward, until a file is missing or has
                // room; a new file takes any line.
                for (var part = 1; File.Exists(_path) && new FileInfo(_path).Length + bytes > fileLimit; part++)
                {
                    if (part > 9999) throw new IOException("Günlük dosyası sınırına ulaşıldı.");
                    _path = Path.Combine(Path.GetFullPath(directory), $"{day}.{part:0000}.log");
                }
                _nextCleanup = default;
            }
            File.AppendAllText(_path, formatted, new UTF8Encoding(false));
            if (value < _nextCleanup) return;
            _nextCleanup = value.AddHours(1);
            // The current file sorts first and then the newest writes, so older files are the ones
            // dropped when the budget runs out.
            var files = new DirectoryInfo(directory).EnumerateFiles("*.log")
                .Where(f => OwnedName.IsMatch(f.Name)).OrderByDescending(f => f.FullName == _path)
                .ThenByDescending(f => f.LastWriteTimeUtc).ToArray();
            long total = 0;
            foreach (var file in files)
            {
                if (!DateOnly.TryParseExact(file.Name[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var fileDay)) continue;
                if (file.FullName != _path && (fileDay < DateOnly.FromDateTime(value.DateTime.AddDays(-retentionDays))
                    || total + file.Length > totalLimit)) file.Delete();
                else total += file.FullName == _path ? Math.Max(fileLimit, file.Length) : file.Length;
            }
        }
    }
}
