using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// Changed handlers only receive statuses from the current session, and _status always mirrors what
/// was last announced.
/// </summary>
public sealed class IosTunnelService : IDisposable
{
    /// <summary>
    /// Matches only a single-label https host under trycloudflare.com, from 1 to 63 lowercase
    /// letters, digits or hyphens, with no hyphen at either end. The lookbehind rejects a URL glued
    /// to path- or userinfo-like text, and the lookahead requires end of line, whitespace or '|'
    /// after it. Matching is limited to 50 ms.
    /// </summary>
    private static readonly Regex PublicUrl = new(@"(?<![A-Za-z0-9/:.@_-])https://[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.trycloudflare\.com(?=$|[\s|])", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Traffic policy handed to ngrok that sets the Host header of every forwarded request to the
    /// local endpoint's address.
    /// </summary>
    internal const string NgrokPolicy = "{\"on_http_request\":[{\"actions\":[{\"type\":\"add-headers\",\"config\":{\"headers\":{\"host\":\"127.0.0.1:10001\"}}}]}]}";
    public const string ToolVersion = "2026.9.3";
    public const long ToolBytes = 55_366_080;
    public const string ToolSha256 = "f096265ec2fcbe9bb6e2d64268db167ced3fcbb83d894bdb9e2fcdb26f2ea7e2";
    private readonly string _directory;
    private readonly IosTunnelTool _tool;
    private readonly IIosTunnelRuntime _runtime;
    private readonly TimeSpan _downloadTimeout;
    private readonly TimeSpan _startTimeout;
    /// <summary>
    /// Guards _session, _status, _disposed and each Session.LastStatus; events are raised outside
    /// it.
    /// </summary>
    private readonly object _gate = new();
    private Session? _session;
    /// <summary>
    /// Initial and post-stop status: stopped, no URLs, no error, no progress, cloudflare provider.
    /// </summary>
    private IosTunnelStatus _status = new("stopped", null, null, null, 0, null, "cloudflare");
    private bool _disposed;

    public event Action<IosTunnelStatus>? Changed;

    /// <summary>
    /// Fixes the download to the cloudflared Windows amd64 release asset for ToolVersion, with a
    /// 4-minute download limit and a 50-second start limit.
    /// </summary>
    public IosTunnelService(string basePath)
        : this(basePath,
            new IosTunnelTool(new Uri("https://github.com/cloudflare/cloudflared/releases/download/" + ToolVersion + "/cloudflared-windows-amd64.exe"),
                ToolVersion, ToolBytes, ToolSha256),
            new IosTunnelRuntime(), TimeSpan.FromMinutes(4), TimeSpan.FromSeconds(50))
    {
    }

    internal IosTunnelService(string basePath, IosTunnelTool tool, IIosTunnelRuntime runtime, TimeSpan downloadTimeout, TimeSpan startTimeout)
    {
        // The tool version is part of the path, so each version gets its own folder, and a cached
        // executable is only reused for the version it was verified against. The ngrok policy file
        // is written here as well.
        _directory = Path.GetFullPath(Path.Combine(basePath, "private", "tools", "cloudflared", tool.Version));
        _tool = tool;
        _runtime = runtime;
        _downloadTimeout = downloadTimeout;
        _startTimeout = startTimeout;
    }

    public static string? NormalizeNgrokOrigin(string? input)
    {
        if (string.IsNullOrWhiteSpace(input) || input.Length > 512) return null;
        input = input.Trim();
        if (input.Any(char.IsWhiteSpace) || input.Contains('\\') || input.Any(char.IsControl)) return null;
        if (!input.Contains("://", StringComparison.Ordinal)) input = "https://" + input;
        // An omitted port reads as 443 for https, so only an explicit non-default port fails.
        // Because && binds tighter than ||, the path must be exactly "/" or the notifications
        // path.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Port != 443 || uri.UserInfo.Length > 0
            || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/"
            && uri.AbsolutePath != "/api/integrations/ios/notifications") return null;
        // IdnHost turns international names into their ASCII form before the suffix and character
        // checks.
        var host = uri.IdnHost.ToLowerInvariant();
        var suffix = new[] { ".ngrok-free.app", ".ngrok-free.dev", ".ngrok.app", ".ngrok.dev", ".ngrok.io" }.FirstOrDefault(host.EndsWith);
        if (suffix is null) return null;
        // The part before the suffix must be one DNS label. Dots are not allowed, so
        // "a.b.ngrok.app" is rejected.
        var label = host[..^suffix.Length];
        if (label.Length is < 1 or > 63 || !char.IsAsciiLetterOrDigit(label[0])
            || !char.IsAsciiLetterOrDigit(label[^1])
            || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) return null;
        return "https://" + host;
    }

