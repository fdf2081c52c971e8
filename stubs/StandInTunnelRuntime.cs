// Stand-in for the tunnel programs (cloudflared, ngrok) and their download, which cannot be had
// here: "downloading" writes the bytes it was given, and "starting" runs no program but prints the
// lines it was given, as the real tool prints its quick-tunnel address, then runs until stopped.
// Only the tests use it; the program runs the real tool through IosTunnelRuntime.
using System.Diagnostics;

namespace DaltaVo.Services;

internal sealed class StandInTunnelRuntime(byte[] tool, params string[] output) : IIosTunnelRuntime
{
    public ProcessStartInfo? Started { get; private set; }

    public async Task DownloadAsync(Uri url, string path, long expectedBytes, Action<long> received, CancellationToken cancellationToken)
    {
        await File.WriteAllBytesAsync(path, tool, cancellationToken);
        received(tool.Length);
    }

    public IIosTunnelProcess Start(ProcessStartInfo startInfo, Action<string> line)
    {
        Started = startInfo;
        var process = new Running();
        _ = Task.Run(() => { foreach (var text in output) line(text); });
        return process;
    }

    private sealed class Running : IIosTunnelProcess
    {
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Completion => _exited.Task;
        public void Stop() => _exited.TrySetResult();
        public void Dispose() => Stop();
    }
}
