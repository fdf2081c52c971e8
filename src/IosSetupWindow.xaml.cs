/*
 * Runs a wizard that turns on the local receiver, gets a public address for it, checks that the
 * address reaches this PC, makes a device key and shows a pairing QR code. The address can be the
 * user's own, a quick tunnel or an ngrok tunnel. Every button handler goes through Run, which
 * shows expected errors in StatusText and then calls Refresh; a one-second timer and tunnel events
 * call Refresh as well. Pairing needs an address checked and a key made while this window is open,
 * because _checkedEndpoint and _key live only as long as the window. Closing the window cancels
 * pending work and any pairing in progress.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using DaltaVo.Models;
using DaltaVo.Services;

namespace DaltaVo;

/// <summary>
/// The iPhone Shortcuts wizard: the receiver, a public HTTPS address and its check, the bank, the
/// device key, the pairing QR code and the live status.
/// </summary>
public partial class IosSetupWindow : Window
{
    private readonly string _basePath;
    private readonly AppSettings _settings;
    private readonly IosIntegrationService _ios;
    /// <summary>
    /// Cancelled when the window closes; tunnel starts and address checks take its token so they
    /// stop with the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The key from the last rotation in this window; pairing needs it in plain form, and an older
    /// key is not shown again.
    /// </summary>
    private string? _key;
    /// <summary>
    /// The address whose check came back reachable; null until a check passes and again after any
    /// new tunnel or address choice.
    /// </summary>
    private string? _checkedEndpoint;
    // The address whose check verdict is on screen; it stays until the address changes.
    private string? _verdictEndpoint;

    public IosSetupWindow(string basePath, AppSettings settings, IosIntegrationService ios)
    {
        _basePath = basePath;
        _settings = settings;
        _ios = ios;
        InitializeComponent();
        EnabledBox.IsChecked = ios.Enabled;
        TestModeBox.IsChecked = ios.ShortcutTestMode;
        EndpointBox.Text = settings.IosPublicEndpoint;
        NgrokBox.Text = "";
        BankBox.ItemsSource = ios.Setup.Banks.Where(bank => bank.Enabled).ToArray();
        BankBox.SelectedIndex = 0;
        ios.Setup.Tunnel.Changed += TunnelChanged;
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        // Without the unsubscribe, the tunnel service would keep calling into the closed window.
        Closed += (_, _) => { _lifetime.Cancel(); _timer.Stop(); ios.Setup.Tunnel.Changed -= TunnelChanged; ios.Setup.CancelPairing(); };
        Refresh();
    }

    /// <summary>
    /// Tunnel events may come from another thread, so Refresh is queued through the dispatcher;
    /// once the window is closing, events are ignored.
    /// </summary>
    private void TunnelChanged(IosTunnelStatus status) { if (!_lifetime.IsCancellationRequested) Dispatcher.BeginInvoke(new Action(Refresh)); }

    private void Refresh()
    {
        var receiver = _ios.GetStatus();
        ReceiverText.Text = !receiver.Enabled ? "Приёмник выключен."
            : (receiver.Listening ? "Слушает 127.0.0.1:10001" : "Не запущен") + (receiver.Receiving ? " · приём включён" : " · приём на паузе")
              + (receiver.HasKey ? "" : " · нет ключа") + (receiver.LastReceivedUtc is { } at ? $" · последнее: {at.ToLocalTime():HH:mm:ss} ({receiver.LastOutcome})" : "")
              + (receiver.LastError is { } error ? " · ошибка: " + error : "");
        // Download progress is shown in whole mebibytes by integer division: 15,728,640 of
        // 52,428,800 bytes shows as 15 of 50, and an unknown total shows 0; states other than the
        // four listed, such as stopped, keep the current text.
        var tunnel = _ios.Setup.Tunnel.GetStatus();
        // The tunnel text is rewritten unless a stopped tunnel sits next to a checked address, or
        // a check verdict is on screen for the address Endpoint() gives now; so a verdict stays
        // until the user switches mode, edits the own address or the tunnel URL changes.
        if ((tunnel.State != "stopped" || _checkedEndpoint is null) && (_verdictEndpoint is null || _verdictEndpoint != Endpoint()))
            AddressText.Text = tunnel.State switch
            {
                "downloading" => $"Скачиваем cloudflared: {tunnel.DownloadedBytes / 1048576} из {(tunnel.TotalBytes ?? 0) / 1048576} МБ…",
                "starting" => "Запускаем туннель…",
                "ready" => "Адрес: " + tunnel.NotificationUrl + ". Нажмите «Проверить адрес».",
                "failed" => "Туннель не запустился: " + tunnel.ErrorCode,
                _ => AddressText.Text
            };
        var setup = _ios.Setup.GetStatus();
        // While pairing has an expiry, a countdown is shown; when it has none but the QR is still
        // visible, the pairing ended or was cancelled, so the image is hidden once.
        if (setup.PairingExpiresUtc is { } expires)
        {
            var left = expires - DateTime.UtcNow;
            // Minutes and zero-padded seconds: 125 seconds left shows 2:05.
            PairText.Text = left > TimeSpan.Zero ? $"Откройте камерой iPhone · осталось {(int)left.TotalMinutes}:{left.Seconds:00}" : "QR истёк. Создайте новый.";
        }
        else if (QrImage.Visibility == Visibility.Visible) { QrImage.Visibility = Visibility.Collapsed; PairText.Text = "QR истёк или отменён. Создайте новый."; }
        // A linked phone overrides the countdown text, adding the time and outcome of the last
        // shortcut run when there is one.
        if (setup.PhoneLinkedUtc is not null) PairText.Text = "iPhone привязан" + (setup.ShortcutTestUtc is { } test ? $" · команда сработала в {test.ToLocalTime():HH:mm:ss} ({setup.ShortcutOutcome})" : " · запустите команду для проверки.");
    }

    /// <summary>
    /// Null when the tunnel mode is chosen and the tunnel has no URL yet.
    /// </summary>
    private string? Endpoint() => OwnAddress.IsChecked == true ? EndpointBox.Text.Trim() : _ios.Setup.Tunnel.GetStatus().NotificationUrl;

    private async Task Run(Func<Task> action)
    {
        // Cancellation is swallowed only while the window is closing; ArgumentException,
        // InvalidOperationException and IOException are shown as their message, and the handlers
        // throw them on purpose to report a missing step.
        try { await action(); }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException) { StatusText.Text = ex.Message; }
        // Runs after success and after a shown error alike, so the status lines match the result
        // either way.
        Refresh();
    }

    private void Enabled_Click(object sender, RoutedEventArgs e) => _ = Run(() =>
    {
        bool enabled = EnabledBox.IsChecked == true;
        _ios.SetEnabled(enabled);
        // Turning on also resumes intake, since the receiver may have been left paused.
        if (enabled) { _ios.Start(); _ios.SetReceiving(true); } else _ios.Stop();
        return Task.CompletedTask;
    });

    private void Tunnel_Click(object sender, RoutedEventArgs e) => _ = Run(async () =>
    {
        // Any new tunnel or address choice forgets the earlier check, so pairing waits for a new
        // one.
        _checkedEndpoint = _verdictEndpoint = null;
        if (OwnAddress.IsChecked == true)
        {
            // An own address is only validated here; nothing is reachable-tested until the check
            // step.
            if (!IosSetupService.ValidEndpoint(EndpointBox.Text.Trim())) throw new ArgumentException("Укажите HTTPS-адрес с путём /api/integrations/ios/notifications.");
            AddressText.Text = "Адрес сохранён. Нажмите «Проверить адрес».";
            return;
        }
        if (NgrokTunnel.IsChecked == true)
        {
            var origin = IosTunnelService.NormalizeNgrokOrigin(NgrokBox.Text) ?? throw new ArgumentException("Укажите адрес ngrok, например https://name.ngrok-free.app.");
            var executable = IosTunnelService.FindNgrokExecutable(_basePath);
            if (executable is null)
            {
                var pick = new Microsoft.Win32.OpenFileDialog { Filter = "ngrok.exe|ngrok.exe" };
                // Cancelling the file picker returns without an error and without starting the
                // tunnel.
                if (pick.ShowDialog(this) != true) return;
                // Stored so the next run finds the executable without asking.
                IosTunnelService.RememberNgrokExecutable(_basePath, pick.FileName);
                executable = pick.FileName;
            }
            await _ios.Setup.Tunnel.StartNgrokAsync(origin, executable, _lifetime.Token);
        }
        else await _ios.Setup.Tunnel.StartAsync(_lifetime.Token);
    });

    private void StopTunnel_Click(object sender, RoutedEventArgs e) => _ = Run(() => _ios.Setup.Tunnel.StopAsync());

    private void Check_Click(object sender, RoutedEventArgs e) => _ = Run(async () =>
    {
        var endpoint = Endpoint() ?? throw new ArgumentException("Сначала запустите туннель или укажите свой адрес.");
        if (!_ios.Enabled) throw new InvalidOperationException("Включите приёмник (шаг 1).");
        // Disabled during the check so a second click can't start a parallel one; the finally
        // restores it even when the check throws.
        CheckBtn.IsEnabled = false;
        try
        {
            var check = await _ios.Setup.CheckEndpointAsync(endpoint, _lifetime.Token);
            // Only a reachable address counts as checked; a server-risk or no-answer verdict
            // clears it, and pairing then refuses.
            _checkedEndpoint = check.Status is IosEndpointStatus.Reachable or IosEndpointStatus.V3Available ? endpoint : null;
            // Set whatever the verdict, so Refresh keeps this text instead of overwriting it with
            // tunnel status.
            _verdictEndpoint = endpoint;
            AddressText.Text = check.Status switch
            {
                IosEndpointStatus.V3Available or IosEndpointStatus.Reachable => "Адрес ведёт на этот ПК: " + endpoint,
                IosEndpointStatus.ServerRisk => "Адрес ведёт на другой сервер. Не используйте его.",
                _ => "Адрес не отвечает: " + check.Code,
            };
            // A passing address is saved to the settings file, and the constructor puts it in
            // EndpointBox next time.
            if (_checkedEndpoint is not null) { _settings.IosPublicEndpoint = endpoint; SettingsService.Save(_settings, _basePath); }
        }
        finally { CheckBtn.IsEnabled = true; }
    });

    private void RotateKey_Click(object sender, RoutedEventArgs e) => _ = Run(() =>
    {
        // The confirmation appears only when a key already exists; answering No keeps the old key
        // and leaves _key unchanged.
        if (_ios.GetStatus().HasKey && MessageBox.Show(this, "Старый ключ перестанет работать. Создать новый?", "Ключ iPhone", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return Task.CompletedTask;
        _key = _ios.RotateKey();
        KeyBox.Text = _key;
        return Task.CompletedTask;
    });

    private void RevokeKey_Click(object sender, RoutedEventArgs e) => _ = Run(() =>
    {
        _ios.RevokeKey();
        // With _key cleared and the QR hidden, a fresh key is needed before pairing again.
        _key = null; KeyBox.Text = ""; QrImage.Visibility = Visibility.Collapsed;
        StatusText.Text = "Ключ отозван: iPhone больше не сможет отправлять уведомления.";
        return Task.CompletedTask;
    });

    private void Pair_Click(object sender, RoutedEventArgs e) => _ = Run(() =>
    {
        // The checks follow the wizard's order: address, then bank, then key.
        if (_checkedEndpoint is null) throw new InvalidOperationException("Сначала проверьте адрес (шаг 2).");
        if (BankBox.SelectedItem is not IosSetupBank bank) throw new ArgumentException("Включите банк в настройках банков.");
        if (_key is null) throw new InvalidOperationException("Создайте новый ключ (шаг 3): старый ключ нельзя показать снова.");
        var link = _ios.Setup.BeginPairing(_checkedEndpoint, bank.Id, _key);
        using var generator = new QRCodeGenerator();
        // Error correction level M; GetGraphic(8) draws 8 pixels per module.
        using var data = generator.CreateQrCode(link.Url, QRCodeGenerator.ECCLevel.M);
        using var qr = new PngByteQRCode(data);
        using var stream = new MemoryStream(qr.GetGraphic(8));
        // OnLoad makes the image read the whole stream during EndInit, so it no longer needs the
        // stream when the using block disposes it; Freeze makes it read-only.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        QrImage.Source = image; QrImage.Visibility = Visibility.Visible;
        return Task.CompletedTask;
    });

    private void TestMode_Click(object sender, RoutedEventArgs e) => _ = Run(() => { _ios.SetShortcutTestMode(TestModeBox.IsChecked == true); return Task.CompletedTask; });

    private void Preview_Click(object sender, RoutedEventArgs e) => _ = Run(() => { _ios.PreviewTest(); StatusText.Text = "Тестовый алерт отправлен в OBS."; return Task.CompletedTask; });

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
