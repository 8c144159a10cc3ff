/*
 * Checks SessionLog, which appends timestamped lines to one file per day, moves to numbered part
 * files when a file limit would be passed, and prunes old or over-budget files whose names match
 * its own pattern. Each test gets a fresh temp directory that Dispose deletes.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public sealed class SessionLogTests : IDisposable
{
    static readonly DateTimeOffset At = new(2026, 12, 18, 10, 0, 0, TimeSpan.FromHours(3));
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    string[] Files() => [.. Directory.GetFiles(_dir).Select(f => Path.GetFileName(f)).Order(StringComparer.Ordinal)];

    [Fact]
    public void Append_WritesTimestampedLinesIntoDayFilesAndParts()
    {
        var log = new SessionLog(_dir, fileLimit: 200);
        log.Append("ilk satır", At);
        log.Append(new string('x', 150), At.AddMinutes(1));
        log.Append("ertesi gün", At.AddDays(1));
        // With a 200-byte limit, the 150-character line goes to part .0001, and the next day
        // starts a new file.
        Assert.Equal(["2026-12-18.0001.log", "2026-12-18.log", "2026-12-19.log"], Files());
        // Each line is the round-trip ("O") timestamp, two spaces, the text and a newline.
        Assert.Equal($"{At:O}  ilk satır{Environment.NewLine}", File.ReadAllText(Path.Combine(_dir, "2026-12-18.log")));
    }

    [Fact]
    public void Append_DeletesOwnOldOrOverBudgetFilesOnly()
    {
        void Old(string name, int bytes, int daysAgo)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, new string('x', bytes));
            File.SetLastWriteTimeUtc(path, At.UtcDateTime.AddDays(-daysAgo));
        }
        Old("2026-10-01.log", 10, 78);
        Old("2026-12-10.log", 1000, 8);
        Old("2026-12-11.log", 1000, 7);
        Old("notlar.log", 5000, 90);
        Old("2026-01-01.txt", 10, 90);
        new SessionLog(_dir, fileLimit: 1000, totalLimit: 2500, retentionDays: 30).Append("satır", At);
        // The dated files past 30 days or over the 2500-byte total go, and files not matching the
        // date.log pattern stay whatever their size or age.
        Assert.Equal(["2026-01-01.txt", "2026-12-11.log", "2026-12-18.log", "notlar.log"], Files());
    }

    [Fact]
    public void Append_KeepsTheCurrentFileOfARelativeDirectory()
    {
        var newer = Path.Combine(_dir, "2026-12-17.log");
        File.WriteAllText(newer, new string('x', 1000));
        File.SetLastWriteTimeUtc(newer, DateTime.UtcNow.AddDays(1));
        // With a relative directory and a total limit equal to the file limit, the other dated
        // file is removed but the file just written stays.
        new SessionLog(Path.GetRelativePath(Environment.CurrentDirectory, _dir), fileLimit: 1000, totalLimit: 1000).Append("satır", At);
        Assert.Equal(["2026-12-18.log"], Files());
    }
}
