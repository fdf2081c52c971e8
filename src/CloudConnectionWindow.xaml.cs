/*
 * Lets the user link this Windows app to the cloud sync service with a code, choose whether local
 * donations are forwarded, pair an iPhone through a time-limited QR code, and pick the local or
 * cloud version of conflicting settings sections. Each button handler runs its request through
 * RunAsync, which sets the busy flag, shows a progress message and rebuilds the controls through
 * Refresh. Service Changed events are posted to the dispatcher, which then calls Refresh. Closing
 * the window cancels the lifetime token, which ends pending requests and suppresses later UI
 * updates and error messages.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QRCoder;
using DaltaVo.Services;
using System.Diagnostics;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media.Imaging;

namespace DaltaVo
{
    public partial class CloudConnectionWindow : Window
    {
        /// <summary>
        /// _lifetime is cancelled only when the window closes; _qrDeadline is the Stopwatch
        /// timestamp at which the shown QR code expires.
        /// </summary>
        private readonly CloudSyncService _cloud; private readonly CancellationTokenSource _lifetime = new(); private readonly System.Windows.Threading.DispatcherTimer _qrTimer = new() { Interval = TimeSpan.FromSeconds(1) }; private long _qrDeadline;
        public CloudConnectionWindow(CloudSyncService cloud)
        {
            _cloud = cloud;
            InitializeComponent();
            _cloud.Changed += CloudChanged; ForwardChoice.IsChecked = _cloud.ForwardLocalDonations; ForwardChoice.IsEnabled = !_cloud.RelayOnly;
            // In relay-only mode the sync options and forwarding button are hidden, and the
            // forwarding checkbox stays disabled because Refresh also checks RelayOnly.
            if (_cloud.RelayOnly) { SyncOptions.Visibility = ForwardBtn.Visibility = Visibility.Collapsed; PageTitle.Text = "Подключение к облачной студии"; PageHint.Text = "Уведомления принимает этот компьютер, алерты и музыку показывает сайт."; ConnectBtn.Content = "Подключить аккаунт"; }
            _qrTimer.Tick += (_, _) => UpdateQr();
            // On close, pending requests are cancelled and the handler is detached so the service
            // stops calling Refresh. The QR image and entered code are also cleared.
            Closed += (_, _) => { _lifetime.Cancel(); _cloud.Changed -= CloudChanged; ClearQr(); CodeBox.Clear(); };
            Refresh();
        }
        /// <summary>
        /// Refresh is posted with BeginInvoke rather than called directly, and nothing is posted
        /// once the window is closed or the dispatcher is shutting down.
        /// </summary>
        private void CloudChanged() { if (!_lifetime.IsCancellationRequested && !Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(new Action(Refresh)); }
        private void Refresh()
        {
            if (_lifetime.IsCancellationRequested) return;
            var status = _cloud.Status;
            // While busy, the status line keeps RunAsync's progress text. Otherwise the pending
            // count is appended, e.g. "message · ожидают отправки: 3", with any relay error on a
            // new line.
            if (!busy) StatusText.Text = _cloud.ForwardLocalDonations || _cloud.RelayPending > 0 ? $"{status.Message} · ожидают отправки: {_cloud.RelayPending}" + (_cloud.RelayError == null ? "" : "\n" + _cloud.RelayError) : status.Message;
            PhoneBtn.IsEnabled = status.Connected && !busy; ConnectBtn.IsEnabled = !busy; ForwardBtn.IsEnabled = status.Connected && !busy; ForwardChoice.IsEnabled = !_cloud.RelayOnly && !busy;
            // The conflict list is rebuilt on every refresh, so the previous selection is restored
            // by section key, falling back to the first item, or null when there are no conflicts.
            var selected = (Conflicts.SelectedItem as ConflictChoice)?.Section;
            var choices = status.Conflicts.Select(section => new ConflictChoice(section, SectionTitle(section))).ToArray();
            Conflicts.ItemsSource = choices;
            Conflicts.SelectedItem = choices.FirstOrDefault(x => x.Section == selected) ?? choices.FirstOrDefault();
            ConflictCard.Visibility = status.Conflicts.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            UseCloudBtn.IsEnabled = UseLocalBtn.IsEnabled = !busy;
        }

        private void OpenSite_Click(object sender, RoutedEventArgs e)
        {
            try { using (Process.Start(new ProcessStartInfo("https://studio-site.example/studio#settings") { UseShellExecute = true })) { } }
            catch { StatusText.Text = "Не удалось открыть браузер. Откройте сайт DaltaVo вручную."; }
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            // The code is read before the request starts because a successful connect clears the
            // box.
            var code = CodeBox.Password.Trim();
            await RunAsync(async () => { await _cloud.ConnectAsync(code, CloudChoice.IsChecked == true, _lifetime.Token); CodeBox.Clear(); }, "Подключаем Windows и сохраняем общие настройки…");
        }

        private async void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            await RunAsync(() => _cloud.SetForwardingAsync(ForwardChoice.IsChecked == true, _lifetime.Token), "Сохраняем направление донатов…");
            // Resets the checkbox to the service's value after the request, whether or not the
            // save succeeded.
            ForwardChoice.IsChecked = _cloud.ForwardLocalDonations;
        }

        private async void Phone_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            var result = MessageBox.Show(this, "Новый QR выдаст дополнительный ключ. Старые ключи и папка подключения продолжат работать до явного отключения iPhone. Создать QR?", "Подключение iPhone", MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;
            ClearQr();
            await RunAsync(async () =>
            {
                // The request time is measured and passed to ValidateIphonePair with the payload.
                // If the window closed meanwhile, the throw stops before the UI is touched, and
                // RunAsync ignores it.
                var started = Stopwatch.GetTimestamp(); var payload = await _cloud.PairIphoneAsync(_lifetime.Token); _lifetime.Token.ThrowIfCancellationRequested();
                var (url, lifetime) = CloudSyncService.ValidateIphonePair(payload, Stopwatch.GetElapsedTime(started)); var milliseconds = lifetime.TotalMilliseconds;
                using var generator = new QRCodeGenerator(); using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M); using var qr = new PngByteQRCode(data); using var ms = new MemoryStream(qr.GetGraphic(8));
                // OnLoad decodes the pixels during EndInit, so the image stays usable after the
                // MemoryStream is disposed at the end of the lambda.
                var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = ms; image.EndInit(); image.Freeze();
                // A 90000 ms lifetime puts the deadline 90 × Frequency ticks ahead. UpdateQr runs
                // at once so the hint appears before the first timer tick.
                PhoneQr.Source = image; PhoneQr.Visibility = Visibility.Visible; _qrDeadline = Stopwatch.GetTimestamp() + (long)(milliseconds / 1000 * Stopwatch.Frequency); _qrTimer.Start(); UpdateQr();
            }, "Готовим QR для iPhone…");
        }
        private void UpdateQr()
        {
            // Rounds up, so 61.2 s left shows "1:02" and any positive fraction still shows 0:01.
            var left = (int)Math.Ceiling((_qrDeadline - Stopwatch.GetTimestamp()) / (double)Stopwatch.Frequency);
            // ClearQr empties the hint, so the expiry message is written after it.
            if (left <= 0) { ClearQr(); QrHint.Text = "QR истёк. Создайте новый при необходимости."; return; }
            QrHint.Text = $"Откройте камерой iPhone · осталось {left / 60}:{left % 60:00}";
        }
        private void ClearQr() { _qrTimer.Stop(); PhoneQr.Source = null; PhoneQr.Visibility = Visibility.Collapsed; QrHint.Text = ""; }

        private async void UseCloud_Click(object sender, RoutedEventArgs e) => await ResolveAsync(false);
        private async void UseLocal_Click(object sender, RoutedEventArgs e) => await ResolveAsync(true);
        private async Task ResolveAsync(bool local)
        {
            // Does nothing while another request runs or when no conflict is selected.
            if (Conflicts.SelectedItem is not ConflictChoice choice || busy) return;
            await RunAsync(() => _cloud.ResolveSectionAsync(choice.Section, local, _lifetime.Token), "Сохраняем выбранную версию…");
        }


        /// <summary>
        /// Set only inside RunAsync. It disables the buttons, and the handlers return early while
        /// it is set, so one request runs at a time.
        /// </summary>
        private bool busy;
        private async Task RunAsync(Func<Task> action, string text)
        {
            // Refresh runs with busy already true, disabling the buttons without touching the
            // status line, and then the progress text is shown.
            busy = true; Refresh(); StatusText.Text = text; string? error = null;
            try { await action(); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (ArgumentException ex) { error = ex.Message; }
            catch (InvalidDataException ex) { error = ex.Message; }
            catch { error = "Не удалось завершить запрос. Проверьте связь, подписку и код Windows; затем повторите."; }
            finally { busy = false; Refresh(); if (error != null && !_lifetime.IsCancellationRequested) StatusText.Text = error; }
        }
        /// <summary>
        /// Unknown section keys fall back to the generic settings label.
        /// </summary>
        private static string SectionTitle(string section) => section switch
        {
            "goal" => "Цель сбора",
            "info" => "Информационные карточки",
            "roulette" => "Правила рулетки",
            "settings" => "Звук и музыка",
            "gaming" => "FACEIT и PUBG",
            "gaming_design" => "Оформление FACEIT и PUBG",
            "music_config" => "Минимальная сумма заказа музыки",
            "design:donation" => "Дизайн доната",
            "design:top5" => "Дизайн топа",
            "design:goal" => "Дизайн цели",
            "design:music" => "Дизайн музыки",
            "design:roulette" => "Дизайн рулетки",
            "design:info" => "Дизайн карточек",
            "design:bar" => "Дизайн строки",
            _ => "Общие настройки",
        };
        /// <summary>
        /// Title is shown in the list, and Section is the key sent to ResolveSectionAsync and
        /// matched when restoring the selection.
        /// </summary>
        private sealed record ConflictChoice(string Section, string Title);
    }
}
