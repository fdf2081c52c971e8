/*
 * Puts behind an interface the two outside effects the tunnel code needs: starting a process with
 * its output fed line by line to a callback, and downloading a file with a size limit, so tests
 * can hand in fakes. IosTunnelRuntime starts the process with exit events on and wraps it with a
 * task that completes on exit. DownloadAsync streams the body to a new file in 80 KB chunks,
 * counting bytes as it goes and stopping once the count passes the expected size.
 */
using System.Diagnostics;

namespace DaltaVo.Services;

/// <summary>Runs the tunnel program and fetches it; the tests hand in their own.</summary>
internal interface IIosTunnelRuntime
{
    /// <summary>Starts the process; each line of its output and error streams goes to line.</summary>
    IIosTunnelProcess Start(ProcessStartInfo startInfo, Action<string> line);
    /// <summary>
    /// The callback gets the running total of bytes written, not the size of each chunk.
    /// </summary>
    Task DownloadAsync(Uri url, string path, long expectedBytes, Action<long> received, CancellationToken cancellationToken);
}

internal interface IIosTunnelProcess : IDisposable
{
    /// <summary>Completes when the process has exited.</summary>
    Task Completion { get; }
    void Stop();
}

internal sealed class IosTunnelRuntime : IIosTunnelRuntime
{
    /// <summary>
    /// One client serves every download; the infinite timeout leaves cancellation to the token
    /// alone, and cookies are never kept between requests.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

    public IIosTunnelProcess Start(ProcessStartInfo startInfo, Action<string> line)
    {
        // EnableRaisingEvents is needed for Exited to fire, and the handlers are attached before
        // Start so an exit right after start is not missed.
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Continuations run asynchronously so code awaiting Completion does not run on the
        // process's event thread.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.Exited += (_, _) => exited.TrySetResult();
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) line(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) line(e.Data); };
        try
        {
            // Reading begins only for streams that are redirected, since BeginOutputReadLine and
            // BeginErrorReadLine throw otherwise; if starting or reading fails, the process object
            // is disposed before the exception goes on.
            process.Start();
            if (startInfo.RedirectStandardOutput) process.BeginOutputReadLine();
            if (startInfo.RedirectStandardError) process.BeginErrorReadLine();
        }
        catch { process.Dispose(); throw; }
        return new RunningProcess(process, exited.Task);
    }

    /// <summary>
    /// Streams the file to path, reporting the byte count; more bytes than expected fail it.
    /// </summary>
    public async Task DownloadAsync(Uri url, string path, long expectedBytes, Action<long> received, CancellationToken cancellationToken)
    {
        // Reading headers first lets the body be streamed instead of buffered in memory.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared length above the limit fails before any file is made; with no declared length
        // the check is false and only the running count guards the size.
        if (response.Content.Headers.ContentLength > expectedBytes) throw new IOException("Download is larger than expected.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew fails if the file already exists, so an earlier file is never overwritten.
        await using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous);
        var buffer = new byte[81_920];
        long total = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += count;
            if (total > expectedBytes) throw new IOException("Download is larger than expected.");
            await target.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
            received(total);
        }
    }

    private sealed class RunningProcess(Process process, Task completion) : IIosTunnelProcess
    {
        public Task Completion => completion;
        /// <summary>
        /// Kill(true) ends the whole process tree, and an exited process is left alone.
        /// </summary>
        public void Stop() { if (!process.HasExited) process.Kill(true); }
        public void Dispose() => process.Dispose();
    }
}
