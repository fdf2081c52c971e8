/*
 * Keeps a persisted, deduplicated queue of incoming donations, as raw notification text or
 * structured records, and processes them one at a time on a background worker. Every change is
 * written to notification_queue.json before the in-memory queue changes, so the file and memory
 * stay in step. Entries tagged with a relay account go to the attached relay delegate. Other
 * entries go to DonationService, are raised through OnDonationProcessed, and are followed by a
 * playback wait. Pause/Resume hold the worker between items, and ResetPending shares the
 * _processing semaphore with the worker so a reset never splits an item's process-and-remove step.
 */
using System.Linq; using System.Collections.Generic; using System.Data; using System.Diagnostics; using System.Globalization; using System.Net; using System.Net.Http;
using DaltaVo.Models;
using Newtonsoft.Json;

namespace DaltaVo.Services;

public sealed class DonationQueueService:IDisposable {
    /// <summary>
    /// Null RelayAccountId and Donation are left out of the JSON. CapturedAt is stamped when the
    /// object is built, so loaded entries keep their stored value.
    /// </summary>
    public sealed class PendingDonation { public string Id {get;set;} = ""; public string Text {get;set;} = ""; [JsonProperty(NullValueHandling =NullValueHandling.Ignore)] public string? RelayAccountId {get;set;} [JsonProperty(NullValueHandling =NullValueHandling.Ignore)] public StructuredDonation? Donation {get;set;} public long CapturedAt {get;set;} = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    public sealed class QueueState { public string InstallationId {get;set;} = ""; public PendingDonation[] Pending {get;set;} = []; public string[] Receipts {get;set;} = []; }
    private readonly DonationService _donationService;
    private readonly string _basePath;
    private string StatePath => Path.Combine(_basePath,"notification_queue.json");
    private readonly object _gate=new();
    /// <summary>
    /// _signal counts the entries the worker may take, one release per queued entry. _processing
    /// admits the worker step or a reset, never both.
    /// </summary>
    private readonly SemaphoreSlim _signal=new(0), _processing=new(1,1);
    private readonly CancellationTokenSource _stop=new();
    private readonly Task _worker;
    private readonly Func<int,CancellationToken,Task> _playbackDelay;
    private readonly Queue<PendingDonation> _queue=new();
    /// <summary>
    /// IDs are only ever added to the receipts, so an accepted ID is refused later even after it
    /// has been processed or reset. _receiptOrder keeps insertion order for saving.
    /// </summary>
    private readonly HashSet<string> _receipts=new();
    private readonly Queue<string> _receiptOrder=new();
    private bool _disposed;
    /// <summary>
    /// Replaced by the persisted ID on load when that ID parses as a 32-digit GUID.
    /// </summary>
    private string _installationId=Guid.NewGuid().ToString("N");
    private Func<string?>? _relayAccount;
    private Func<PendingDonation,CancellationToken,Task>? _relaySend;
    private string? _relayError;
    public string InstallationId=>_installationId;
    public int RelayPending {get{lock(_gate)return _queue.Count(x=>x.RelayAccountId!=null);}}
    public string? RelayError {get{lock(_gate)return _relayError;}}
    public bool HasForeignRelay(string? account){lock(_gate)return _queue.Any(x=>x.RelayAccountId!=null&&x.RelayAccountId!=account);}
    public void AttachRelay(Func<string?> account,Func<PendingDonation,CancellationToken,Task> send){_relayAccount=account;_relaySend=send;}
    /// <summary>
    /// A non-null _resume means paused. _playbackWait lets a reset cut short the current playback
    /// wait, and _resetVersion tells the worker a reset happened.
    /// </summary>
    private TaskCompletionSource<bool>? _resume;
    private CancellationTokenSource? _playbackWait;
    private long _resetVersion;
    public DonationQueueService(DonationService donationService,string basePath,Func<int,CancellationToken,Task>? playbackDelay=null){_donationService=donationService;_basePath=basePath;_playbackDelay=playbackDelay??Task.Delay;
        // Each loaded entry releases _signal once so the worker picks it up. Duplicate receipts in
        // the file are collapsed by the set check.
        if(File.Exists(StatePath)){var state=JsonConvert.DeserializeObject<QueueState>(AtomicFile.ReadAllText(StatePath))??throw new InvalidDataException("Invalid notification queue");if(Guid.TryParseExact(state.InstallationId,"N",out _))_installationId=state.InstallationId;foreach(var item in state.Pending){_queue.Enqueue(item);_signal.Release();}foreach(var receipt in state.Receipts)if(_receipts.Add(receipt))_receiptOrder.Enqueue(receipt);}
        _worker=Task.Run(WorkerAsync);
    }
    /// <summary>
    /// Pausing twice keeps the first task. Asynchronous continuations stop the worker from running
    /// inline inside Resume's lock.
    /// </summary>
    public void Pause(){lock(_gate)_resume??=new(TaskCreationOptions.RunContinuationsAsynchronously);}
    public void Resume(){lock(_gate){_resume?.TrySetResult(true);_resume=null;}}
    public void ResetPending(Action resetState){
        // Blocks until the worker has finished any item it peeked, because it holds _processing
        // from peek through dequeue.
        _processing.Wait();
        try{
            lock(_gate){
                ObjectDisposedException.ThrowIf(_disposed,this);
                // Bumping the version makes the worker skip the playback wait for an item it took
                // before this reset.
                ++_resetVersion;
                _playbackWait?.Cancel();
                // Only relay entries survive. Saving first means a failed write throws before
                // memory changes and before resetState runs.
                var retained=_queue.Where(x=>x.RelayAccountId!=null).ToArray();
                Save(retained,_receiptOrder);
                _queue.Clear();
                foreach(var item in retained)_queue.Enqueue(item);
                // Drains the signal and then re-releases it once per retained entry. Example: 5
                // queued with 2 relay leaves a count of 2.
                while(_signal.Wait(0)){}
                if(retained.Length>0)_signal.Release(retained.Length);
                resetState();
            }
        }finally{_processing.Release();NotifyCount();}
    }
    public event Action<ChatItem>? OnDonationProcessed;
    public event Action<int>? OnQueueCountChanged;
    public void Enqueue(string text)=>Enqueue(text,null);
    /// <summary>
    /// Returns false when the ID already has a receipt. A missing ID gets a fresh GUID, so plain
    /// text is never treated as a duplicate.
    /// </summary>
    public bool Enqueue(string text,string? notificationId){
        if(string.IsNullOrWhiteSpace(text)||text.Length>32768)throw new ArgumentException("Invalid notification text.");
        var stableId=string.IsNullOrWhiteSpace(notificationId)?Guid.NewGuid().ToString("N"):notificationId;
        if(stableId.Length>256)throw new ArgumentException("Invalid notification ID.");
        return EnqueueEntry(new(){Id=stableId,Text=text});
    }
    public bool Enqueue(StructuredDonation donation,string notificationId){
        ArgumentNullException.ThrowIfNull(donation);
        if(donation.AmountMinor<=0||donation.AmountMinor>KaspiIosParser.MaxAmountMinor||donation.Name==null||donation.Comment==null||donation.Name.Length>200||donation.Comment.Length>8000||
            string.IsNullOrWhiteSpace(notificationId)||notificationId.Length>256)throw new ArgumentException("Invalid structured donation.");
        // Stores a copy, so later changes to the caller's object do not reach the queue.
        return EnqueueEntry(new(){Id=notificationId,Donation=new(){Name=donation.Name,Comment=donation.Comment,AmountMinor=donation.AmountMinor,Currency=donation.Currency,BankId=donation.BankId,Source=donation.Source,SourceIsNotification=donation.SourceIsNotification}});
    }
    private bool EnqueueEntry(PendingDonation entry){
        var stableId=entry.Id;
        lock(_gate){
            ObjectDisposedException.ThrowIf(_disposed,this);
            if(_receipts.Contains(stableId))return false;
            // Refuses new entries at 10,000 pending by throwing IOException.
            if(_queue.Count>=10000)throw new IOException("Очередь заполнена (10 000). Восстановите передачу перед продолжением.");
            // The relay account is taken at enqueue time. It is only set for raw text or KZT
            // donations that did not come from daltavo_cloud.
            if(entry.Donation?.Source!="daltavo_cloud"&&(entry.Donation==null||entry.Donation.Currency=="KZT"))entry.RelayAccountId=_relayAccount?.Invoke();
            if(entry.RelayAccountId!=null){
                // Raw text bound for the relay is parsed into a Kaspi record. Amount is scaled to
                // minor units, for example 1500.5 gives 150050.
                if(entry.Donation==null){var parsed=KaspiNotificationParser.Parse(entry.Text);entry.Donation=new(){Name=parsed.Name,Comment=parsed.Comment,AmountMinor=(long)(parsed.Amount*100),BankId="kaspi",Source="desktop"};}
                var checkedDonation=entry.Donation;var valid=checkedDonation.Currency=="KZT"&&checkedDonation.Name.Length<=200&&checkedDonation.Comment.Length<=8000&&(checkedDonation.BankId is null or "kaspi" or "halyk" or "freedom" or "bcc");
                if(!valid)throw new ArgumentException("Уведомление не соответствует формату облачной передачи.");
            }
            // Persist first: if the write throws, the entry is neither queued nor receipted.
            Save(_queue.Append(entry),_receiptOrder.Append(stableId));
            _queue.Enqueue(entry);_receipts.Add(stableId);_receiptOrder.Enqueue(stableId);_signal.Release();
        }
        NotifyCount();return true;
    }
    private async Task WorkerAsync(){
        try{while(true){
            // One wait per entry, matching the releases in EnqueueEntry, the constructor and
            // ResetPending.
            await _signal.WaitAsync(_stop.Token);
            // Loops because Pause may be called again right after Resume.
            while(true)
            {
                Task? resume;
                lock(_gate)resume=_resume?.Task;
                if(resume==null)break;
                await resume.WaitAsync(_stop.Token);
            }
            ChatItem? item=null;long itemReset=-1;
            await _processing.WaitAsync(_stop.Token);
            try
            {
                PendingDonation entry;long resetVersion;
                // Peek, not dequeue: the entry stays at the head until its removal is saved. An
                // empty queue after a reset skips the turn, and finally still releases
                // _processing.
                lock(_gate){if(_queue.Count==0)continue;entry=_queue.Peek();resetVersion=_resetVersion;}
                // An ArgumentException from local processing is logged and the entry falls through
                // to removal. Any other failure leaves it at the head and retries it.
                try{
                    if(entry.RelayAccountId != null)
                    {
                        // An unattached relay becomes an IOException, which leads to a retry.
                        var relaySend=_relaySend??throw new IOException("Передача в облако ещё не готова.");
                        await relaySend(entry,_stop.Token);
                        lock(_gate)_relayError=null;
                    }
                    else item=entry.Donation!=null?_donationService.ProcessDonationQueued(entry.Donation,entry.Id):_donationService.ProcessDonationQueued(entry.Text,entry.Id);
                }
                catch(ArgumentException ex) when(entry.RelayAccountId==null){AppLog.Error("invalid-notification",ex);}
                catch(Exception ex){
                    // Turns a failure caused by shutdown into cancellation, so the outer handler
                    // exits quietly.
                    if(_stop.IsCancellationRequested)throw new OperationCanceledException(_stop.Token);
                    if(entry.RelayAccountId != null)lock(_gate)_relayError="Отправка не подтверждена. Донат сохранён; проверяем связь и доступ к аккаунту.";
                    // For relay failures only the exception type name is logged.
                    AppLog.Error("donation-retry",entry.RelayAccountId==null?ex:new IOException(ex.GetType().Name));
                    // Waits 2 s for local entries or 5 s for relay entries. Re-releasing the
                    // signal brings the worker back to the same head entry.
                    await Task.Delay(entry.RelayAccountId==null?2000:5000,_stop.Token);
                    _signal.Release();continue;
                }
                // Removal is retried every second until the save succeeds, so a processed entry is
                // not lost from disk while it is still in memory.
                while(true){
                    try{
                        lock(_gate){Save(_queue.Skip(1),_receiptOrder);_queue.Dequeue();}
                        break;
                    }catch(Exception ex){AppLog.Error("queue-save",ex);await Task.Delay(1000,_stop.Token);}
                }
                itemReset=resetVersion;
                // Handler exceptions are logged so they cannot stop the worker.
                if(item!=null){try{OnDonationProcessed?.Invoke(item);}catch(Exception ex){AppLog.Error("donation-ui",ex);}}
            }
            finally{_processing.Release();}
            NotifyCount();
            if(item!=null){
                var delay=GetAnimationWaitMs();
                // Example: displayTime 8 gives 10000 ms, and a 9000 ms speech raises the wait to
                // 11000 ms.
                delay=Math.Max(delay,_donationService.LastSpeechDurationMs+2000);
                using var itemWait=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // Skips the wait if a reset came after the item was peeked. Otherwise it registers
                // the token so ResetPending can cancel it.
                lock(_gate){if(itemReset!=_resetVersion)continue;_playbackWait=itemWait;}
                // A cancel from a reset ends only this wait. A stop cancel propagates and ends the
                // worker.
                try{await _playbackDelay(delay,itemWait.Token);}
                catch(OperationCanceledException)when(!_stop.IsCancellationRequested&&itemWait.IsCancellationRequested){}
                finally{lock(_gate)if(ReferenceEquals(_playbackWait,itemWait))_playbackWait=null;}
                item=null;
            }
        }}catch(OperationCanceledException) when(_stop.IsCancellationRequested){}
        catch(Exception ex){AppLog.Error("queue-worker",ex);}
    }
    /// <summary>
    /// Writes the whole state as one snapshot through AtomicFile.
    /// </summary>
    private void Save(IEnumerable<PendingDonation> pending,IEnumerable<string> receipts){ AtomicFile.WriteAllText(StatePath,JsonConvert.SerializeObject(new QueueState{InstallationId=_installationId,Pending=pending.ToArray(),Receipts=receipts.ToArray()}));}
    private void NotifyCount(){try{var count=QueueCount;OnQueueCountChanged?.Invoke(count);}catch(Exception ex){AppLog.Error("queue-ui",ex);}}
    /// <summary>
    /// Reads donation.displayTime on each call, clamps it to 1–120 s and adds 2 s. For example, 0.5
    /// becomes 3000 ms. A missing file or value gives 10000 ms, and so does any error.
    /// </summary>
    private int GetAnimationWaitMs(){ try{
        var designPath=Path.Combine(_basePath,"widget_design.json");
        double seconds=8.0;
        if(File.Exists(designPath)){var design=Newtonsoft.Json.Linq.JObject.Parse(AtomicFile.ReadAllText(designPath));seconds=(double?)design["donation"]?["displayTime"]??8.0;}
        return (int)((Math.Clamp(seconds,1.0,120.0)+2.0)*1000);
    }catch(Exception ex){AppLog.Error("queue-duration",ex);return 10000;} }
    public int QueueCount { get { lock(_gate)return _queue.Count; } }
    /// <summary>
    /// Only the first call cancels. It does not wait for the worker; StopAsync does.
    /// </summary>
    public void Dispose(){lock(_gate){if(_disposed)return;_disposed=true;}_stop.Cancel();}
    public async Task StopAsync(){Dispose();await _worker;}
}
