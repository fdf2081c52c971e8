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
        _connected.TrySetResult();
        return Task.FromResult<IAncsLink>(new Link(this));
    }

    /// <summary>Shows a notification on the phone and announces it; returns its ANCS uid.</summary>
    public uint Post(string appId, string title, string subtitle, string message)
    {
        var uid = Interlocked.Increment(ref _nextUid);
        _notifications[uid] = [appId, title, subtitle, message, Encoding.UTF8.GetByteCount(message).ToString()];
        _notify?.Invoke(new AncsNotice(0, 0, uid));
        return uid;
    }

    /// <summary>The stand-in phone stays in range, so its link never drops.</summary>
    private sealed class Link(StandInIphone phone) : IAncsLink
    {
        public CancellationToken Disconnected => CancellationToken.None;

        public void CheckConnection() { }

        public Task<IReadOnlyDictionary<byte, string>> ReadAsync(uint uid, byte[] attributes, CancellationToken token)
        {
            if (!phone._notifications.TryGetValue(uid, out var values)) throw new AncsNotificationGoneException();
            IReadOnlyDictionary<byte, string> result = attributes.ToDictionary(id => id, id => values[id]);
            return Task.FromResult(result);
        }

        public void Dispose() { }
    }
}
