namespace DaltaVo.Services;

internal sealed partial class WindowsAncsConnector
{
    private sealed partial class WindowsAncsLink
    {
        /// <summary>
        /// Runs once. The handlers go first so no callback races the release; a pending read
        /// fails as a lost connection, and each GATT object is released on its own.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Release(() => _device.ConnectionStatusChanged -= ConnectionChanged);
            Release(() => _device.GattServicesChanged -= ServicesChanged);
            if (_source is not null) Release(() => _source.ValueChanged -= NotificationChanged);
            if (_data is not null) Release(() => _data.ValueChanged -= DataChanged);
            lock (_gate) { _response?.TrySetException(new AncsConnectionException(BluetoothIssue.ConnectionLost)); }
            Break();
            Release(() => { if (_session is not null) _session.MaintainConnection = false; });
            Release(() => _session?.Dispose());
            Release(() => _service?.Dispose());
            Release(() => _device.Dispose());
        }
    }
}
