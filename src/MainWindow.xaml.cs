/*
 * Builds every service once, wiring them to the same donation, queue and bank instances, and
 * starts reading donations in the mode the settings name. StartReading always calls StopReading
 * first, so switching modes stops every reader before the chosen one starts. Refresh pushes the
 * status to Bridge every two seconds and whenever a service raises a change; other threads reach
 * it through RefreshLater. Other windows open from here with this window as owner, and closing it
 * disposes the services in Shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DaltaVo.Models;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;

namespace DaltaVo
{
    /// <summary>
    /// The main window: it creates one of each service over the same instances, starts reading bank
    /// notifications the way the connection settings say, and opens every other window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly string _basePath;
        private readonly AppSettings _settings;
        private readonly DonationService _donations;
        private readonly DonationQueueService _queue;
        private readonly BankIntegrationService _banks;
        private readonly MusicQueueService _music;
        private readonly RouletteService _roulette;
        private readonly StudioDataService _studio;
        private readonly LocalWebServer _server;
        private readonly CloudSyncService _cloud;
        private readonly MonitorService _monitor;
        private readonly IphoneBluetoothService _bluetooth;
        private readonly IosIntegrationService _ios;
        /// <summary>
        /// True between StartReading and StopReading; Refresh and the toggle read it.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// The last message for the user; StartReading clears it, and the server, adb, bank and
        /// browser paths set it.
        /// </summary>
        private string _feedback = "";
        /// <summary>
        /// The single open history window, or null; donation events reach it only while it is open.
        /// </summary>
        private DonationsWindow? _history;

        public MainWindow(string basePath, string hwid, AppSettings settings)
        {
            _basePath = basePath;
            _settings = settings;
            InitializeComponent();
            // Only the cloud edition keeps the window style from the markup.
            if (!App.CloudBridgeEdition) WindowStyle = WindowStyle.SingleBorderWindow;
            // The creation order follows the constructor arguments: each service takes ones made
            // before it.
            _donations = new DonationService(basePath, settings);
            _queue = new DonationQueueService(_donations, basePath);
            _banks = new BankIntegrationService(basePath, settings, _queue);
            _music = new MusicQueueService(basePath, settings, _donations);
            _roulette = new RouletteService(basePath, _donations);
            _studio = new StudioDataService(_donations);
            _server = new LocalWebServer(basePath, settings, _donations, _queue, hwid, _music, _roulette, _studio, _banks);
            // The cloud service needs the server's settings adapter and the server needs the cloud
            // service, so they are linked in two steps.
            _cloud = new CloudSyncService(basePath, settings, _queue, _server.CreateCloudSettingsAdapter(), App.CloudBridgeEdition);
            _server.AttachCloudSync(_cloud);
            // Phone Link rests while the Android companion pings; only bank texts are admitted.
            _monitor = new MonitorService { NotificationFilter = _banks.IsPhoneCandidate, BankWindowFilter = _banks.IsBankWindow, PreferAndroid = () => LocalWebServer.AndroidConnected };
            _monitor.ConfigureStore(basePath);
            _monitor.SetLogPath(Path.Combine(basePath, "logs", "monitor.log"));
            // A text the bank check refuses is logged and not retried; a storage error is retried
            // by the next scan.
            _monitor.OnNotificationDetected += (text, id) => { try { _banks.ReceivePhone(text, id); } catch (ArgumentException ex) { AppLog.Error("phone-link", ex); } };
            _bluetooth = new IphoneBluetoothService(_banks);
            _ios = new IosIntegrationService(basePath, settings, _donations, _queue, _banks);

            // These Bridge callbacks tie the window's controls to the methods below.
            Bridge.CloudRequested = () => new CloudConnectionWindow(_cloud) { Owner = this }.ShowDialog();
            Bridge.PhoneRequested = OpenConnection;
            // The toggle flips reading and redraws at once rather than waiting for the timer.
            Bridge.ToggleRequested = () => { if (_reading) StopReading(); else StartReading(); Refresh(); };
            Bridge.BanksChanged = SaveBanks;
            // The bank checkboxes start from the saved selection.
            Bridge.SetBanks(settings.EnabledBankIds);
            _cloud.Changed += RefreshLater;
            _bluetooth.Changed += RefreshLater;
            _monitor.OnPhoneLinkStatusChanged += _ => RefreshLater();
            _queue.OnQueueCountChanged += _ => RefreshLater();
            // The null-conditional call drops events while no history window is open.
            _donations.OnNewDonation += item => _history?.AddDonation(item);
            _donations.DonationRemoved += item => _history?.RemoveDonation(item.Id);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) => Refresh();
            timer.Start();
            // The timer stops first so Refresh doesn't run against services being disposed.
            Closed += (_, _) => { timer.Stop(); Shutdown(); };

            // Any start failure is logged and reported with the busy-port message; the rest of the
            // window keeps working.
            try { _server.Start(); }
            catch (Exception ex) { AppLog.Error("web-server", ex); _feedback = "Порт 9999 занят: виджеты OBS недоступны. Закройте другую копию программы."; }
            // Cloud sync runs whatever the mode; StartReading only asks it for an early pass in
            // the cloud mode.
            _cloud.Start();
            StartReading();
            Refresh();
        }

        private void RefreshLater() { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(Refresh)); }

        private void Refresh()
        {
            var mode = ConnectionOptions.NormalizeMode(_settings.ConnectionMode);
            // In the ios arm the last outcome is appended unless it is missing or "none"; the
            // default arm covers phone-link and auto, where Phone Link is the fallback while
            // Android is connected.
            var reader = !_reading ? "Приём остановлен." : mode switch
            {
                "cloud" => "Донаты приходят из облачного аккаунта.",
                "ios-bluetooth" => _bluetooth.Status.Message,
                "ios" => _ios.GetStatus() is { Listening: true } ios ? "iPhone «Команды»: приёмник слушает" + (ios.LastOutcome is { } last and not "none" ? " · последнее: " + last : "") : "iPhone «Команды»: приёмник не запущен.",
                "adb-usb" or "adb-wifi" => LocalWebServer.AndroidConnected ? "Android на связи." : "Ждём Android: проверьте ADB и приложение на телефоне.",
                _ => LocalWebServer.AndroidConnected ? "Android на связи; Phone Link в резерве." : _monitor.ReadStatus,
            };
            Bridge.Update(_cloud, reader, _reading, true, _feedback);
        }

        /// <summary>
        /// auto: Phone Link, resting while Android pings, plus adb reverse for a USB phone.
        /// </summary>
        private void StartReading()
        {
            // Stopping first means a repeated call or a mode change never leaves the previous
            // reader running.
            StopReading();
            _server.Receiving = _cloud.Receiving = true;
            // Poll interval per profile: 750 ms responsive, 3000 ms economy, 1500 ms otherwise.
            _monitor.PollIntervalMs = ConnectionOptions.NormalizeProfile(_settings.MonitoringProfile) switch { "responsive" => 750, "economy" => 3000, _ => 1500 };
            _feedback = "";
            switch (ConnectionOptions.NormalizeMode(_settings.ConnectionMode))
            {
                case "phone-link": _monitor.Start(); break;
                case "ios-bluetooth":
                    // The Bluetooth start is not awaited; its progress shows through the service's
                    // Changed event and Status.
                    if (IphoneBluetoothService.ValidDeviceId(_settings.IphoneBluetoothDeviceId)) _ = _bluetooth.StartAsync(_settings.IphoneBluetoothDeviceId);
                    else _feedback = "Выберите iPhone в окне «Подключение телефона».";
                    break;
                case "ios":
                    // The receiver is started even while it is switched off, with feedback
                    // pointing to the wizard; any start failure is logged and reported as the port
                    // being busy.
                    try { _ios.Start(); _ios.SetReceiving(true); if (!_ios.Enabled) _feedback = "Включите приёмник в мастере «Настроить iPhone…»."; }
                    catch (Exception ex) { AppLog.Error("ios-start", ex); _feedback = "Порт 10001 занят: приёмник iPhone не запущен."; }
                    break;
                // The cloud mode has no local reader; it wakes the sync loop so pulling starts
                // without the 30-second wait.
                case "cloud": _cloud.RequestSync(); break;
                case "adb-usb": _ = AdbReverseAsync(null); break;
                case "adb-wifi": _ = AdbReverseAsync(_settings.AdbWifiEndpoint); break;
                // The default, covering auto, runs Phone Link and also tries adb reverse for a USB
                // phone.
                default: _monitor.Start(); _ = AdbReverseAsync(null); break;
            }
            // Set after the switch even when a mode failed to start, so the toggle can still stop
            // it.
            _reading = true;
        }

        private void StopReading()
        {
            // Every reader is stopped whatever mode was running, since the settings may have
            // changed since the start.
            _monitor.Stop();
            _ = _bluetooth.StopAsync();
            _ios.Stop();
            _server.Receiving = _cloud.Receiving = false;
            _reading = false;
        }

        /// <summary>
        /// adb reverse lets the Android companion reach 127.0.0.1:9999 on this PC; over Wi-Fi the
        /// phone is connected first.
        /// </summary>
        private async Task AdbReverseAsync(string? endpoint)
        {
            // adb.exe is looked for beside the program and one folder up; failing both, the bare
            // name is resolved by Process.Start through PATH.
            string[] candidates = { Path.Combine(_basePath, "adb.exe"), Path.GetFullPath(Path.Combine(_basePath, "..", "adb.exe")) };
            var adb = candidates.FirstOrDefault(File.Exists) ?? "adb";
            async Task<int> Run(params string[] arguments)
            {
                var start = new ProcessStartInfo(adb) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // ArgumentList passes each argument separately, so an endpoint needs no quoting.
                foreach (var argument in arguments) start.ArgumentList.Add(argument);
                using var process = Process.Start(start)!;
                // Output is redirected but not read; only the exit code matters.
                await process.WaitForExitAsync();
                return process.ExitCode;
            }
            // Failing to start adb at all lands in the catch below with the install message.
            try
            {
                if (!string.IsNullOrEmpty(endpoint))
                {
                    if (!ConnectionOptions.IsValidEndpoint(endpoint)) { _feedback = "Укажите адрес телефона для ADB по Wi-Fi."; return; }
                    // The connect result is not checked; a failed connect shows up as a non-zero
                    // exit from reverse.
                    await Run("connect", endpoint);
                }
                // Over Wi-Fi, -s picks the device by the endpoint just connected.
                var code = string.IsNullOrEmpty(endpoint) ? await Run("reverse", "tcp:9999", "tcp:9999") : await Run("-s", endpoint, "reverse", "tcp:9999", "tcp:9999");
                // Exit code 0 clears the message; any other code asks for the phone and USB
                // debugging.
                _feedback = code == 0 ? "" : "ADB не нашёл телефон. Подключите его и разрешите отладку.";
            }
            catch (Exception ex) { AppLog.Error("adb", ex); _feedback = "ADB не найден. Установите Android Platform Tools."; }
            // The redraw is queued through the dispatcher rather than calling Refresh directly.
            RefreshLater();
        }

        private void OpenConnection()
        {
            // A saved change of mode takes effect at once.
            if (new ConnectionWindow(_basePath, _settings, _ios, _cloud) { Owner = this }.ShowDialog() == true) StartReading();
            Refresh();
        }

        private void SaveBanks(string[] enabled)
        {
            // The selection is saved as a JSON object with an enabled array; on failure the
            // checkboxes go back to the saved selection, so they don't show banks that weren't
            // stored.
            try { _banks.SaveSelection(new JObject { ["enabled"] = new JArray(enabled) }); _feedback = "Банки сохранены."; }
            catch (Exception ex) { AppLog.Error("banks-save", ex); _feedback = "Не удалось сохранить банки."; Bridge.SetBanks(_settings.EnabledBankIds); }
            Refresh();
        }

        private static Color Hex(string value, string fallback)
        {
            // A string that fails with FormatException falls back to the given default; the
            // fallbacks passed in this file are fixed hex colours.
            try { return (Color)ColorConverter.ConvertFromString(value); }
            catch (FormatException) { return (Color)ColorConverter.ConvertFromString(fallback); }
        }

        private void Connection_Click(object sender, RoutedEventArgs e) => OpenConnection();
        private void Cloud_Click(object sender, RoutedEventArgs e) => Bridge.CloudRequested?.Invoke();
        private void Chat_Click(object sender, RoutedEventArgs e) => new StreamChatWindow(_cloud) { Owner = this }.Show();
        /// <summary>
        /// The callback lets the design window repaint this window's background from the saved
        /// theme colour.
        /// </summary>
        private void Design_Click(object sender, RoutedEventArgs e) => new DesignWindow(_basePath, _settings, () => Background = new SolidColorBrush(Hex(_settings.ThemeBgHex, "#1C1C20"))) { Owner = this }.ShowDialog();
        private void AlertMedia_Click(object sender, RoutedEventArgs e) => new AlertMediaWindow(_basePath, _settings) { Owner = this }.ShowDialog();

        private void History_Click(object sender, RoutedEventArgs e)
        {
            // Only one history window: a second click brings the open one forward.
            if (_history is not null) { _history.Activate(); return; }
            // Removal runs on the thread pool so the history window isn't blocked while it
            // completes.
            _history = new DonationsWindow(_donations.GetHistorySnapshot(), Hex(_settings.ThemeBgHex, "#1C1C20"), Hex(_settings.ThemeAccentHex, "#DC2626"),
                Hex("#FFD166", "#FFD166"), Hex("#A0A0C0", "#A0A0C0"), id => Task.Run(() => _donations.RemoveDonation(id))) { Owner = this };
            // Clearing the field lets the next click open a new window and stops events going to a
            // closed one.
            _history.Closed += (_, _) => _history = null;
            _history.Show();
        }

        private void Studio_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute opens the studio page in the default browser, and the process handle
            // is disposed at once; if that fails, the user is told to open the page by hand.
            try { using (Process.Start(new ProcessStartInfo("http://localhost:9999/") { UseShellExecute = true })) { } }
            catch { _feedback = "Откройте http://localhost:9999/ в браузере."; Refresh(); }
        }

        private void ForgetLicense_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, "Отключить лицензию на этом ПК? Программа закроется, при следующем запуске нужен ключ.", "Лицензия", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            ((App)Application.Current).ForgetDesktopActivation();
            // The activation is forgotten and the key cleared before saving, so the next start
            // asks for a key.
            _settings.LicenseKey = "";
            SettingsService.Save(_settings, _basePath);
            Application.Current.Shutdown();
        }

        private void Shutdown()
        {
            // The history window closes first, and its Closed handler clears _history so no more
            // donation events reach it.
            _history?.Close();
            _monitor.Dispose();
            // Run off the UI thread, so DisposeAsync's awaits do not wait for the thread blocked here.
            try { Task.Run(() => _bluetooth.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(3)); } catch (Exception ex) { AppLog.Error("bluetooth-stop", ex); }
            _ios.Dispose();
            _cloud.Dispose();
            _server.Stop();
            _roulette.Dispose();
            _studio.Dispose();
            _queue.Dispose();
        }
    }
}
