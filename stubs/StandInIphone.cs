// Stand-in for an iPhone paired over Bluetooth: it plays the phone's side of Apple Notification
// Center Service (ANCS) for IphoneBluetoothService. A posted notification is announced as an ANCS
// "added" event, and its attributes (app id, title, subtitle, message, message size) answer the
// attribute reads the service makes. Only the tests use it; the program talks to a real iPhone
// through WindowsAncsConnector.
using System.Collections.Concurrent;
using System.Text;

namespace DaltaVo.Services;

internal sealed class StandInIphone : IAncsConnector
{
    private readonly ConcurrentDictionary<uint, string[]> _notifications = new();
    private Action<AncsNotice>? _notify;
    private CancellationTokenSource _link = new();
    private uint _nextUid;
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>When set, connecting fails with this exception, as a phone out of reach would.</summary>
    public Exception? Refuse { get; set; }

    public Task Connected => _connected.Task;

    public Task<IAncsLink> ConnectAsync(string deviceId, Action<AncsNotice> notification, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Refuse is not null) throw Refuse;
        _notify = notification;
        _link = new CancellationTokenSource();
        _connected.TrySetResult();
        return Task.FromResult<IAncsLink>(new Link(this, _link.Token));
    }

    /// <summary>Shows a notification on the phone and announces it; returns its ANCS uid.</summary>
    public uint Post(string appId, string title, string subtitle, string message)
    {
        var uid = Interlocked.Increment(ref _nextUid);
        _notifications[uid] = [appId, title, subtitle, message, Encoding.UTF8.GetByteCount(message).ToString()];
        _notify?.Invoke(new AncsNotice(0, 0, uid));
        return uid;
    }

    /// <summary>Drops the Bluetooth link, as walking out of range does.</summary>
    public void Disconnect() => _link.Cancel();

    private sealed class Link(StandInIphone phone, CancellationToken disconnected) : IAncsLink
    {
        public CancellationToken Disconnected => disconnected;

        public void CheckConnection()
        {
            if (disconnected.IsCancellationRequested) throw new IOException("Bluetooth disconnected.");
        }

        public Task<IReadOnlyDictionary<byte, string>> ReadAsync(uint uid, byte[] attributes, CancellationToken token)
        {
            CheckConnection();
            if (!phone._notifications.TryGetValue(uid, out var values)) throw new AncsNotificationGoneException();
            IReadOnlyDictionary<byte, string> result = attributes.ToDictionary(id => id, id => values[id]);
            return Task.FromResult(result);
        }

        public void Dispose() { }
    }
}
