/*
 * Tracks, per player, active time while automation runs and the item amounts gained and spent from
 * a snapshot's inventory change feed. Observe is fed snapshots in order and reads only changes
 * newer than the last seen sequence. Read returns a sorted copy for saving, and Restore loads one
 * back. One lock covers all state, and Clear reenters it when Observe calls it on a player change.
 */
namespace Wellatra.Core;

public record EarnedItem(string Kind, int ItemId, decimal Gained, decimal Spent);
public record StatisticsRecord(string PlayerId, DateTimeOffset StartedAt, double ActiveSeconds,
    List<EarnedItem> Items);

public sealed class SessionStatistics
{
    private readonly object _sync = new();
    private readonly Dictionary<(string Kind, int ItemId), EarnedItem> _items = [];
    private string _player = "", _feed = "";
    private long _sequence;
    private DateTimeOffset _started = DateTimeOffset.UtcNow, _last;
    private bool _running;
    private double _seconds;

    public void Observe(GameSnapshot s, bool running, DateTimeOffset now)
    {
        lock (_sync)
        {
            if (s.PlayerId.Length == 0) return;
            if (_player.Length > 0 && _player != s.PlayerId) Clear(s, now);
            _player = s.PlayerId;
            // Time counts only between two consecutive running observations, capped at 3 seconds
            // per gap, so two running snapshots 10 s apart add 3.
            if (_last != default && _running && running && now >= _last)
                _seconds += Math.Min(3, (now - _last).TotalSeconds);
            _last = now;
            _running = running;
            if (s.StatisticsFeedId.Length == 0) return;
            // A new feed sets the baseline to its current sequence, so earlier changes are not
            // counted.
            if (_feed != s.StatisticsFeedId)
            {
                _feed = s.StatisticsFeedId;
                _sequence = s.InventorySequence;
                return;
            }
            foreach (var change in s.InventoryChanges.Where(e => e.Sequence > _sequence
                && e.Sequence <= s.InventorySequence).OrderBy(e => e.Sequence))
            {
                // Drops a repeated sequence number already handled in this pass.
                if (change.Sequence <= _sequence) continue;
                // Skipped changes still advance the sequence, so they are never counted later.
                _sequence = change.Sequence;
                if (!running || !s.Ready || change.PlayerId != _player || change.Kind.Length == 0
                    || change.ItemId <= 0) continue;
                var key = (change.Kind, change.ItemId);
                var current = _items.GetValueOrDefault(key) ?? new EarnedItem(change.Kind, change.ItemId, 0, 0);
                // A change of -5 adds 5 to Spent and nothing to Gained.
                _items[key] = current with {Gained = current.Gained + Math.Max(0, (decimal) change.Amount),
                    Spent = current.Spent + Math.Max(0, -(decimal) change.Amount)};
            }
            _sequence = Math.Max(_sequence, s.InventorySequence);
        }
    }

    public void Clear(GameSnapshot s, DateTimeOffset now)
    {
        lock (_sync)
        {
            _items.Clear();
            _player = s.PlayerId;
            _feed = s.StatisticsFeedId;
            _sequence = s.InventorySequence;
            _seconds = 0;
            _started = now;
            _last = now;
        }
    }

    public StatisticsRecord Read()
    {
        lock (_sync)
        {
            return new StatisticsRecord(_player, _started, _seconds, _items.Values
                .OrderBy(v => v.Kind)
                .ThenBy(v => v.ItemId)
                .ToList());
        }
    }

    public void Restore(StatisticsRecord value)
    {
        lock (_sync)
        {
            _items.Clear();
            foreach (var item in value.Items.Take(4096).Where(v => v.ItemId > 0 && v.Gained >= 0 && v.Spent >= 0))
                _items[(item.Kind, item.ItemId)] = item;
            _player = value.PlayerId;
            _started = value.StartedAt;
            _seconds = double.IsFinite(value.ActiveSeconds) ? Math.Max(0, value.ActiveSeconds) : 0;
            // With no last time and not running, the first observation after a restore adds no
            // time, and the empty feed makes the next feed take a fresh baseline.
            _last = default;
            _running = false;
            _feed = "";
            _sequence = 0;
        }
    }
}
