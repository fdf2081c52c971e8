/*
 * Runs a background thread that repeatedly finds Phone Link, bank and notification windows on the
 * desktop, reads their text through a PhoneLinkReader, and passes matching texts to a presence
 * ledger that decides which ones raise events. Start, Stop and Dispose coordinate with that loop
 * through the _lifecycle lock, the _enabled gate, the _wakeUp event and a run version counter.
 * Each pass captures the version and stops work once CanScan reports it stale. Previously seen
 * hashes come from ConfigureStore, which must run before Start, or from LoadSeenHashes. Health is
 * reported through ReadStatus, PhoneConnected, OnPhoneLinkStatusChanged and an optional
 * size-capped log file.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using DaltaVo.Models;

namespace DaltaVo.Services;

/// <summary>
/// Фоновый мониторинг Phone Link — обнаружение донат-уведомлений.
/// </summary>
public class MonitorService : IDisposable
{
    /// <summary>
    /// Accumulates every hash loaded so far; the whole set is re-imported whenever hashes are added
    /// or the ledger is replaced, so a new ledger still knows earlier hashes.
    /// </summary>
    private readonly HashSet<string> _seenHashes = [];
    /// <summary>
    /// Starts with a null base path until ConfigureStore swaps in a ledger rooted at the store
    /// directory; Observe decides admission and CompleteScan receives each full pass's hashes.
    /// </summary>
    private NotificationPresenceLedger _presence = new(null);
    /// <summary>
    /// Guards the run flags, _activeRead, ledger calls and wait-handle disposal, so Stop or Dispose
    /// cannot interleave with a read being registered or a notification being admitted.
    /// </summary>
    private readonly object _lifecycle = new();
    /// <summary>
    /// Set by Start and reset by Stop; the loop blocks on it, so a stopped monitor keeps its thread
    /// but does no polling.
    /// </summary>
    private readonly ManualResetEventSlim _enabled = new(false);
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Cuts the sleep between passes short after Start, Stop, Dispose or a change of poll interval.
    /// </summary>
    private readonly AutoResetEvent _wakeUp = new(false);
    /// <summary>
    /// Caches lowercase process names by pid; cleared every ProcessCacheMs and at each new run so a
    /// reused pid does not keep a stale name for long.
    /// </summary>
    private readonly Dictionary<uint, string> _processNames = [];
    private readonly PhoneLinkReader _reader = new(null, null);
    private volatile string _readerWarning = "";
    /// <summary>
    /// Maps a window handle to a TickCount64 deadline; a window whose read threw is skipped until
    /// then.
    /// </summary>
    private readonly Dictionary<nint, long> _retryWindows = [];
    private int _pollIntervalMs = 1500;

    private volatile bool _isRunning;
    private Thread? _monitorThread;
    /// <summary>
    /// Incremented by Start, Stop and Dispose; any work holding an older value abandons itself via
    /// CanScan.
    /// </summary>
    private int _runVersion;
    private bool _disposed;
    private long _nextProcessRefresh;
    private long _nextScanLog;
    private long _lastNotificationTicks;
    /// <summary>
    /// Token source of the read in progress, kept so Stop and Dispose can cancel a read mid-flight.
    /// </summary>
    private CancellationTokenSource? _activeRead;
    private long _lastScanTicks;
    /// <summary>
    /// Wait used when Phone Link is not running or a pass was skipped.
    /// </summary>
    private const int DisconnectedPollMs = 2500;
    /// <summary>
    /// Wait used when PreferAndroid returns true, in which case no window is scanned at all.
    /// </summary>
    private const int DirectConnectionPollMs = 4000;
    private const int PhoneDiscoveryMs = 4000;
    private const int ProcessCacheMs = 5000;
    private volatile bool _phoneConnected;
    private string? _logPath;

    /// <summary>
    /// Matched as substrings of lowercase process names, and also of lowercase titles through
    /// ContainsAny.
    /// </summary>
    private static readonly string[] PhoneLinkProcs =
        ["phoneexperiencehost", "yourphone", "link2windows"];
    private static readonly string[] PhoneLinkTitles =
        ["phone link", "связь с телефоном", "телефонмен байланыс", "your phone", "phone experience", "link to windows"];
    private static readonly string[] ToastClasses =
        ["windows.ui.core.corewindow", "toastgeneric", "shelltoastnotificationhandler", "xamlexplorerhost", "windows.ui.input", "notificationcenter"];
    /// <summary>
    /// The hash set of the scan in progress, filled by TryProcess; null between scans so stray
    /// calls record nothing.
    /// </summary>
    private HashSet<string>? _scanObserved;

    private delegate bool EnumWindowsProc(nint hwnd, nint lp);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc fn, nint lp);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    /// <summary>
    /// A pending warning takes precedence; otherwise reports the local time of the last pass in
    /// which at least one window was read completely.
    /// </summary>
    public string ReadStatus
    {
        get
        {
            if (_readerWarning.Length > 0) return _readerWarning;
            var last = Interlocked.Read(ref _lastScanTicks);
            return last > 0
                ? $"Окно Phone Link прочитано в {new DateTime(last, DateTimeKind.Utc).ToLocalTime():HH:mm:ss}"
                : "Ожидаем доступное окно уведомлений Phone Link.";
        }
    }

    public event Action<string>? OnDonationDetected;
    public event Action<string, string>? OnNotificationDetected;
    public Func<bool>? PreferAndroid { get; set; }
    public Func<string, bool>? NotificationFilter { get; set; }

    /// <summary>Localised Android/Phone Link window identification supplied by the shell.</summary>
    public Func<string, bool>? BankWindowFilter { get; set; }
    public int PollIntervalMs
    {
        get => Volatile.Read(ref _pollIntervalMs);
        set
        {
            // Values are clamped to 750–3000 ms, so 100 becomes 750 and 5000 becomes 3000; waking
            // the loop makes the new interval apply without waiting out the old sleep.
            Volatile.Write(ref _pollIntervalMs, Math.Clamp(value, 750, 3000));
            lock (_lifecycle) if (!_disposed) _wakeUp.Set();
        }
    }
    public DateTime? LastNotificationUtc { get { var ticks = Interlocked.Read(ref _lastNotificationTicks); return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : null; } }
    public event Action<bool>? OnPhoneLinkStatusChanged;

    public bool PhoneConnected => _phoneConnected;
    /// <summary>
    /// Merges the given hashes into the accumulated set and re-imports the full set into the
    /// current ledger.
    /// </summary>
    public void LoadSeenHashes(IEnumerable<string> hashes)
    {
        lock (_lifecycle)
        {
            foreach (var hash in hashes) _seenHashes.Add(hash);
            _presence.ImportSeenHashes(_seenHashes);
        }
    }

    /// <summary>
    /// Builds the replacement ledger first and assigns it only after the file's trimmed lines are
    /// merged and imported, so a failure reading seen_hashes.txt leaves the previous ledger in
    /// place.
    /// </summary>
    public void ConfigureStore(string basePath)
    {
        lock (_lifecycle)
        {
            if (_isRunning) throw new InvalidOperationException("Configure the receipt store before starting monitoring.");
            var next = new NotificationPresenceLedger(basePath);
            var path = Path.Combine(basePath, "seen_hashes.txt");
            if (File.Exists(path)) foreach (var line in File.ReadAllLines(path)) _seenHashes.Add(line.Trim());
            next.ImportSeenHashes(_seenHashes);
            _presence = next;
        }
    }

    /// <summary>
    /// The thread is created only once; because the loop ends only on disposal, a later Start after
    /// Stop reuses it by bumping the run version and reopening the gate.
    /// </summary>
    public void Start()
    {
        lock (_lifecycle)
        {
            if (_disposed || _isRunning) return;
            _runVersion++; _isRunning = true;
            if (_monitorThread is null)
            {
                _monitorThread = new Thread(MonitorLoop) { IsBackground = true, Name = "DaltaVo-Monitor", Priority = ThreadPriority.BelowNormal };
                _monitorThread.Start();
            }
            _enabled.Set();
            _wakeUp.Set();
        }
    }
    /// <summary>
    /// Cancels any read in progress and clears the connected flag directly, without raising
    /// OnPhoneLinkStatusChanged; the thread then parks on _enabled.
    /// </summary>
    public void Stop()
    {
        lock (_lifecycle)
        {
            if (_disposed) return;
            _isRunning = false; _runVersion++; _activeRead?.Cancel(); _phoneConnected = false;
            _enabled.Reset();
            _wakeUp.Set();
        }
    }

    /// <summary>
    /// When a monitor thread exists, its finally block disposes the wait handles, so they are not
    /// disposed here while the loop may still be waiting on them.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycle)
        {
            if (_disposed) return;
            _disposed = true; _isRunning = false; _runVersion++; _activeRead?.Cancel(); _lifetime.Cancel(); _wakeUp.Set();
            if (_monitorThread is null) DisposeWaitHandles();
        }
    }

    private void DisposeWaitHandles()
    {
        _enabled.Dispose();
        _wakeUp.Dispose(); _lifetime.Dispose();
    }

    public void SetLogPath(string path)
    {
        _logPath = path;
    }

    private void MonitorLoop()
    {
        Log("🔍 Мониторинг басталды...");
        var nextPhoneProbe = 0L; var observedVersion = -1; var phoneRunning = false;
        try
        {
            while (!_lifetime.IsCancellationRequested)
            {
                // Blocks until monitoring is enabled; cancellation of _lifetime by Dispose ends
                // the loop here.
                try { _enabled.Wait(_lifetime.Token); }
                catch (OperationCanceledException) { return; }
                // Snapshot of the run this pass belongs to; every later check compares against it.
                var run = Volatile.Read(ref _runVersion);
                var wait = DisconnectedPollMs;
                // Cancellation caused by Stop or Dispose is swallowed silently; any other failure
                // sets a retry warning and logs only the exception type.
                try
                {
                    // A stale run skips the sleep and returns straight to the gate, picking up the
                    // new version or blocking if stopped.
                    if (!CanScan(run)) continue;
                    // A new run resets the probe timer and both caches so nothing carries over
                    // from before Stop.
                    if (run != observedVersion) { nextPhoneProbe = 0; _processNames.Clear(); _retryWindows.Clear(); observedVersion = run; }
                    if (PreferAndroid?.Invoke() == true)
                    {
                        nextPhoneProbe = 0;
                        wait = DirectConnectionPollMs;
                    }
                    else
                    {
                        var probe = Environment.TickCount64;
                        // Processes are probed at most every PhoneDiscoveryMs; between probes
                        // phoneRunning keeps its last result.
                        if (probe >= nextPhoneProbe)
                        {
                            phoneRunning = CheckPhoneLinkRunning(run);
                            if (!phoneRunning)
                            {
                                SetPhoneConnected(false, run);
                                _readerWarning = "Откройте «Связь с телефоном» и вкладку уведомлений.";
                            }
                            nextPhoneProbe = probe + PhoneDiscoveryMs;
                        }
                        // If Phone Link is not running, wait stays at DisconnectedPollMs instead
                        // of the configured interval.
                        if (CanScan(run) && phoneRunning)
                        {
                            ScanAllWindows(run);
                            wait = PollIntervalMs;
                        }
                    }
                }
                catch (OperationCanceledException) when (!CanScan(run)) { }
                catch (Exception ex) { _readerWarning = "Не удалось прочитать уведомления. Повторим автоматически."; Log("Scan failed: " + ex.GetType().Name); }
                // Sleeps up to wait milliseconds, returning early when _wakeUp is set.
                _wakeUp.WaitOne(wait);
            }
        }
        finally
        {
            // Reached only after the loop exits on disposal; the reader is released before the
            // wait handles.
            try { _reader.Dispose(); }
            catch (Exception ex) { Log("Reader shutdown: " + ex.GetType().Name); }
            Log("⏹ Мониторинг тоқтатылды.");
            lock (_lifecycle) if (_disposed) DisposeWaitHandles();
        }
    }

    /// <summary>
    /// Checked repeatedly during a pass because Stop or Dispose may run on another thread at any
    /// point.
    /// </summary>
    private bool CanScan(int run) => _isRunning && Volatile.Read(ref _runVersion) == run && !_lifetime.IsCancellationRequested;

    /// <summary>
    /// Raises the event only on an actual change and only for the current run; handlers run on the
    /// monitor thread.
    /// </summary>
    private void SetPhoneConnected(bool connected, int run)
    {
        if (!CanScan(run) || connected == _phoneConnected) return;
        _phoneConnected = connected; OnPhoneLinkStatusChanged?.Invoke(connected);
        Log(connected ? "Phone Link reader available." : "Phone Link reader unavailable.");
    }

    /// <summary>
    /// Returns true at the first listed process name that has a running instance; enumeration
    /// errors are swallowed and yield false.
    /// </summary>
    private bool CheckPhoneLinkRunning(int run)
    {
        var found = false;
        try
        {
            foreach (var n in PhoneLinkProcs)
            {
                if (!CanScan(run)) return false;
                var procs = Process.GetProcessesByName(n);
                try { found = procs.Length > 0; }
                finally { foreach (var p in procs) p.Dispose(); }
                if (found) break;
            }
        }
        catch
        {
        }

        return found;
    }

    /// <summary>
    /// Enumerates top-level windows to collect targets, reads each one, feeds texts to TryProcess,
    /// then decides whether the pass was full enough to hand to the ledger and what status to
    /// report.
    /// </summary>
    private void ScanAllWindows(int run)
    {
        var targets = new List<(nint Hwnd, bool PhoneLinkWindow)>();
        var complete = true;
        var visibleNotificationSource = false;

        var now = Environment.TickCount64;
        if (now >= _nextProcessRefresh)
        {
            _processNames.Clear();
            _nextProcessRefresh = now + ProcessCacheMs;
        }

        // Returning false from the callback stops enumeration, making EnumWindows return false,
        // which later blocks CompleteScan.
        var enumerated = EnumWindows((hwnd, _) =>
        {
            if (!CanScan(run)) return false;
            try
            {
                var sb = new StringBuilder(512); GetWindowText(hwnd, sb, 512);
                var title = sb.ToString(); var lower = title.ToLowerInvariant();
                var cls = new StringBuilder(256); GetClassName(hwnd, cls, 256);
                var className = cls.ToString().ToLowerInvariant();
                GetWindowThreadProcessId(hwnd, out var pid);
                // Failed pid lookups leave proc empty and are not cached, so they are retried for
                // the next window.
                if (!_processNames.TryGetValue(pid, out var proc))
                {
                    proc = "";
                    try { using var p = Process.GetProcessById((int)pid); proc = p.ProcessName.ToLowerInvariant(); } catch { }
                    if (proc.Length > 0) _processNames[pid] = proc;
                }

                var isPhoneLink = ContainsAny(PhoneLinkTitles, lower) || ContainsAny(PhoneLinkProcs, proc);
                var isToast = ContainsAny(ToastClasses, className);
                var isBank = BankWindowFilter?.Invoke(title) ?? (lower.Contains("kaspi") || lower.Contains("каспи"));
                var isEmbeddedNotification = lower.Contains("уведомл") || lower.Contains("notification");
                // A visible, non-minimised notification source is required both for CompleteScan
                // and to clear the warning.
                if ((isPhoneLink || isEmbeddedNotification || proc == "notificationcenter") &&
                    IsWindowVisible(hwnd) && !IsIconic(hwnd))
                    visibleNotificationSource = true;
                // Phone Link and bank windows are read even when hidden; toast or notification
                // windows only when visible. The reader's flag is true only for a visible Phone
                // Link window.
                if (isPhoneLink || isBank || ((isToast || isEmbeddedNotification || proc == "notificationcenter") && IsWindowVisible(hwnd)))
                    targets.Add((hwnd, isPhoneLink && IsWindowVisible(hwnd)));
            }
            catch
            {
                // Any failure on a window marks the pass incomplete so the ledger is not given a
                // partial observed set.
                complete = false; /* skip bad window */
            }

            return true;
        }, IntPtr.Zero);

        // Target counts are logged at most once every 30 seconds.
        if (now >= _nextScanLog) { Log($"[Scan] {targets.Count} терезе"); _nextScanLog = now + 30000; }
        var observed = new HashSet<string>(); _scanObserved = observed;
        var anyRead = false;
        var disconnected = false;
        var communicationFailure = "";
        try
        {
            foreach (var target in targets)
            {
            if (!CanScan(run)) { complete = false; break; }
            // Windows still inside their backoff are skipped, which also marks the pass
            // incomplete.
            if (_retryWindows.TryGetValue(target.Hwnd, out var retryUntil) && Environment.TickCount64 < retryUntil) { complete = false; communicationFailure = "Окно Phone Link не отвечает. Сканер восстановится автоматически."; continue; }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            try
            {
                // The CanScan check and registration happen under the lock, so Stop either cancels
                // this read or sees the run stale before it starts.
                lock (_lifecycle) { if (!CanScan(run)) break; _activeRead = cts; }
            var snap = _reader.Read(target.Hwnd, target.PhoneLinkWindow, cts.Token);
                if (!CanScan(run)) { complete = false; break; }
                _retryWindows.Remove(target.Hwnd);
                // Only complete snapshots count as a successful read for ReadStatus and the
                // connection flag.
                if (!snap.Complete) { complete = false; communicationFailure = "Часть окна недоступна. Откройте вкладку уведомлений в Phone Link."; } else anyRead = true;
                disconnected |= snap.Disconnected;
                // Texts from a snapshot reporting disconnection are not processed.
                if (snap.Disconnected) continue;
                foreach (var txt in snap.Texts) TryProcess(txt, run);
            }
            catch (OperationCanceledException) when (!CanScan(run)) { complete = false; break; }
            catch (Exception ex)
            {
                // A failed window is backed off for 20 seconds.
                complete = false; _retryWindows[target.Hwnd] = Environment.TickCount64 + 20000;
                communicationFailure = ex is TimeoutException ? "Окно Phone Link не отвечает. Сканер восстановится автоматически." : "Чтение уведомлений прервано. Повторим автоматически; проверьте журнал DaltaVo.";
                Log("Reader recovery: " + ex.GetType().Name); continue;
            }
            finally { lock (_lifecycle) { if (ReferenceEquals(_activeRead, cts)) _activeRead = null; } }
            }
        // The ledger receives the observed set only from a full pass: enumeration finished, every
        // read complete, no disconnection, a visible source and at least one target.
        lock (_lifecycle) if (enumerated && complete && !disconnected && visibleNotificationSource && targets.Count > 0 && CanScan(run)) _presence.CompleteScan(observed);
            if (CanScan(run))
            {
                if (anyRead) Interlocked.Exchange(ref _lastScanTicks, DateTime.UtcNow.Ticks);
                // Warning priority is disconnection, then communication failure, then missing
                // visible source; an empty string clears it.
                _readerWarning = disconnected ? "Phone Link сообщает об обрыве. Проверьте Bluetooth телефона и разрешение уведомлений." : communicationFailure.Length > 0 ? communicationFailure : !visibleNotificationSource ? "Откройте вкладку уведомлений Phone Link и не сворачивайте её." : "";
                SetPhoneConnected(anyRead && !disconnected, run);
            }
            // Drops backoff entries for handles not enumerated in this pass.
            foreach (var handle in _retryWindows.Keys.Where(handle => !targets.Any(target => target.Hwnd == handle)).ToArray()) _retryWindows.Remove(handle);
        }
        finally { _scanObserved = null; }
    }

    /// <summary>
    /// Collapses whitespace, trims trailing '.', '!' and '…', lowercases, then requires an exact
    /// match; "  Нет   связи... " becomes "нет связи" and matches. Texts over 200 characters never
    /// match.
    /// </summary>
    internal static bool IsDisconnectedStatus(string text)
    {
        if (text.Length > 200) return false;
        var normal = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.', '!', '…').ToLowerInvariant();
        return normal switch
        {
            "нет связи" or "отключено" or "компьютер не подключен" or "проверьте подключение" or "check your connection" or
            "не удается подключиться" or "не удаётся подключиться" or "disconnected from phone" or "no connection" or
            "не подключено" or "connecting" or "ажыратылды" or "автономный" or "подключение" or "байланыс жоқ" or
            "disconnected" or "offline" => true,
            _ => false
        };
    }

    /// <summary>
    /// The hash is recorded in the observed set before the handler check, so texts still count as
    /// present even when no event has subscribers.
    /// </summary>
    private void TryProcess(string txt, int run)
    {
        if (!CanScan(run) || txt.Length < 4 || txt.Length > 32768 || !(NotificationFilter?.Invoke(txt) ?? IsKaspiDonation(txt))) return;
        var hash = ComputeHash(txt);
        _scanObserved?.Add(hash);
        lock (_lifecycle)
        {
            if (!CanScan(run) || (OnNotificationDetected is null && OnDonationDetected is null)) return;
            // The callback invokes OnNotificationDetected with the ledger's id when subscribed,
            // otherwise OnDonationDetected; handlers run under _lifecycle on the monitor thread.
            if (_presence.Observe(hash, id =>
                {
                    if (OnNotificationDetected is not null) { OnNotificationDetected.Invoke(txt, id); return; }
                    OnDonationDetected?.Invoke(txt);
                }))
            {
                Interlocked.Exchange(ref _lastNotificationTicks, DateTime.UtcNow.Ticks);
                Log("Phone Link notification admitted: " + hash);
            }
        }
    }

    /// <summary>
    /// Requires a product keyword plus either a currency marker or a money word; "Kaspi Gold:
    /// Пополнение 5 000 ₸" passes, while "Перевод 500 ₸" fails for lack of a product keyword.
    /// </summary>
    internal static bool IsKaspiDonation(string txt)
    {
        var source = txt.ToLowerInvariant();
        var product = source.Contains("kaspi") || source.Contains("каспи") || source.Contains("gold") ||
                      source.Contains("kaspi банк") || source.Contains("kaspibank");
        // The regex accepts digits followed by a Cyrillic or Latin T as a whole word, such as "500
        // Т".
        var currencyMarker = txt.Contains('₸') || Regex.IsMatch(txt, @"\d+\s*[ТT]\b") || source.Contains(" тг") ||
                             source.Contains("kzt") || source.Contains("тенге");
        var money = source.Contains("пополнение") || source.Contains("толықтыру") || source.Contains("перевод") ||
                    source.Contains("поступление") || source.Contains("аударма") || source.Contains("сомасы") ||
                    source.Contains("сумма") || source.Contains("зачислен") || source.Contains("received") ||
                    source.Contains("transfer") || source.Contains("payment") || source.Contains("деньги") ||
                    source.Contains("ақша");
        return product && (currencyMarker || money);
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test; callers lowercase the value first.
    /// </summary>
    private static bool ContainsAny(string[] arr, string val)
    {
        foreach (var a in arr)
            if (val.Contains(a))
                return true;

        return false;
    }

    /// <summary>
    /// Lowercase hex of the MD5 of the UTF-8 text, 32 characters; identical texts always produce
    /// the same key.
    /// </summary>
    private static string ComputeHash(string input)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLower();
    }

    /// <summary>
    /// Always writes to the console; the file write rotates a log over 2,000,000 bytes to a ".1"
    /// file, replacing any older one, and file errors are ignored.
    /// </summary>
    private void Log(string msg)
    {
        Console.WriteLine(msg);
        if (_logPath is null) return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_logPath))!);
            if (File.Exists(_logPath) && new FileInfo(_logPath).Length > 2_000_000) File.Move(_logPath, _logPath + ".1", true);
            File.AppendAllText(_logPath, $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}"); } catch { }
    }
}
