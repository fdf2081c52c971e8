/*
 * Connects to a paired Bluetooth LE phone through Windows and subscribes to its ANCS notification
 * and data characteristics. FindPairedAsync lists paired LE endpoints to choose from. ConnectAsync
 * opens the chosen device, then InitializeAsync runs the access, session, service, characteristic
 * and subscription steps, recording each one in Step so a failure can report where it stopped.
 * After setup, each incoming notification packet is parsed and passed to the caller's callback.
 * ReadAsync sends one attribute request at a time through the control point and waits for the data
 * characteristic to assemble the reply, while any disconnect, service change or bad packet cancels
 * the Disconnected token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace DaltaVo.Services;

/// <summary>
/// Authenticated Windows BLE ownership. The native pairing and authentication
/// court is deliberately outside this boundary; once Windows has admitted the
/// encrypted session ANCS consumes it, bounded, without noise.
/// </summary>
internal sealed partial class WindowsAncsConnector : IAncsConnector
{
    /// <summary>
    /// When a WPF dispatcher exists and the caller is on another thread, the WinRT call is
    /// marshalled onto the dispatcher thread; otherwise it runs inline. Unwrap flattens the nested
    /// task from InvokeAsync, so callers await the inner result.
    /// </summary>
    private static Task<T> OnUiAsync<T>(Func<Task<T>> action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess()
            ? action()
            : dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    public static async Task<IReadOnlyList<PairedBluetoothPhone>> FindPairedAsync(
        CancellationToken token)
    {
        // The linked source lets either the caller's token or the 15-second limit stop the
        // enumeration.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        DeviceInformationCollection devices = await DeviceInformation
            .FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
                Array.Empty<string>(),
                DeviceInformationKind.AssociationEndpoint)
            .AsTask(timeout.Token);

        // Only devices still reporting IsPaired are kept, capped at 64 before sorting. Unnamed
        // devices get a generic label and are sorted by that label.
        return devices
            .Where(static device => device.Pairing.IsPaired)
            .Take(64)
            .Select(static device => new PairedBluetoothPhone(
                device.Id,
                string.IsNullOrWhiteSpace(device.Name)
                    ? "Bluetooth-устройство"
                    : device.Name))
            .OrderBy(static device => device.Name)
            .ToArray();
    }

    public async Task<IAncsLink> ConnectAsync(
        string deviceId,
        Action<AncsNotice> notification,
        CancellationToken token)
    {
        // The 30-second limit covers opening the device and the whole of InitializeAsync, because
        // the same token is passed to both.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        BluetoothLEDevice? device = await OnUiAsync(() =>
            BluetoothLEDevice.FromIdAsync(deviceId).AsTask(timeout.Token));
        // A null result from FromIdAsync is reported as an unavailable device at the "device"
        // step.
        if (device is null)
            throw new AncsConnectionException(BluetoothIssue.DeviceUnavailable, "device");
        var link = new WindowsAncsLink(device, notification);
        try
        {
            await link.InitializeAsync(timeout.Token);
            return link;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown unchanged. A cancellation caused by
            // the 30-second limit falls to the general handler and is classified like any other
            // error.
            link.Dispose();
            throw;
        }
        catch (Exception exception)
        {
            BluetoothIssue issue = BluetoothDiagnostics.Classify(exception);
            // Step is read before Dispose so the exception names the last stage reached, for
            // example "characteristics" when a required characteristic was missing.
            string step = link.Step;
            link.Dispose();
            throw new AncsConnectionException(issue, step);
        }
    }

    private sealed partial class WindowsAncsLink : IAncsLink
    {
        private readonly BluetoothLEDevice _device;
        private readonly Action<AncsNotice> _notification;
        /// <summary>
        /// Guards _decoder and _response, which ReadAsync sets and clears while DataChanged reads
        /// them on Bluetooth callback threads.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Allows one outstanding ReadAsync, since there is a single decoder and completion slot to
        /// route data packets into.
        /// </summary>
        private readonly SemaphoreSlim _requests = new(1, 1);
        /// <summary>
        /// Cancelled by Break. It is exposed as Disconnected and linked into every ReadAsync, so a
        /// broken link also ends a pending read.
        /// </summary>
        private readonly CancellationTokenSource _closed = new();
        private GattSession? _session;
        private GattDeviceService? _service;
        private GattCharacteristic? _source;
        private GattCharacteristic? _data;
        private GattCharacteristic? _control;
        private AncsResponse? _decoder;
        private TaskCompletionSource<IReadOnlyDictionary<byte, string>>? _response;
        /// <summary>
        /// Read with Volatile.Read by the event handlers and CheckConnection; a non-zero value
        /// makes handlers ignore events and CheckConnection report a disconnect.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Holds the decoding failure from DataChanged so ReadAsync can rethrow it instead of a
        /// plain cancellation.
        /// </summary>
        private AncsConnectionException? _failure;

        public string Step { get; private set; } = "device";
        public CancellationToken Disconnected => _closed.Token;

        public WindowsAncsLink(BluetoothLEDevice device, Action<AncsNotice> notification) =>
            (_device, _notification) = (device, notification);

        public async Task InitializeAsync(CancellationToken token)
        {
            Step = "access";
            // Access is requested on the UI thread; any status other than Allowed stops before a
            // GATT session is opened.
            if (await OnUiAsync(() => _device.RequestAccessAsync().AsTask(token)) !=
                DeviceAccessStatus.Allowed)
                throw new AncsConnectionException(BluetoothIssue.AccessDenied);

            Step = "session";
            _session = await GattSession.FromDeviceIdAsync(_device.BluetoothDeviceId).AsTask(token);
            // A missing session, or one that cannot maintain its connection, counts as an
            // unavailable device. Setting MaintainConnection asks Windows to keep the link open.
            if (_session is null || !_session.CanMaintainConnection)
                throw new AncsConnectionException(BluetoothIssue.DeviceUnavailable);
            _session.MaintainConnection = true;

            Step = "services";
            // Uncached mode queries the phone directly instead of using the GATT table Windows has
            // cached.
            GattDeviceServicesResult services = await _device.GetGattServicesForUuidAsync(
                AncsProtocol.Service, BluetoothCacheMode.Uncached).AsTask(token);
            RequireSuccess(services.Status, BluetoothIssue.AncsUnavailable);
            if (services.Services.Count == 0)
                throw new AncsConnectionException(BluetoothIssue.AncsUnavailable);
            _service = services.Services[0];
            // Only the first matching service is kept; any extra instances are disposed at once.
            foreach (GattDeviceService ignored in services.Services.Skip(1)) ignored.Dispose();

            Step = "characteristics";
            GattCharacteristicsResult characteristics = await _service.GetCharacteristicsAsync(
                BluetoothCacheMode.Uncached).AsTask(token);
            RequireSuccess(characteristics.Status, BluetoothIssue.AncsUnavailable);
            _source = characteristics.Characteristics.FirstOrDefault(item =>
                item.Uuid == AncsProtocol.NotificationSource);
            _data = characteristics.Characteristics.FirstOrDefault(item =>
                item.Uuid == AncsProtocol.DataSource);
            _control = characteristics.Characteristics.FirstOrDefault(item =>
                item.Uuid == AncsProtocol.ControlPoint);
            // All three characteristics must be present, with Notify on the source and data
            // characteristics and Write on the control point.
            if (_source is null || _data is null || _control is null ||
                !_source.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) ||
                !_data.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify) ||
                !_control.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                throw new AncsConnectionException(BluetoothIssue.AncsUnavailable);

            // Handlers are attached before the descriptor writes, so packets arriving right after
            // subscription are not missed. The data characteristic is subscribed first, so it can
            // already receive replies when the first notice reaches the callback.
            _data.ValueChanged += DataChanged;
            _source.ValueChanged += NotificationChanged;
            Step = "subscribe_data";
            RequireSuccess(await _data.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token),
                BluetoothIssue.AncsUnavailable);
            Step = "subscribe_events";
            RequireSuccess(await _source.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token),
                BluetoothIssue.AncsUnavailable);
            // Connection and service-change handlers are added only after subscribing succeeds.
            // CheckConnection then throws IOException if the link dropped during setup, and
            // ConnectAsync classifies that exception.
            _device.ConnectionStatusChanged += ConnectionChanged;
            _device.GattServicesChanged += ServicesChanged;
            Step = "ready";
            CheckConnection();
        }

        /// <summary>
        /// Success passes. Unreachable and AccessDenied get their own issues, and every other
        /// status uses the fallback; for example, ProtocolError while subscribing becomes
        /// AncsUnavailable.
        /// </summary>
        private static void RequireSuccess(
            GattCommunicationStatus status,
            BluetoothIssue fallback) =>
            _ = status switch
            {
                GattCommunicationStatus.Success => 0,
                GattCommunicationStatus.Unreachable => throw new AncsConnectionException(BluetoothIssue.DeviceUnavailable),
                GattCommunicationStatus.AccessDenied => throw new AncsConnectionException(BluetoothIssue.AccessDenied),
                _ => throw new AncsConnectionException(fallback)
            };

        public void CheckConnection()
        {
            // Throws rather than returning a flag. A null session counts as inactive.
            if (Volatile.Read(ref _disposed) != 0 ||
                _device.ConnectionStatus != BluetoothConnectionStatus.Connected ||
                _session?.SessionStatus != GattSessionStatus.Active)
                throw new System.IO.IOException("Bluetooth disconnected.");
        }

        private void ConnectionChanged(BluetoothLEDevice sender, object args)
        {
            // Reading ConnectionStatus can throw; that case is also treated as a disconnect.
            if (Volatile.Read(ref _disposed) != 0) return;
            try
            {
                if (sender.ConnectionStatus != BluetoothConnectionStatus.Connected)
                    Break();
            }
            catch
            {
                Break();
            }
        }

        /// <summary>
        /// Any GATT service change ends the link instead of looking up the characteristics again.
        /// </summary>
        private void ServicesChanged(BluetoothLEDevice sender, object args) => Break();

        private void Break()
        {
            // Cancel can race with disposal of _closed, so ObjectDisposedException is swallowed
            // and late events can still call Break.
            try { _closed.Cancel(); } catch (ObjectDisposedException) { }
        }

        private void NotificationChanged(
            GattCharacteristic sender,
            GattValueChangedEventArgs args)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Empty packets or packets over 8 bytes are rejected by Bytes. Any parse or callback
            // exception breaks the link rather than escaping onto the Bluetooth thread.
            try { _notification(AncsNotice.Parse(Bytes(args.CharacteristicValue, 8))); }
            catch { Break(); }
        }

        private void DataChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            lock (_gate)
            {
                // Packets that arrive when no ReadAsync is pending are dropped.
                if (_response is null || _decoder is null || Volatile.Read(ref _disposed) != 0) return;
                try
                {
                    // Each fragment may be up to 18,000 bytes. A non-null result from the decoder
                    // completes the pending request; null leaves it waiting for more packets.
                    IReadOnlyDictionary<byte, string>? values = _decoder.Append(
                        Bytes(args.CharacteristicValue, 18_000));
                    if (values is not null) _response.TrySetResult(values);
                }
                catch (Exception)
                {
                    // A packet the decoder rejects is stored as a ChannelConflict failure, fails
                    // the pending request and breaks the link.
                    _failure = new AncsConnectionException(
                        BluetoothIssue.ChannelConflict);
                    _response.TrySetException(_failure);
                    Break();
                }
            }
        }

        private static byte[] Bytes(IBuffer value, uint limit)
        {
            // The size check runs before any copy, so the limit also caps the allocation.
            if (value.Length == 0 || value.Length > limit)
                throw new System.IO.InvalidDataException("Invalid Bluetooth packet size.");
            using var reader = DataReader.FromBuffer(value);
            var result = new byte[(int)value.Length];
            reader.ReadBytes(result);
            return result;
        }

        public async Task<IReadOnlyDictionary<byte, string>> ReadAsync(
            uint uid,
            byte[] attributes,
            CancellationToken token)
        {
            // The caller's token, closure of the link and the 8-second limit each cancel both the
            // queue wait and the reply wait.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _closed.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            // This wait sits outside the try block, so a timeout while queued neither breaks the
            // link nor releases a slot that was never taken.
            await _requests.WaitAsync(timeout.Token);
            // RunContinuationsAsynchronously stops the awaiting code from running inline on the
            // Bluetooth thread while DataChanged still holds _gate.
            var completion = new TaskCompletionSource<IReadOnlyDictionary<byte, string>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                CheckConnection();
                // The decoder and completion are installed before the request is written, so a
                // reply that arrives before the write returns is still caught.
                lock (_gate)
                {
                    _decoder = new AncsResponse(uid, attributes);
                    _response = completion;
                }
                using var writer = new DataWriter();
                writer.WriteBytes(AncsProtocol.Request(uid, attributes));
                GattWriteResult result = await _control!.WriteValueWithResultAsync(
                    writer.DetachBuffer(), GattWriteOption.WriteWithResponse)
                    .AsTask(timeout.Token);
                // Protocol error 0xA2 becomes AncsNotificationGoneException, which is rethrown
                // without breaking the link.
                if (result.Status == GattCommunicationStatus.ProtocolError &&
                    result.ProtocolError == 0xA2)
                    throw new AncsNotificationGoneException();
                RequireSuccess(result.Status, BluetoothIssue.ConnectionLost);
                return await completion.Task.WaitAsync(timeout.Token);
            }
            catch (AncsNotificationGoneException)
            {
                throw;
            }
            catch (Exception exception)
            {
                // A cancellation that came from neither the caller nor link closure can only be
                // the 8-second limit, and it is reported as a Timeout. Every other failure breaks
                // the link.
                bool written = exception is OperationCanceledException &&
                    !token.IsCancellationRequested && !_closed.IsCancellationRequested;
                Break();
                // A decoding failure recorded by DataChanged takes precedence over the exception
                // caught here.
                if (_failure is not null) throw _failure;
                if (written) throw new AncsConnectionException(BluetoothIssue.Timeout);
                throw;
            }
            finally
            {
                // Clearing the slots under the lock stops late packets from a finished request
                // from reaching the next request's decoder.
                lock (_gate) { _response = null; _decoder = null; }
                _requests.Release();
            }
        }

        private static void Release(Action action)
        {
            try { action(); } catch { /* shutdown remains best-effort */ }
        }
    }
}