    /// <summary>
    /// Requires an existing, fully qualified path whose file name is ngrok.exe, compared without
    /// regard to case.
    /// </summary>
    private static bool ValidNgrokExecutable(string? executable)
    {
        return !string.IsNullOrWhiteSpace(executable) && Path.IsPathFullyQualified(executable)
            && string.Equals(Path.GetFileName(executable), "ngrok.exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(executable);
    }

    public static void RememberNgrokExecutable(string basePath, string executable)
    {
        if (!ValidNgrokExecutable(executable)) throw new ArgumentException("Select an installed ngrok.exe.");
        var source = Path.Combine(basePath, "private", "tools", "ngrok-path.json");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        // Stores the full path as a one-property JSON object, which FindNgrokExecutable reads
        // back.
        AtomicFile.WriteAllText(source, JsonConvert.SerializeObject(
            new { executable = Path.GetFullPath(executable) }));
    }

    /// <summary>
    /// Tries the saved path first, but only when basePath is given. It then tries each PATH entry
    /// and finally the per-user WindowsApps folder, returning the first ngrok.exe found, or null.
    /// </summary>
    public static string? FindNgrokExecutable(string? basePath = null)
    {
        const int maximumSourceBytes = 8_192;
        // A missing, oversized, malformed or invalid saved entry is ignored, and the search falls
        // through to the PATH scan.
        if (basePath is not null) try
        {
            var source = Path.Combine(basePath, "private", "tools", "ngrok-path.json");
            if (File.Exists(source) && new FileInfo(source).Length <= maximumSourceBytes)
            {
                // The size cap and MaxDepth of 3 bound how much the reader will process from the
                // file.
                using var reader = new JsonTextReader(new StringReader(AtomicFile.ReadAllText(source)))
                { MaxDepth = 3 };
                var document = JObject.Load(reader);
                var value = document["executable"];
                var executable = value?.Type == JTokenType.String ? value.Value<string>() : null;
                if (ValidNgrokExecutable(executable)) return executable;
            }
        }
        catch (Exception error) when (error is JsonException or ArgumentException or IOException or UnauthorizedAccessException)
        {
        }

        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps")))
        {
            try
            {
                // PATH entries may carry spaces or quotes. Relative entries are skipped, so the
                // current directory is never searched.
                var safeDirectory = directory.Trim().Trim('"');
                if (!Path.IsPathFullyQualified(safeDirectory)) continue;
                var candidate = Path.GetFullPath(Path.Combine(safeDirectory, "ngrok.exe"));
                if (File.Exists(candidate)) return candidate;
            }
            catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
            { continue; }
        }
        return null;
    }

    /// <summary>
    /// Validation failures return a failed status without touching _status or raising Changed. The
    /// session identity is the normalized origin, so a second call for the same origin joins the
    /// running start. Any other running tunnel, including cloudflare, yields tunnel_busy.
    /// </summary>
    public Task<IosTunnelStatus> StartNgrokAsync(string? origin, string? executable = null, CancellationToken cancellationToken = default)
    {
        const string identity = "ngrok";
        var normalized = NormalizeNgrokOrigin(origin);
        if (normalized is null) return Task.FromResult(new IosTunnelStatus("failed", null, null, "ngrok_domain", 0, null, identity));
        // Called without a base path, so only PATH and WindowsApps are searched here.
        executable ??= FindNgrokExecutable();
        if (!ValidNgrokExecutable(executable)) return Task.FromResult(new IosTunnelStatus("failed", null, null, "ngrok_missing", 0, null, identity));
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_session is not null && !_session.Worker.IsCompleted)
                return _session.Identity == normalized ? _session.Started.Task
                    : Task.FromResult(new IosTunnelStatus("failed", null, null, "tunnel_busy", 0, null, identity));
            // The session stays in _session after its worker ends, and a later start simply
            // replaces it.
            var session = new Session(CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)) { Identity = normalized };
            _session = session;
            // The worker may begin before Worker is assigned, but its first SetStatus waits on
            // _gate, which is held until this assignment is done.
            session.Worker = Task.Run(() => RunNgrokAsync(session, executable!, normalized));
            return session.Started.Task;
        }
    }

    /// <summary>
    /// Moves through starting, then ready, then failed or stopped. The finally block always stops,
    /// waits for and disposes the process, and resolves Started with the session's last status.
    /// Started is a no-op if it was already resolved with ready.
    /// </summary>
    private async Task RunNgrokAsync(Session session, string executable, string origin)
    {
        var stop = session.Stop.Token;
        try
        {
            stop.ThrowIfCancellationRequested();
            Directory.CreateDirectory(_directory);
            var policy = Path.Combine(_directory, "daltavo-ngrok-policy.json");
            await File.WriteAllTextAsync(policy, NgrokPolicy, new UTF8Encoding(false), stop).ConfigureAwait(false);
            SetStatus(session, new IosTunnelStatus("starting", null, null, null, 0, null, "ngrok"));
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            session.Process = _runtime.Start(BuildNgrokStartInfo(executable, policy, _directory, origin), line =>
            {
                if (NgrokStarted(line, origin)) ready.TrySetResult(true);
            });
            // Cancelling stops the process, which also makes the Completion wait below end.
            using var killOnCancel = stop.Register(() => { try { session.Process.Stop(); } catch { } });
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(_startTimeout);
            // WaitAsync throws OperationCanceledException on a stop or on the start timeout.
            // Rechecking Completion treats a process that exited right after its ready line as a
            // failure.
            if (await Task.WhenAny(ready.Task, session.Process.Completion).WaitAsync(timeout.Token).ConfigureAwait(false) != ready.Task || session.Process.Completion.IsCompleted)
                throw new TunnelFailure("ngrok_start");
            var result = new IosTunnelStatus("ready", origin, origin + "/api/integrations/ios/notifications", null, 0, null, "ngrok");
            SetStatus(session, result);
            session.Started.TrySetResult(result);
            // Once ready, this only returns when the process exits on its own, which is reported
            // as ngrok_exited. A stop surfaces as cancellation instead.
            await session.Process.Completion.WaitAsync(stop).ConfigureAwait(false);
            throw new TunnelFailure("ngrok_exited");
        }
        catch (OperationCanceledException) { SetStatus(session, new IosTunnelStatus(stop.IsCancellationRequested ? "stopped" : "failed", null, null, stop.IsCancellationRequested ? null : "ngrok_timeout", 0, null, "ngrok")); }
        catch (TunnelFailure error) { SetStatus(session, new IosTunnelStatus("failed", null, null, error.Code, 0, null, "ngrok")); }
        catch { SetStatus(session, new IosTunnelStatus("failed", null, null, "ngrok_start", 0, null, "ngrok")); }
        finally
        {
            try { session.Process?.Stop(); } catch { }
            if (session.Process is not null)
                try { await session.Process.Completion.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
                catch { }
            try { session.Process?.Dispose(); } catch { }
            session.Started.TrySetResult(session.LastStatus);
            session.Stop.Dispose();
        }
    }

    internal static bool NgrokStarted(string? line, string origin)
    {
        if (line!.Length > 2_048 || !line.TrimStart().StartsWith('{')) return false;
        try
        {
            // Date parsing is off so string values are read unchanged. MaxDepth bounds nesting.
            using var reader = new JsonTextReader(new StringReader(line)) { MaxDepth = 4, DateParseHandling = DateParseHandling.None };
            var value = JObject.Load(reader);
            return value["msg"]?.Type == JTokenType.String && (string)value["msg"]! == "started tunnel"
                && value["url"]?.Type == JTokenType.String
                && NormalizeNgrokOrigin((string?)value["url"]) == origin;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Each argument is added separately to ArgumentList, so no command-line quoting is built. JSON
    /// info-level logging on stdout is what NgrokStarted parses.
    /// </summary>
    internal static ProcessStartInfo BuildNgrokStartInfo(string executable, string policy, string directory, string origin)
    {
        if (NormalizeNgrokOrigin(origin) != origin) throw new ArgumentException("Invalid ngrok origin.");
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = directory,
        };
        foreach (var argument in new[] { "http", "http://127.0.0.1:10001", "--url", origin,
            "--traffic-policy-file", policy, "--inspect=false", "--log=stdout", "--log-format=json", "--log-level=info" })
            startInfo.ArgumentList.Add(argument);
        return startInfo;
    }

    public IosTunnelStatus GetStatus() { lock (_gate) return _status; }

    /// <summary>
    /// Same join-or-busy rule as StartNgrokAsync, with the fixed identity "cloudflare" that a new
    /// Session gets by default.
    /// </summary>
    public Task<IosTunnelStatus> StartAsync(CancellationToken cancellationToken = default)
    {
        const string identity = "cloudflare";
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_session is not null && !_session.Worker.IsCompleted)
                return _session.Identity == identity ? _session.Started.Task
                    : Task.FromResult(new IosTunnelStatus("failed", null, null, "tunnel_busy", 0, null, identity));
            var session = new Session(CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
            _session = session;
            session.Worker = Task.Run(() => RunAsync(session));
            return session.Started.Task;
        }
    }

    /// <summary>
    /// Detaching the session under the lock first means any later SetStatus from the old worker
    /// fails the ReferenceEquals check and is neither stored nor announced. Awaiting the worker
    /// means the process has been stopped and disposed by the time this returns.
    /// </summary>
    public async Task StopAsync()
    {
        Session? session;
        lock (_gate)
        {
            session = _session;
            _session = null;
            _status = new IosTunnelStatus("stopped", null, null, null, 0, null, "cloudflare");
        }
        Cancel(session);
        Notify(GetStatus());
        if (session is not null) await session.Worker.ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotent. Unlike StopAsync it neither raises Changed nor waits for the worker. Any later
    /// start call throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        Session? session;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            session = _session;
            _session = null;
            _status = new IosTunnelStatus("stopped", null, null, null, 0, null, "cloudflare");
        }
        Cancel(session);
    }

    private static void Cancel(Session? session)
    {
        if (session is null) return;
        // The worker's finally may already have disposed the token source, so that case is
        // ignored. The process is also stopped directly in case cancellation callbacks are not
        // registered yet.
        try { session.Stop.Cancel(); } catch (ObjectDisposedException) { }
        try { session.Process?.Stop(); } catch { }
    }

    /// <summary>
    /// phase selects the error code for timeouts and unexpected errors: "download" until the
    /// executable is verified, "start" until ready, then "running".
    /// </summary>
    private async Task RunAsync(Session session)
    {
        var stop = session.Stop.Token;
        var phase = "download";
        try
        {
            Directory.CreateDirectory(_directory);
            var executable = Path.Combine(_directory, "cloudflared.exe");
            SetStatus(session, new IosTunnelStatus("downloading", null, null, null, 0, _tool.Size, "cloudflare"));
            // One timeout covers both hashing an existing file and downloading a replacement.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                timeout.CancelAfter(_downloadTimeout);
                // A cached executable is reused only if its size and SHA-256 both match the pinned
                // values.
                if (!await MatchesAsync(executable, timeout.Token).ConfigureAwait(false))
                {
                    // A random temporary name in the same folder is used, and only a verified file
                    // is moved over the executable. The finally block deletes a leftover temporary
                    // file and does nothing after a successful move.
                    var temporary = Path.Combine(_directory, ".download-" + Guid.NewGuid().ToString("N") + ".tmp");
                    try
                    {
                        long lastProgress = -1L;
                        await _runtime.DownloadAsync(_tool.Url, temporary, _tool.Size, received =>
                        {
                            // Throttles reports to one per MiB bucket plus completion. Example:
                            // 55,366,080 bytes is 52 full MiB plus 840,128 bytes, so the last
                            // partial chunk and the final total share bucket 52. The equality
                            // check still reports the full size.
                            if (received == _tool.Size || received / 1_048_576 != lastProgress)
                            {
                                lastProgress = received / 1_048_576;
                                SetStatus(session, new IosTunnelStatus("downloading", null, null, null, Math.Clamp(received, 0, _tool.Size), _tool.Size, "cloudflare"));
                            }
                        }, timeout.Token).ConfigureAwait(false);
                        if (!await MatchesAsync(temporary, timeout.Token).ConfigureAwait(false))
                            throw new TunnelFailure("download_integrity");
                        timeout.Token.ThrowIfCancellationRequested();
                        File.Move(temporary, executable, true);
                    }
                    finally { try { File.Delete(temporary); } catch { } }
                }
            }

            phase = "start";
            stop.ThrowIfCancellationRequested();
            var configuration = Path.Combine(_directory, "quick.yml");
            // An empty mapping is written and passed with --config.
            await File.WriteAllTextAsync(configuration, "{}\n", new UTF8Encoding(false), stop).ConfigureAwait(false);
            SetStatus(session, new IosTunnelStatus("starting", null, null, null, 0, null, "cloudflare"));
            var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var outputGate = new object();
            string? publicBaseUrl = null;
            var registered = false;
            // Readiness needs both a trycloudflare URL and a registered-connection line, in either
            // order. Only the first URL seen is kept. Lines are ignored after stop or beyond 2,048
            // characters.
            session.Process = _runtime.Start(BuildStartInfo(executable, configuration, _directory), line =>
            {
                if (stop.IsCancellationRequested || line.Length > 2_048) return;
                // Guards the two captured fields in case lines arrive concurrently.
                lock (outputGate)
                {
                    publicBaseUrl ??= ParsePublicUrl(line);
                    registered |= line.Contains("Registered tunnel connection", StringComparison.Ordinal);
                    if (publicBaseUrl is not null && registered) ready.TrySetResult(publicBaseUrl);
                }
            });
            using var killOnCancel = stop.Register(() => { try { session.Process.Stop(); } catch { } });
            var finished = session.Process.Completion;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                timeout.CancelAfter(_startTimeout);
                // As in the ngrok path: stop or timeout throws cancellation, and an exit before or
                // alongside readiness is tunnel_exited.
                if (await Task.WhenAny(ready.Task, finished).WaitAsync(timeout.Token).ConfigureAwait(false) != ready.Task || finished.IsCompleted)
                    throw new TunnelFailure("tunnel_exited");
            }
            var url = await ready.Task.ConfigureAwait(false);
            var result = new IosTunnelStatus("ready", url, url + "/api/integrations/ios/notifications", null, 0, null, "cloudflare");
            SetStatus(session, result);
            session.Started.TrySetResult(result);
            phase = "running";
            await finished.WaitAsync(stop).ConfigureAwait(false);
            throw new TunnelFailure("tunnel_exited");
        }
        catch (OperationCanceledException)
        {
            // Stop means stopped. Otherwise the linked timeout fired: download_timeout while
            // downloading or verifying, start_timeout while waiting for readiness.
            SetStatus(session, stop.IsCancellationRequested
                ? new IosTunnelStatus("stopped", null, null, null, 0, null, "cloudflare")
                : new IosTunnelStatus("failed", null, null, phase == "download" ? "download_timeout" : "start_timeout", 0, null, "cloudflare"));
        }
        catch (TunnelFailure error) { SetStatus(session, new IosTunnelStatus("failed", null, null, error.Code, 0, null, "cloudflare")); }
        catch (HttpRequestException) { SetStatus(session, new IosTunnelStatus("failed", null, null, "download_network", 0, null, "cloudflare")); }
        catch (UnauthorizedAccessException) { SetStatus(session, new IosTunnelStatus("failed", null, null, "storage_access", 0, null, "cloudflare")); }
        catch (IOException) { SetStatus(session, new IosTunnelStatus("failed", null, null, "storage_io", 0, null, "cloudflare")); }
        catch { SetStatus(session, new IosTunnelStatus("failed", null, null, phase == "download" ? "download_failed" : "start_failed", 0, null, "cloudflare")); }
        finally
        {
            try { session.Process?.Stop(); } catch { }
            if (session.Process is not null)
                try { await session.Process.Completion.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
                catch { }
            try { session.Process?.Dispose(); } catch { }
            session.Started.TrySetResult(session.LastStatus);
            session.Stop.Dispose();
        }
    }

    /// <summary>
    /// Checks the file length first so a file of the wrong size is never hashed. The digest is
    /// compared to the pinned hex value in constant time.
    /// </summary>
    private async Task<bool> MatchesAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (file.Length != _tool.Size) return false;
        var digest = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        return CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(_tool.Sha256));
    }

    /// <summary>
    /// LastStatus is always recorded, so Started resolves with this session's own final state even
    /// after it was detached.
    /// </summary>
    private void SetStatus(Session session, IosTunnelStatus status)
    {
        lock (_gate)
        {
            session.LastStatus = status;
            if (_disposed || !ReferenceEquals(_session, session)) return;
            _status = status;
        }
        // Raised outside the lock so handlers cannot block or re-enter the gate.
        Notify(status);
    }

    private void Notify(IosTunnelStatus status)
    {
        var consumers = Changed;
        if (consumers is null) return;
        // Each handler runs on its own and its exceptions are swallowed, so one failing handler
        // neither skips the others nor breaks the worker.
        foreach (Action<IosTunnelStatus> consumer in consumers.GetInvocationList())
            try { consumer(status); } catch { }
    }

    internal static string? ParsePublicUrl(string line)
    {
        if (line.Length > 2_048 || line.Any(c => char.IsControl(c) && c != '\t')) return null;
        var match = PublicUrl.Match(line);
        return match.Success ? match.Value : null;
    }

    internal static ProcessStartInfo BuildStartInfo(string executable, string configuration, string directory)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = directory,
        };
        // The Host header is rewritten to the local address. Metrics bind to port 0, so the OS
        // picks a free port and no fixed port can clash.
        foreach (var argument in new[] { "tunnel", "--config", configuration, "--no-autoupdate", "--url", "http://127.0.0.1:10001",
            "--http-host-header", "127.0.0.1:10001", "--metrics", "127.0.0.1:0", "--loglevel", "info" })
            startInfo.ArgumentList.Add(argument);
        // Inherited variables with these prefixes are removed from the child's environment so they
        // cannot change the command's settings. ToArray is needed because the dictionary is
        // changed during the loop.
        foreach (var name in startInfo.Environment.Keys.Where(name => name.StartsWith("TUNNEL_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("CLOUDFLARED_", StringComparison.OrdinalIgnoreCase)).ToArray())
            startInfo.Environment.Remove(name);
        return startInfo;
    }

    /// <summary>
    /// Per-run state shared between the start call, the worker and Cancel. Started is completed at
    /// most once, by readiness or by the worker's finally block.
    /// </summary>
    private sealed class Session(CancellationTokenSource stop)
    {
        public string Identity { get; init; } = "cloudflare";
        public CancellationTokenSource Stop { get; } = stop;
        public TaskCompletionSource<IosTunnelStatus> Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Worker { get; set; } = Task.CompletedTask;
        public IIosTunnelProcess? Process { get; set; }
        public IosTunnelStatus LastStatus { get; set; } = new("stopped", null, null, null, 0, null, "cloudflare");
    }

    /// <summary>
    /// Carries the status error code reported when the worker ends.
    /// </summary>
    private sealed class TunnelFailure(string code) : Exception(code)
    {
        public string Code { get; } = code;
    }
}
