/*
 * Lets the user choose how the app reaches a phone (cloud, Phone Link, iPhone over Bluetooth,
 * Android ADB over USB or Wi-Fi, iOS shortcuts, or automatic) and a monitoring profile, then
 * writes the choice into the shared settings and saves it to disk. The constructor fills the
 * controls from the settings, and Mode_Changed shows or hides panels and updates the hint whenever
 * a mode button changes. Listing paired Bluetooth devices and probing the chosen iPhone run
 * asynchronously, and two flags keep them from overlapping; a running probe is cancelled when the
 * mode, the selection or the window goes away. Saving persists on a worker thread, rolls the
 * in-memory settings back if it fails, and the window refuses to close while it runs. Android
 * pairing runs "adb pair" with a six-digit code under a 15-second timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DaltaVo.Models;
using DaltaVo.Services;

namespace DaltaVo;

public partial class ConnectionWindow : Window
{
    private readonly string _basePath;
    /// <summary>
    /// The same settings object is read in the constructor and changed by Save_Click, which
    /// restores the old values if writing fails.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IosIntegrationService? _ios;
    private readonly CloudSyncService? _cloud;
    /// <summary>
    /// Cancelled by the Closed handler; async handlers check it after each await so they stop
    /// touching controls of a closed window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The probe is called through this delegate rather than directly, so BluetoothTest_Click
    /// depends only on its signature.
    /// </summary>
    private Func<string, CancellationToken, Task<BluetoothProbeResult>> _probeBluetooth = IphoneBluetoothService.ProbeAsync;
    /// <summary>
    /// True while Save_Click writes the file; the Closing handler refuses to close, and the probe's
    /// finally block leaves Save disabled.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// This flag and _probingBluetooth make refresh and probe mutually exclusive: each handler
    /// returns at once if either is set.
    /// </summary>
    private bool _findingBluetooth;
    private bool _probingBluetooth;
    /// <summary>
    /// Non-null only while a probe runs; Mode_Changed and BluetoothSelection_Changed cancel through
    /// it.
    /// </summary>
    private CancellationTokenSource? _bluetoothProbeCancellation;

    public ConnectionWindow(string basePath, AppSettings settings, IosIntegrationService? ios = null, CloudSyncService? cloud = null)
    {
        _basePath = basePath;
        _settings = settings;
        _ios = ios;
        _cloud = cloud;
        InitializeComponent();
        // В релей-только сборке облачный режим недоступен — прячем кнопку целиком.
        if (_cloud?.RelayOnly == true)
        {
            CloudMode.Visibility = Visibility.Collapsed;
        }
        EndpointBox.Text = settings.AdbWifiEndpoint;
        // Выбранный раньше iPhone показываем сразу, без ожидания списка Windows.
        if (IphoneBluetoothService.ValidDeviceId(settings.IphoneBluetoothDeviceId))
        {
            // A placeholder entry with the saved id lets Save keep the previous device without
            // first refreshing the list from Windows.
            BluetoothDevices.Items.Add(new PairedBluetoothPhone(
                settings.IphoneBluetoothDeviceId, "Сохранённый iPhone · обновите список"));
            BluetoothDevices.SelectedIndex = 0;
        }
        // Stored values that NormalizeMode does not map to one of the listed modes fall to the
        // default branch and select automatic mode.
        switch (ConnectionOptions.NormalizeMode(settings.ConnectionMode))
        {
            case "cloud": CloudMode.IsChecked = true; break;
            case "phone-link": PhoneLinkMode.IsChecked = true; break;
            case "ios-bluetooth": BluetoothMode.IsChecked = true; break;
            case "adb-usb": UsbMode.IsChecked = true; break;
            case "adb-wifi": WifiMode.IsChecked = true; break;
            case "ios": IosMode.IsChecked = true; break;
            default: AutoMode.IsChecked = true; break;
        }
        switch (ConnectionOptions.NormalizeProfile(settings.MonitoringProfile))
        {
            case "responsive": ResponsiveProfile.IsChecked = true; break;
            case "economy": EconomyProfile.IsChecked = true; break;
            default: BalancedProfile.IsChecked = true; break;
        }
        // Closing is vetoed while a save is in progress, so the dialog cannot go away halfway
        // through writing the settings.
        Closing += (_, e) =>
        {
            if (_saving)
            {
                e.Cancel = true;
            }
        };
        Closed += (_, _) => _lifetime.Cancel();
    }

    /// <summary>
    /// Checks run in a fixed order and the first checked button wins; "auto" results only when none
    /// of the six other buttons is checked.
    /// </summary>
    private string SelectedMode
        => CloudMode.IsChecked == true
            ? "cloud"
            : IosMode.IsChecked == true
                ? "ios"
                : BluetoothMode.IsChecked == true
                    ? "ios-bluetooth"
                    : PhoneLinkMode.IsChecked == true
                        ? "phone-link"
                        : UsbMode.IsChecked == true
                            ? "adb-usb"
                            : WifiMode.IsChecked == true
                                ? "adb-wifi"
                                : "auto";

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can fire before every named element exists, for example while the XAML is
        // still being loaded, so it returns until WifiPanel is assigned.
        if (WifiPanel is null) return;
        // Leaving the Bluetooth mode cancels a probe that may still be running.
        if (SelectedMode != "ios-bluetooth")
        {
            _bluetoothProbeCancellation?.Cancel();
        }
        WifiPanel.Visibility = WifiMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        IosSetupBtn.Visibility = IosMode.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The cloud setup button is usable only when a cloud service was passed to the
        // constructor.
        CloudSetupBtn.IsEnabled = _cloud is not null;
        BluetoothPanel.Visibility = BluetoothMode.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        // The profile choice is shown only for the auto, Phone Link, ADB USB and ADB Wi-Fi modes.
        ProfilePanel.Visibility = IosMode.IsChecked == true || CloudMode.IsChecked == true || BluetoothMode.IsChecked == true
            ? Visibility.Collapsed : Visibility.Visible;
        // Короткое объяснение выбранного способа подключения.
        ModeHint.Text = SelectedMode switch
        {
            "cloud" => "Один аккаунт с сайтом: новые донаты приходят в приложение, общие настройки и 8 дизайнов синхронизируются. iPhone подключается по QR без туннеля. Интернет нужен на телефоне и ПК.",
            "phone-link" => "Для iPhone в играх используйте Bluetooth и «Связь с телефоном» на ПК. Разрешите обмен уведомлениями в настройках Bluetooth iPhone. На ПК оставьте открытой вкладку уведомлений и проверьте, что в ней виден полный текст Kaspi. После этого запустите мониторинг DaltaVo. Команда iOS для этого способа не нужна.",
            "adb-usb" => "Включите отладку по USB на Android и разрешите доступ этому компьютеру. Сканирование окон Phone Link отключено. Нужен установленный ADB.",
            "adb-wifi" => "Беспроводная отладка Android 11+. Для первого подключения используйте код сопряжения ниже. Сканирование Phone Link отключено. Нужен установленный ADB.",
            "ios" => "Экспериментальное подключение через «Команды» iOS 27. Мастер поможет настроить HTTPS и команду. Доступность текста уведомлений и запуска в фоне зависит от устройства. Проверка связи в Safari не подтверждает работу команды.",
            "ios-bluetooth" => "Новые уведомления с iPhone напрямую, без команды iOS. Нужен Bluetooth LE на ПК. Сначала проверьте соединение ниже, затем приём нового уведомления перед эфиром.",
            _ => "При работающем Android ADB сканер Phone Link отдыхает. При обрыве связи включается резервный канал; одинаковые события двух каналов не всегда можно сопоставить. Для постоянного стрима лучше выбрать один источник.",
        };
    }

    /// <summary>
    /// Remembers the current selection, replaces the list with the phones Windows reports, and then
    /// restores that selection by id.
    /// </summary>
    private async void BluetoothRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_findingBluetooth || _probingBluetooth) return;
        _findingBluetooth = true;
        // The list and both buttons are disabled for the whole search so that neither a probe nor
        // a second search can start.
        BluetoothRefreshBtn.IsEnabled = BluetoothTestBtn.IsEnabled = BluetoothDevices.IsEnabled = false;
        var selected = BluetoothDevices.SelectedItem as PairedBluetoothPhone;
        try
        {
            var phones = await IphoneBluetoothService.FindPairedAsync(_lifetime.Token);
            // The window closed during the search, so the list is left alone.
            if (_lifetime.IsCancellationRequested) return;
            BluetoothDevices.Items.Clear();
            foreach (var phone in phones)
            {
                BluetoothDevices.Items.Add(phone);
            }
            // Привязка ПК к iPhone могла быть удалена после сохранения. Оставляем
            // устройство в списке, чтобы понятный тайм-аут подключения был полезен.
            if (selected is not null && !phones.Any(phone => phone.Id == selected.Id))
            {
                BluetoothDevices.Items.Add(selected);
            }
            if (selected is not null)
            {
                BluetoothDevices.SelectedValue = selected.Id;
            }
            BluetoothHint.Text = phones.Count == 0
                ? "Сопряжённый Bluetooth LE не найден. Подключите iPhone через «Связь с телефоном» и разрешите уведомления. Затем закройте её, не удаляя привязку, и обновите список."
                : "Выберите iPhone. На телефоне включите «Показ системных уведомлений» в Bluetooth → ⓘ рядом с ПК. Список может содержать другие Bluetooth-устройства — ANCS доступен только на iPhone.";
        }
        catch (Exception)
        {
            if (!_lifetime.IsCancellationRequested)
            {
                BluetoothHint.Text = "Не удалось получить список. Проверьте Bluetooth на ПК и повторите поиск.";
            }
        }
        finally
        {
            // Refresh and the list are re-enabled directly, but the test button goes through
            // UpdateBluetoothTestButton because it also needs a valid selection.
            _findingBluetooth = false;
            BluetoothRefreshBtn.IsEnabled = BluetoothDevices.IsEnabled = true;
            UpdateBluetoothTestButton();
        }
    }

    /// <summary>
    /// Enables the test button only when nothing is running and the selected entry has a valid
    /// device id. The null check covers calls made before the button exists.
    /// </summary>
    private void UpdateBluetoothTestButton()
    {
        if (BluetoothTestBtn is not null)
        {
            BluetoothTestBtn.IsEnabled = !_findingBluetooth
                && !_probingBluetooth
                && BluetoothDevices.SelectedItem is PairedBluetoothPhone phone
                && IphoneBluetoothService.ValidDeviceId(phone.Id);
        }
    }

    private void BluetoothSelection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A probe for the previous phone is cancelled so that its result is never shown as if it
        // belonged to the new selection.
        _bluetoothProbeCancellation?.Cancel();
        if (BluetoothHint is not null)
        {
            BluetoothHint.Text = "На iPhone включите Bluetooth → ⓘ рядом с ПК → Показ системных уведомлений. Нажмите «Проверить iPhone», затем сохраните настройки.";
        }
        UpdateBluetoothTestButton();
    }

    private async void BluetoothTest_Click(object sender, RoutedEventArgs e)
    {
        // Pattern matching both checks the selection and captures the phone whose id is probed.
        if (_probingBluetooth || _findingBluetooth
            || BluetoothDevices.SelectedItem is not PairedBluetoothPhone phone)
        {
            return;
        }
        _probingBluetooth = true;
        // Linked to _lifetime, so closing the window cancels the probe as well. The field is
        // cleared in finally, which runs before this source is disposed, so no one cancels a
        // disposed source.
        using var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(_lifetime.Token);
        _bluetoothProbeCancellation = cancellation;
        // Save is disabled too; Save_Click also returns while a probe runs.
        BluetoothTestBtn.IsEnabled = BluetoothRefreshBtn.IsEnabled
            = BluetoothDevices.IsEnabled = SaveBtn.IsEnabled = false;
        BluetoothHint.Text = "Проверяем обмен уведомлениями… Держите iPhone рядом с ПК и подтвердите запрос доступа, если он появится.";
        try
        {
            var result = await _probeBluetooth(phone.Id, cancellation.Token);
            // A probe can finish normally after it was cancelled, and that late result is not
            // shown.
            if (!cancellation.IsCancellationRequested)
            {
                BluetoothHint.Text = result.Message;
                // The hint is scrolled into view only while the window is loaded.
                if (IsLoaded)
                {
                    BluetoothHint.BringIntoView();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Отменённая проверка ничего не сообщает: её заменил новый выбор
            // или окно уже закрыто.
        }
        catch (Exception ex)
        {
            if (!cancellation.IsCancellationRequested)
            {
                // Other failures are classified and turned into a readable message, unless the
                // probe was already cancelled.
                BluetoothHint.Text = BluetoothDiagnostics.Explain(BluetoothDiagnostics.Classify(ex));
            }
        }
        finally
        {
            _bluetoothProbeCancellation = null;
            _probingBluetooth = false;
            BluetoothDevices.IsEnabled = BluetoothRefreshBtn.IsEnabled = true;
            // If a save were running, its own finally block re-enables Save.
            if (!_saving)
            {
                SaveBtn.IsEnabled = true;
            }
            UpdateBluetoothTestButton();
        }
    }

    private void BluetoothSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The ms-settings URI needs shell execution to open the Windows Bluetooth page; if it
            // fails, the user gets the path to open it by hand.
            Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true });
        }
        catch
        {
            ResultText.Text = "Откройте настройки Windows → Bluetooth и устройства.";
        }
    }

    private void CloudSetup_Click(object sender, RoutedEventArgs e)
    {
        if (_cloud is null)
        {
            ResultText.Text = "Облачное подключение недоступно.";
            return;
        }
        // Modal, with this window as owner, so the cloud setup finishes before this dialog is
        // usable again.
        new CloudConnectionWindow(_cloud) { Owner = this }.ShowDialog();
    }

    private void IosSetup_Click(object sender, RoutedEventArgs e)
    {
        if (_ios is null)
        {
            ResultText.Text = "Приёмник iPhone недоступен.";
            return;
        }
        new IosSetupWindow(_basePath, _settings, _ios) { Owner = this }.ShowDialog();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Returning while a probe runs keeps the saved device consistent with what is being
        // tested.
        if (_saving || _probingBluetooth) return;
        var endpoint = EndpointBox.Text.Trim();
        // An empty endpoint skips validation even in Wi-Fi mode and is saved as empty.
        if (SelectedMode == "adb-wifi" && endpoint.Length > 0 && !ConnectionOptions.IsValidEndpoint(endpoint))
        {
            ResultText.Text = "Укажите IPv4:порт, например 192.168.1.10:37099.";
            return;
        }
        var selectedPhone = BluetoothDevices.SelectedItem as PairedBluetoothPhone;
        // If nothing is selected, the previously saved device id is kept.
        var bluetoothDevice = selectedPhone?.Id ?? _settings.IphoneBluetoothDeviceId;
        if (SelectedMode == "ios-bluetooth" && !IphoneBluetoothService.ValidDeviceId(bluetoothDevice))
        {
            ResultText.Text = "Обновите список и выберите сопряжённый iPhone.";
            return;
        }
        // Snapshot of the four fields that are about to change, used to roll back if saving fails.
        var previous = (_settings.ConnectionMode, _settings.AdbWifiEndpoint,
            _settings.MonitoringProfile, _settings.IphoneBluetoothDeviceId);
        _settings.ConnectionMode = SelectedMode;
        _settings.IphoneBluetoothDeviceId = bluetoothDevice;
        _settings.AdbWifiEndpoint = endpoint;
        // Balanced is the fallback when neither of the other profiles is checked.
        _settings.MonitoringProfile = ResponsiveProfile.IsChecked == true ? "responsive"
            : EconomyProfile.IsChecked == true ? "economy" : "balanced";
        _saving = true;
        SaveBtn.IsEnabled = CancelBtn.IsEnabled = false;
        try
        {
            // The file is written off the UI thread so the dialog stays responsive.
            await Task.Run(() => SettingsService.Save(_settings, _basePath));
            // Cleared before DialogResult is set, because setting it closes the window and the
            // Closing handler would cancel while _saving is still true.
            _saving = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            (_settings.ConnectionMode, _settings.AdbWifiEndpoint,
                _settings.MonitoringProfile, _settings.IphoneBluetoothDeviceId) = previous;
            AppLog.Error("connection-save", ex);
            ResultText.Text = "Не удалось сохранить настройки. Проверьте доступ к папке приложения.";
        }
        finally
        {
            _saving = false;
            SaveBtn.IsEnabled = CancelBtn.IsEnabled = true;
        }
    }

    private async void Pair_Click(object sender, RoutedEventArgs e)
    {
        var endpoint = PairEndpointBox.Text.Trim();
        var code = PairCodeBox.Password;
        // The code must be exactly six ASCII digits; "12345a" and "1234567" are both rejected
        // before ADB is started.
        if (!ConnectionOptions.IsValidEndpoint(endpoint)
            || code.Length != 6 || !code.All(c => c is >= '0' and <= '9'))
        {
            ResultText.Text = "Введите IP:порт из окна сопряжения и шестизначный код.";
            return;
        }
        PairBtn.IsEnabled = false;
        ResultText.Text = "Сопряжение… Оставьте окно с кодом на телефоне открытым.";
        try
        {
            // Prefer a local bundled adb.exe when it exists; otherwise let ADB from PATH decide.
            string[] candidates =
            {
                Path.Combine(_basePath, "adb.exe"),
                Path.GetFullPath(Path.Combine(_basePath, "..", "adb.exe")),
            };
            // Uses the first adb.exe that exists, checking the application folder and then its
            // parent; otherwise "adb" is resolved by the operating system.
            var start = new ProcessStartInfo(candidates.FirstOrDefault(File.Exists) ?? "adb")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each argument separately, so the endpoint needs no manual
            // quoting.
            start.ArgumentList.Add("pair");
            start.ArgumentList.Add(endpoint);
            // The process work runs on a worker thread, and the result comes back as a single
            // success flag.
            var ok = await Task.Run(async () =>
            {
                using var process = Process.Start(start) ?? throw new IOException("ADB could not start.");
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // Pairing is abandoned after 15 seconds, or earlier if the window closes.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                try
                {
                    // Both streams are already being read before the code is written and stdin is
                    // closed, so a full output pipe cannot stall the process.
                    var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
                    var error = process.StandardError.ReadToEndAsync(timeout.Token);
                    await process.StandardInput.WriteLineAsync(code);
                    process.StandardInput.Close();
                    await process.WaitForExitAsync(timeout.Token);
                    var result = await output;
                    await error;
                    // Success needs both a zero exit code and "Successfully paired" somewhere in
                    // standard output, in any letter case.
                    return process.ExitCode == 0 && result.Contains("Successfully paired", StringComparison.OrdinalIgnoreCase);
                }
                finally
                {
                    // A process still running after a timeout is killed along with its children;
                    // errors while killing are ignored.
                    try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
                    catch { }
                }
            });
            if (!_lifetime.IsCancellationRequested)
            {
                ResultText.Text = ok
                    ? "Сопряжение выполнено. В поле подключения укажите порт с главного экрана беспроводной отладки и сохраните настройки."
                    : "Сопряжение не удалось. Проверьте код, порт сопряжения и общую сеть Wi-Fi.";
            }
        }
        catch (OperationCanceledException)
        {
            if (!_lifetime.IsCancellationRequested)
            {
                ResultText.Text = "Время ожидания истекло. Откройте новый код сопряжения на телефоне.";
            }
        }
        catch (Exception)
        {
            if (!_lifetime.IsCancellationRequested)
            {
                ResultText.Text = "Не удалось запустить ADB. Установите Android Platform Tools или положите adb.exe и его DLL рядом с DaltaVo.exe.";
            }
        }
        finally
        {
            // The code field is cleared after every attempt, whether or not pairing succeeded.
            PairCodeBox.Clear();
            PairBtn.IsEnabled = true;
        }
    }
}
