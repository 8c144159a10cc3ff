/*
 * Decides, for each game snapshot, whether to send an auction refresh, a bid, or nothing, and
 * keeps a JSON ledger of every bid it reserves. NextCommand runs under a lock. It first schedules
 * refreshes on a cadence that tightens as auctions near their end; only after the refresh reply
 * arrives and every gate passes does it reserve a ledger entry, persist it and return the bid
 * command. CommandAccepted, CommandFailed and server receipts seen in later snapshots then move
 * that entry's Status forward. Every ledger write happens while holding an exclusive lock file and
 * after reloading the ledger, so instances sharing one file see each other's bids.
 */
using System.Text.Json;
namespace Wellatra.Core;
public sealed class AuctionManager
{
    private readonly object _sync=new();
    private readonly string _path;
    private readonly List<AuctionLedgerEntry> _entries=new();
    /// <summary>
    /// Sessions in which a bid command failed; bidding stays refused for the rest of such a
    /// session, since the bid's outcome is unknown.
    /// </summary>
    private readonly HashSet<string> _blockedSessions=new();
    /// <summary>
    /// Cleared by any ledger read, lock or write failure and never set back, so bidding stops while
    /// refreshes continue.
    /// </summary>
    private bool _healthy=true;
    public string Status{get;private set;}="Müzayede kapalı.";
    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<AuctionLedgerEntry> Entries{get{lock(_sync)return _entries.ToArray();}}
    private string _session="";
    private string _account="";
    private DateTimeOffset _nextRefresh;
    private DateTimeOffset _pendingUntil;
    private DateTimeOffset _nextBidDecision;
    private DateTimeOffset _lastRefresh;
    private long _pendingRevision;
    public AuctionManager(string? ledgerPath=null)
    {
        _path=ledgerPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ralbetix","auction-ledger.json");
        // One bad entry rejects the whole file: a null result, blank ids, a non-positive item or
        // amount, an undefined duration, a negative currency item id, or a duplicate RequestId.
        try{if(File.Exists(_path)){var loaded=JsonSerializer.Deserialize<List<AuctionLedgerEntry>>(File.ReadAllText(_path),Wire.Json)??throw new InvalidDataException("Boş teklif defteri."); if(loaded.Any(e=>e is null||string.IsNullOrWhiteSpace(e.RequestId)||string.IsNullOrWhiteSpace(e.PlayerId)||string.IsNullOrWhiteSpace(e.ServerId)||string.IsNullOrWhiteSpace(e.RoundId)||e.ItemId<=0||e.Amount<=0||!Enum.IsDefined(e.Duration)||string.IsNullOrWhiteSpace(e.CurrencyKind)||e.CurrencyItemId<0)||loaded.Select(e=>e.RequestId).Distinct().Count()!=loaded.Count)throw new InvalidDataException("Geçersiz teklif defteri."); _entries.AddRange(loaded);}}
        catch(Exception e) when(e is IOException or InvalidDataException or UnauthorizedAccessException or JsonException){_healthy=false;Status="Teklif defteri okunamadı; otomatik teklif engellendi: "+e.Message;}
    }
    /// <summary>
    /// Writes a flushed temporary file and then moves it over the ledger, so an interrupted write
    /// leaves the previous file rather than a truncated one.
    /// </summary>
    private void Persist()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        byte[] b=JsonSerializer.SerializeToUtf8Bytes(_entries,Wire.Json);string temp=_path+".tmp";
        using(var s=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){s.Write(b);s.Flush(true);}
        File.Move(temp,_path,true);
    }
    /// <summary>
    /// A sample 2.5 seconds old passes; one 3.1 seconds old, or one stamped in the future, fails.
    /// </summary>
    private static bool Fresh(DateTimeOffset at,DateTimeOffset now)=>at<=now&&now-at<=TimeSpan.FromSeconds(3);
    public GameCommand? NextCommand(GameSnapshot s,AuctionConfig config,DateTimeOffset now,bool running)
    {
        lock(_sync)return NextCore(s,config,now,running);
    }
    private GameCommand? NextCore(GameSnapshot s,AuctionConfig config,DateTimeOffset now,bool running)
    {
        // Tracking alone still sends refreshes; only with both switches off does the method stop
        // entirely.
        if(!config.TrackingEnabled&&!config.Enabled){Status="Müzayede kapalı.";return null;}
        if(!s.Connected||!s.Ready||!Fresh(s.ReceivedAt,now)){Status="Müzayede: güncel oyun oturumu bekleniyor.";return null;}
        var auction=s.Auction;var account=s.PlayerId;
        if(_session!=s.SessionId||_account!=account){_session=s.SessionId;_account=account;_pendingUntil=default;_nextRefresh=_nextBidDecision=_lastRefresh=default;}
        if(_pendingUntil!=default&&auction.Revision>_pendingRevision)_pendingUntil=default;
        // Receipts are applied only from a fresh auction reply that belongs to the current player.
        if(auction.Ready&&auction.CanBid&&auction.PlayerId==s.PlayerId&&Fresh(auction.ReceivedAt,now))ObserveReceipts(auction,now);
        // Smallest positive time left across all items, or double.MaxValue when none is still
        // running.
        double nextBid=auction.Items.Select(i=>Remaining(i,auction.ReceivedAt,now)).Where(n=>n>0).DefaultIfEmpty(double.MaxValue).Min();
        // One second when any enabled rule's item is inside its bid window or any auction ends
        // within 60 s, five seconds within 120 s, otherwise 30; for example, a nearest end of 90 s
        // with no window open gives 5.
        int interval=auction.Items.Any(i=>config.Rules.Any(r=>r.Enabled&&r.ItemId==i.Id&&r.Duration==i.Duration&&Remaining(i,auction.ReceivedAt,now)>0&&Remaining(i,auction.ReceivedAt,now)<=r.SecondsBeforeEnd))||nextBid<=60?1:nextBid<=120?5:30;
        // Can only pull the next refresh earlier: if the interval drops from 30 to 1, the refresh
        // is due one second after the last one instead of waiting out the old 30.
        var cadence=_lastRefresh.AddSeconds(interval);if(cadence<_nextRefresh)_nextRefresh=cadence;
        if(now>=_nextRefresh&&now>=_pendingUntil)
        {
            _lastRefresh=now;_nextRefresh=now.AddSeconds(interval);_pendingRevision=auction.Revision;_pendingUntil=now.AddSeconds(10);
            return new(CommandKind.RefreshAuction,s.SessionId,s.MapId,null,null,AuctionPage:20,Ore:0,Gas:0,Crystal:0,ClientRequestId:Guid.NewGuid().ToString("N"));
        }
        if(!config.Enabled){Status=auction.Ready?"Müzayede izleniyor; otomatik teklif kapalı.":auction.Detail;return null;}
        if(!running){Status="Otomatik teklif duraklatıldı; takip sürüyor.";return null;}
        if(_pendingUntil!=default){Status="Teklif öncesinde yenileme yanıtı bekleniyor.";return null;}
        if(!_healthy)return null;
        if(!auction.Ready||!auction.CanBid){Status=auction.Detail;return null;}
        if(!Fresh(auction.ReceivedAt,now)){Status="Teklif öncesinde güncel müzayede yanıtı bekleniyor.";return null;}
        if(string.IsNullOrWhiteSpace(s.PlayerId)||s.PlayerId!=auction.PlayerId||string.IsNullOrWhiteSpace(auction.ServerId))
        {Status="Müzayede hesap/sunucu kimliği doğrulanmadı.";return null;}
        if(_blockedSessions.Contains(s.SessionId)){Status="Belirsiz teklif yanıtı; bu oturumda otomatik teklif engellendi.";return null;}
        // Bid evaluation runs at most every 250 ms, which limits lock-file opens and ledger
        // reloads.
        if(now<_nextBidDecision)return null;
        _nextBidDecision=now.AddMilliseconds(250);
        // The lock stays held until the method returns, covering reload, duplicate check, append
        // and persist, so no other instance can reserve the same round in between.
        using var transaction=OpenTransaction();if(transaction is null)return null;if(!Reload())return null;
        Status="Otomatik teklif: bitiş zamanı bekleniyor.";
        // Rules are tried in configured order, and the first one that passes every check returns
        // its bid, so each call sends at most one bid.
        foreach(var rule in config.Rules.Where(r=>r.Enabled))
        {
            var item=auction.Items.FirstOrDefault(i=>i.Id==rule.ItemId&&i.Duration==rule.Duration);if(item is null)continue;
            double remaining=Remaining(item,auction.ReceivedAt,now);if(remaining<=0||remaining>rule.SecondsBeforeEnd)continue;
            if(!item.RoundVerified||string.IsNullOrWhiteSpace(item.RoundId)){Status=rule.Name+": müzayede turu doğrulanmadı.";continue;}
            if(item.CurrencyKind!=rule.CurrencyKind||item.CurrencyItemId!=rule.CurrencyItemId){Status=rule.Name+": teklif para birimi değişti.";continue;}
            // Any ledger entry for this player, server, item, duration and round blocks a repeat,
            // whatever its status, as does the server's own HasAlreadyBid flag.
            if(_entries.Any(e=>e.PlayerId==auction.PlayerId&&e.ServerId==auction.ServerId&&e.ItemId==item.Id&&e.Duration==item.Duration&&e.RoundId==item.RoundId)||item.HasAlreadyBid){Status=rule.Name+": bu turda teklif var; tekrar verilmeyecek.";continue;}
            if(rule.Amount<=0||rule.Amount<item.MinimumBid||rule.Amount>auction.MaxBidAmount){Status=rule.Name+": tutar minimum/native sınırına uygun değil.";continue;}
            var budget=config.Budgets.FirstOrDefault(b=>b.CurrencyKind==rule.CurrencyKind&&b.CurrencyItemId==rule.CurrencyItemId);
            var balance=s.InventoryBalances.FirstOrDefault(b=>b.Kind==rule.CurrencyKind&&b.ItemId==rule.CurrencyItemId);
            var sameAccountCurrency=_entries.Where(e=>e.PlayerId==auction.PlayerId&&e.ServerId==auction.ServerId&&e.CurrencyKind==rule.CurrencyKind&&e.CurrencyItemId==rule.CurrencyItemId);
            // Starts from the inventory balance and subtracts each held amount, flooring at zero;
            // a balance of 1000 with holds of 300 and 800 gives 700 and then 0.
            long available=balance?.Amount??0;
            foreach(var held in sameAccountCurrency.Where(e=>e.Status is "Reserved"or"DispatchedUnconfirmed"or"Unknown"))
                available=held.Amount>available?0:available-held.Amount;
            // With 700 available, a 500 bid and a reserve of 250, only 200 would remain, so the
            // rule is skipped.
            if(budget is null||budget.DailyLimit<=0||budget.RoundLimit<=0||balance is null||available<rule.Amount||budget.Reserve>available-rule.Amount){Status=rule.Name+": bütçe veya korunacak bakiye yetersiz.";continue;}
            // The daily window uses the UTC date; the round window matches duration and round id
            // across all items, and entries count whatever their status.
            if(!Fits(sameAccountCurrency.Where(e=>e.At.UtcDateTime.Date==now.UtcDateTime.Date),budget.DailyLimit,rule.Amount)||!Fits(sameAccountCurrency.Where(e=>e.Duration==item.Duration&&e.RoundId==item.RoundId),budget.RoundLimit,rule.Amount)){Status=rule.Name+": günlük/tur bütçesi doldu.";continue;}
            // The entry's RequestId becomes the command's ClientRequestId, which later status
            // updates and receipts match on.
            var entry=new AuctionLedgerEntry{RequestId=Guid.NewGuid().ToString("N"),PlayerId=auction.PlayerId,ServerId=auction.ServerId,ItemId=item.Id,Duration=item.Duration,RoundId=item.RoundId,Amount=rule.Amount,CurrencyKind=rule.CurrencyKind,CurrencyItemId=rule.CurrencyItemId,At=now};_entries.Add(entry);
            // If the ledger cannot be written, no bid command is returned.
            try{Persist();}catch(Exception e) when(e is IOException or UnauthorizedAccessException){_healthy=false;Status="Teklif defteri yazılamadı; teklif gönderilmedi: "+e.Message;return null;}
            Status=$"{rule.Name}: {rule.Amount:N0} teklif ayrıldı; sunucu sonucu bekleniyor.";
            return new(CommandKind.PlaceAuctionBid,s.SessionId,s.MapId,null,null,AuctionPage:20,Ore:0,Gas:0,Crystal:0,ClientRequestId:entry.RequestId,AuctionItemId:item.Id,AuctionDuration:item.Duration,BidAmount:rule.Amount,AuctionRoundId:item.RoundId);
        }
        return null;
    }
    /// <summary>
    /// Prefers the absolute end time; otherwise it ages the sampled countdown, so 40 s sampled 2.5
    /// s ago gives 37.5, and zero or less means the auction has ended.
    /// </summary>
    private static double Remaining(AuctionItem item,DateTimeOffset sampleAt,DateTimeOffset now)
    {
        if(item.EndAt is {} at)return (at-now).TotalSeconds;
        return item.RemainingSeconds-Math.Max(0,(now-sampleAt).TotalSeconds);
    }
    /// <summary>
    /// With a limit of 1000, an amount of 400 and earlier entries of 300 and 200, the remaining
    /// room goes 600, 300, 100, so the bid fits; one more earlier entry of 200 would not.
    /// </summary>
    private static bool Fits(IEnumerable<AuctionLedgerEntry> entries,long limit,long amount)
    {if(amount>limit)return false;long avail=limit-amount;foreach(var e in entries){if(e.Amount>avail)return false;avail-=e.Amount;}return true;}
    public void CommandAccepted(GameCommand command){lock(_sync) if(command.Kind==CommandKind.PlaceAuctionBid)UpdateEntry(command,"DispatchedUnconfirmed");}
    public void CommandFailed(GameCommand command,string reason){lock(_sync)CommandFailedCore(command,reason);}
    private void CommandFailedCore(GameCommand command,string reason)
    {
        if(command.Kind==CommandKind.RefreshAuction){Status="Müzayede okunamadı: "+reason;return;}
        if(command.Kind!=CommandKind.PlaceAuctionBid)return;
        // Unknown entries still count as held balance and as an existing bid for the round.
        _blockedSessions.Add(command.SessionId);UpdateEntry(command,"Unknown");Status="Teklif sonucu belirsiz; tekrar gönderilmeyecek: "+reason;
    }
    private void UpdateEntry(GameCommand command,string status)
    {
        using var transaction=OpenTransaction();
        // When the lock or reload fails here, the status change cannot be recorded, so bidding is
        // stopped.
        if(transaction is null||!Reload()){_healthy=false;return;}
        int i=_entries.FindIndex(e=>e.RequestId==command.ClientRequestId);if(i<0)return;
        _entries[i]=_entries[i] with{Status=status};
        try{Persist();}catch(Exception e) when(e is IOException or UnauthorizedAccessException){_healthy=false;Status="Teklif defteri güncellenemedi: "+e.Message;}
    }
    private void ObserveReceipts(AuctionSnapshot auction,DateTimeOffset now)
    {
        // Only final Accepted or Rejected receipts for this account and server, and none stamped
        // after now.
        var receipts=auction.Receipts.Where(r=>r.Status is "Accepted" or "Rejected"&&r.PlayerId==auction.PlayerId&&r.ServerId==auction.ServerId&&r.ObservedAt<=now).ToArray();
        // Checks without the lock first and takes the lock and reloads only when some matching
        // entry actually needs a change.
        if(!receipts.Any(r=>_entries.Any(e=>ReceiptMatches(e,r)&&e.Status!=r.Status)))return;
        using var transaction=OpenTransaction();if(transaction is null||!Reload())return;bool changed=false;
        foreach(var receipt in receipts)
        {
            int i=_entries.FindIndex(e=>ReceiptMatches(e,receipt));if(i<0||_entries[i].Status==receipt.Status)continue;
            _entries[i]=_entries[i] with{Status=receipt.Status};changed=true;
        }
        if(changed)try{Persist();}catch(Exception e) when(e is IOException or UnauthorizedAccessException){_healthy=false;Status="Sunucu sonucu deftere yazılamadı: "+e.Message;}
    }
    /// <summary>
    /// Every identifying field and the amount must agree, and the receipt must not predate the
    /// entry.
    /// </summary>
    private static bool ReceiptMatches(AuctionLedgerEntry entry,AuctionBidReceipt receipt)=>entry.RequestId==receipt.RequestId&&entry.PlayerId==receipt.PlayerId&&entry.ServerId==receipt.ServerId&&entry.ItemId==receipt.AuctionItemId&&entry.Duration==receipt.AuctionDuration&&entry.RoundId==receipt.RoundId&&entry.Amount==receipt.BidAmount&&receipt.ObservedAt>=entry.At;
    private FileStream? OpenTransaction()
    {
        // An IOException here is taken to mean another instance holds the lock, so the caller
        // waits without clearing _healthy.
        try{Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);return new FileStream(_path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
        catch(IOException){Status="Teklif defteri başka hesapta kullanılıyor; bekleniyor.";return null;}
        catch(UnauthorizedAccessException e){_healthy=false;Status="Teklif defteri açılamadı: "+e.Message;return null;}
    }
    private bool Reload()
    {
        try
        {
            // A missing file leaves the in-memory entries as they are.
            if(!File.Exists(_path))return true;
            var loaded=JsonSerializer.Deserialize<List<AuctionLedgerEntry>>(File.ReadAllText(_path),Wire.Json)??throw new InvalidDataException("Boş teklif defteri.");
            if(loaded.Any(e=>e is null||string.IsNullOrWhiteSpace(e.RequestId)||string.IsNullOrWhiteSpace(e.PlayerId)||string.IsNullOrWhiteSpace(e.ServerId)||string.IsNullOrWhiteSpace(e.RoundId)||e.ItemId<=0||e.Amount<=0||!Enum.IsDefined(e.Duration)||string.IsNullOrWhiteSpace(e.CurrencyKind)||e.CurrencyItemId<0)||loaded.Select(e=>e.RequestId).Distinct().Count()!=loaded.Count)throw new InvalidDataException("Geçersiz teklif defteri.");
            // Replaces the in-memory list with the file's contents, so entries written by other
            // instances are seen.
            _entries.Clear();_entries.AddRange(loaded);return true;
        }catch(Exception e)when(e is IOException or InvalidDataException or UnauthorizedAccessException or JsonException){_healthy=false;Status="Teklif defteri okunamadı; teklif engellendi: "+e.Message;return false;}
    }
}
