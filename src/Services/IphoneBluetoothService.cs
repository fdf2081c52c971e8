/*
 * Runs a background loop that connects to a paired iPhone through an IAncsConnector, queues the
 * notification events it pushes, reads the fields of bank notifications and passes them to
 * BankIntegrationService.Receive. StartAsync, ReconnectAsync, StopAsync and DisposeAsync all take
 * the same semaphore, and each one cancels and awaits the running worker before changing anything.
 * Status is an immutable record that is swapped whole with Volatile and announced through Changed.
 * When a connection fails or drops, the loop reconnects with a capped exponential backoff.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace DaltaVo.Services;

public sealed class IphoneBluetoothService : IAsyncDisposable
{
    private readonly BankIntegrationService _banks;
    private readonly IAncsConnector _connector;
    /// <summary>
    /// _settle is the pause before a notification's fields are read, and _reconnect is the base
    /// delay for backoff.
    /// </summary>
    private readonly TimeSpan _settle, _reconnect;
    /// <summary>
    /// Serializes lifecycle calls so that two workers never run at the same time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private IphoneBluetoothStatus _status = new(false, false, "Bluetooth · приём на паузе");
    private CancellationTokenSource? _lifetime;
    private Task? _worker;
    private bool _disposed;

    public IphoneBluetoothStatus Status => Volatile.Read(ref _status);
    public event Action? Changed;

    public IphoneBluetoothService(BankIntegrationService banks) : this(banks, new WindowsAncsConnector(), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(2)) { }

    internal IphoneBluetoothService(BankIntegrationService banks, IAncsConnector connector, TimeSpan settle, TimeSpan reconnect)
    { _banks = banks; _connector = connector; _settle = settle; _reconnect = reconnect; }
    public static Task<IReadOnlyList<PairedBluetoothPhone>> FindPairedAsync(CancellationToken token) => WindowsAncsConnector.FindPairedAsync(token);
    public static Task<BluetoothProbeResult> ProbeAsync(string deviceId, CancellationToken token) => ProbeAsync(new WindowsAncsConnector(), deviceId, token);

    /// <summary>
    /// Connects once with a callback that discards events, then checks the link. Any failure other
    /// than caller cancellation is turned into a classified issue with an explanation, not thrown.
    /// </summary>
    internal static async Task<BluetoothProbeResult> ProbeAsync(IAncsConnector connector, string deviceId, CancellationToken token)
    {
        if (!ValidDeviceId(deviceId)) return new(false, BluetoothIssue.DeviceUnavailable, "Выберите сопряжённый iPhone.");
        try
        {
            using var link = await connector.ConnectAsync(deviceId, _ => { }, token);
            token.ThrowIfCancellationRequested(); link.CheckConnection();
            return new(true, BluetoothIssue.None, "iPhone доступен, обмен уведомлениями разрешён. Сохраните настройки и запустите приём. Распознавание банка проверяется новым уведомлением.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) { var issue = BluetoothDiagnostics.Classify(ex); return new(false, issue, BluetoothDiagnostics.Explain(issue)) { DiagnosticStep = (ex as AncsConnectionException)?.Step ?? "" }; }
    }

    /// <summary>
    /// Rejects null, blank, control characters and ids over 2048 characters, for example an id
    /// containing a newline.
    /// </summary>
    public static bool ValidDeviceId(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 2048 && !value.Any(char.IsControl);

    /// <summary>
    /// Record equality skips publishing when nothing changed. Handler exceptions are swallowed so a
    /// subscriber cannot break the worker.
    /// </summary>
    private void Publish(IphoneBluetoothStatus next) { if (Status == next) return; Volatile.Write(ref _status, next); try { Changed?.Invoke(); } catch { } }
    private void SetStatus(bool running, bool connected, string message, BluetoothIssue issue = BluetoothIssue.None) => Publish(Status with { Running = running, Connected = connected, Message = message, Issue = issue });
    public Task StartAsync(string deviceId) => RestartAsync(deviceId, true);
    public Task ReconnectAsync(string deviceId) => RestartAsync(deviceId, false);

    private async Task RestartAsync(string deviceId, bool clearDiagnostics)
    {
        if (!ValidDeviceId(deviceId)) throw new ArgumentException("Выберите сопряжённый iPhone в настройках подключения.");
        await _lifecycle.WaitAsync();
        try
        {
            // Checked inside the semaphore so a start cannot race past DisposeAsync.
            ObjectDisposedException.ThrowIf(_disposed, this);
            await StopCoreAsync();
            // Start replaces the whole record, so counters, timestamps and the last issue are
            // reset. Reconnect keeps them.
            if (clearDiagnostics) Publish(new IphoneBluetoothStatus(false, false, "Bluetooth · подготовка"));
            // The token is captured before Task.Run so the worker never reads _lifetime, which
            // StopCoreAsync later disposes and clears.
            _lifetime = new CancellationTokenSource(); var token = _lifetime.Token;
            SetStatus(true, false, "Подключаем iPhone по Bluetooth…");
            _worker = Task.Run(() => RunAsync(deviceId, token));
        }
        finally { _lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        // A storage failure stays visible after stopping, so the user still sees that the last
        // notification may not have been saved.
        try { await StopCoreAsync(); var storage = Status.Issue == BluetoothIssue.StorageUnavailable; SetStatus(false, false, storage ? "Приём остановлен. Последнее уведомление не удалось сохранить — проверьте историю и свободное место на диске." : "Bluetooth · приём на паузе", storage ? BluetoothIssue.StorageUnavailable : BluetoothIssue.None); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Callers must hold _lifecycle. Cancellation is awaited so the old link is closed before a new
    /// one opens.
    /// </summary>
    private async Task StopCoreAsync()
    {
        _lifetime?.Cancel(); if (_worker is not null) { try { await _worker; } catch (OperationCanceledException) { } }
        _worker = null; _lifetime?.Dispose(); _lifetime = null;
    }

    public async ValueTask DisposeAsync()
    {
        await _lifecycle.WaitAsync();
        try { _disposed = true; await StopCoreAsync(); SetStatus(false, false, "Bluetooth · приём на паузе", BluetoothIssue.None); }
        finally { _lifecycle.Release(); }
    }

    private async Task RunAsync(string deviceId, CancellationToken token)
    {
        var failures = 0;
        while (!token.IsCancellationRequested)
        {
            // Counts every connection attempt, including reconnects.
            Publish(Status with { ConnectionAttempt = Status.ConnectionAttempt + 1 });
            var connectedAt = 0L;
            // A fresh queue and UID table are made per connection, so state from a dropped link is
            // not carried over.
            var queue = Channel.CreateBounded<AncsNotice>(new BoundedChannelOptions(256) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
            var notices = new Dictionary<uint, NoticeState>();
            var overflow = 0;
            try
            {
                // TryWrite returns false when all 256 slots are full, whatever FullMode says. The
                // overflow flag then makes the reader throw and reconnect instead of silently
                // dropping events.
                using var link = await _connector.ConnectAsync(deviceId, notice => { if (!token.IsCancellationRequested && !queue.Writer.TryWrite(notice)) Interlocked.Exchange(ref overflow, 1); }, token);
                // Ends the session when either the service stops or the link reports a disconnect.
                using var session = CancellationTokenSource.CreateLinkedTokenSource(token, link.Disconnected);
                var current = session.Token;
                SetStatus(true, true, "iPhone подключён по Bluetooth · ждём уведомления банка");
                connectedAt = Stopwatch.GetTimestamp();
                while (!current.IsCancellationRequested)
                {
                    if (Interlocked.Exchange(ref overflow, 0) != 0) throw new AncsConnectionException(BluetoothIssue.QueueOverflow, "");
                    AncsNotice notice;
                    using (var wait = CancellationTokenSource.CreateLinkedTokenSource(current))
                    {
                        // After 60 seconds without events the link is checked. A failed check
                        // throws and leads to a reconnect.
                        wait.CancelAfter(TimeSpan.FromSeconds(60));
                        try { notice = await queue.Reader.ReadAsync(wait.Token); }
                        catch (OperationCanceledException) when (!current.IsCancellationRequested) { link.CheckConnection(); continue; }
                    }
                    // Event value 2 forgets the UID. Pre-existing notifications are ignored.
                    if (notice.Event == 2)
                        notices.Remove(notice.Uid);
                    else if (!notice.PreExisting)
                    {
                        if (!notices.TryGetValue(notice.Uid, out var state))
                        {
                            // A UID not yet tracked starts tracking only on event 0. Other events
                            // for it are skipped.
                            if (notice.Event != 0) continue;
                            // Caps memory at 4096 tracked UIDs by forcing a reconnect, which
                            // clears the table.
                            if (notices.Count >= 4096) throw new AncsConnectionException(BluetoothIssue.QueueOverflow, "");
                            notices.Add(notice.Uid, state = new());
                        }
                        // Each UID is read at most three times: Reads 0, 1 and 2 pass, and 3 is
                        // skipped.
                        if (state.Finished || state.Reads++ >= 3) continue;
                        Publish(Status with { LastSignalUtc = DateTimeOffset.UtcNow });
                        await Task.Delay(_settle, current);
                        string? bank;
                        IReadOnlyDictionary<byte, string> fields;
                        try
                        {
                            // Field 0 decides the bank. A bank that is unknown or disabled
                            // finishes the UID without reading further fields.
                            bank = AncsProtocol.Bank((await link.ReadAsync(notice.Uid, [0], current))[0]);
                            if (bank is null || !_banks.IsEnabled(bank)) { state.Finished = true; continue; }
                            Publish(Status with { LastBankNotificationUtc = DateTimeOffset.UtcNow });
                            fields = await link.ReadAsync(notice.Uid, [1, 2, 3, 4], current);
                        }
                        catch (AncsNotificationGoneException) { state.Finished = true; continue; }
                        // A message that fails CompleteMessage, or a field whose UTF-8 size
                        // reaches its limit, is treated as truncated and not sent to the bank
                        // service.
                        if (!AncsProtocol.CompleteMessage(fields[3], fields[4]) ||
                            AncsProtocol.Utf8.GetByteCount(fields[1]) >= AncsProtocol.Limit(1) ||
                            AncsProtocol.Utf8.GetByteCount(fields[2]) >= AncsProtocol.Limit(2)) { state.Finished = true; SetStatus(true, true, "iPhone передал неполный текст · донат не добавлен"); }
                        else while (true)
                        {
                            // Checks the service token, not the session, so storage retries go on
                            // across a disconnect until the service stops.
                            token.ThrowIfCancellationRequested();
                            try
                            {
                                var result = _banks.Receive(bank, fields[1], fields[2], fields[3], state.Receipt, "ancs");
                                // An "unknown" outcome leaves the UID open, so a later event can
                                // re-read it within the three-read limit.
                                state.Finished = result.Outcome != "unknown";
                                if (result.Accepted) Publish(Status with { LastAcceptedUtc = DateTimeOffset.UtcNow, AcceptedCount = Status.AcceptedCount + 1 });
                                SetStatus(true, true, result.Outcome == "recognized" ? "Bluetooth · пополнение сохранено" : result.Outcome == "unknown" ? "Bluetooth · формат уведомления не распознан" : "Bluetooth · уведомление без пополнения");
                                break;
                            }
                            catch (BankDisabledException) { state.Finished = true; break; }
                            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { SetStatus(true, !current.IsCancellationRequested, BluetoothDiagnostics.Explain(BluetoothIssue.StorageUnavailable), BluetoothIssue.StorageUnavailable); await Task.Delay(TimeSpan.FromSeconds(2), token); }
                        }
                    }
                }
                // Turns a disconnect that ended the loop into an exception, so the catch below
                // reports it.
                current.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // A cancellation that did not come from the service after a connection was made
                // means the link dropped. Otherwise the exception is classified.
                var issue = ex is OperationCanceledException && connectedAt != 0 ? BluetoothIssue.ConnectionLost : BluetoothDiagnostics.Classify(ex);
                SetStatus(true, false, BluetoothDiagnostics.Explain(issue) + " Повторяем подключение автоматически.", issue);
            }
            finally { queue.Writer.TryComplete(); }
            if (!token.IsCancellationRequested)
            {
                // A connection that lasted 30 seconds resets the backoff.
                if (connectedAt != 0 && Stopwatch.GetElapsedTime(connectedAt) >= TimeSpan.FromSeconds(30)) failures = 0;
                // With a 2 s base, the delays run 2, 4, 8 and then 15 seconds, since 16 is capped
                // to 15. The exponent stays at 3 after that.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(15_000, _reconnect.TotalMilliseconds * Math.Pow(2, Math.Min(failures++, 3)))), token);
            }
        }
    }

    /// <summary>
    /// The receipt is made once per UID, so retries and re-reads pass the same receipt to Receive.
    /// </summary>
    private sealed class NoticeState { public string Receipt { get; } = "ancs:" + Guid.NewGuid().ToString("N"); public bool Finished; public int Reads; }
}

public sealed record IosParseResult(string Status, long AmountMinor, string Name, string Comment, string Reason);
