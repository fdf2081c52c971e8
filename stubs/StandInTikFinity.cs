// Stand-in for the TikFinity program, which relays a TikTok LIVE to a WebSocket on
// ws://127.0.0.1:21213/. It accepts the relay's connection on loopback and sends the events it is
// given as text frames, in TikFinity's {"event": ..., "data": ...} shape. Only the tests use it.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

internal sealed class StandInTikFinity : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();

    public StandInTikFinity(params JObject[] events)
    {
        _listener.Prefixes.Add("http://127.0.0.1:21213/");
        _listener.Start();
        _ = Task.Run(() => ServeAsync(events));
    }

    private async Task ServeAsync(JObject[] events)
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            if (!context.Request.IsWebSocketRequest) { context.Response.StatusCode = 400; context.Response.Close(); continue; }
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            try
            {
                foreach (var item in events)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(item.ToString()), WebSocketMessageType.Text, true, _stop.Token);
                // The connection stays open, as TikFinity's does during a LIVE.
                await Task.Delay(Timeout.Infinite, _stop.Token);
            }
            catch { }
            finally { socket.Abort(); }
        }
    }

    public void Dispose() { _stop.Cancel(); _listener.Close(); }
}
