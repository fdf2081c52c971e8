/*
 * Renders cloud, reader and send-queue status and forwards user actions to a host. The host
 * assigns the Action fields, pushes state through Update, and sets the bank checkboxes through
 * SetBanks. Checkbox changes made by the user are reported through BanksChanged; changes made by
 * SetBanks are not echoed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaVo.Services;
using System.Windows;
using System.Windows.Input;

namespace DaltaVo
{
    public partial class CloudBridgeView
    {
        /// <summary>
        /// Set by the host; the click handlers only invoke these, so a null field makes its button
        /// do nothing.
        /// </summary>
        public Action? CloudRequested;
        public Action? PhoneRequested;
        public Action? ToggleRequested;
        public Action<string[]>? BanksChanged;
        /// <summary>
        /// True only while SetBanks runs, so its IsChecked changes do not raise BanksChanged.
        /// </summary>
        private bool _updatingBanks;

        public void SetBanks(IEnumerable<string> enabled)
        {
            _updatingBanks = true;
            try
            {
                // Each checkbox's Tag is its bank identifier; a box is checked exactly when its
                // Tag is in the set.
                var set = enabled.ToHashSet();
                foreach (var box in new[] { KaspiBank, HalykBank, FreedomBank, BccBank })
                    box.IsChecked = set.Contains((string)box.Tag);
            }
            finally
            {
                // The finally resets the flag even if enumerating the input throws.
                _updatingBanks = false;
            }
        }

        private void BankChanged(object sender, RoutedEventArgs e)
        {
            // Sends the full list of checked tags in the fixed checkbox order, not just the box
            // that changed.
            if (!_updatingBanks)
                BanksChanged?.Invoke(new[] { KaspiBank, HalykBank, FreedomBank, BccBank }
                    .Where(box => box.IsChecked == true)
                    .Select(box => (string)box.Tag)
                    .ToArray());
        }

        public CloudBridgeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every call overwrites all status texts; the start button is enabled only when ready and
        /// connected, so ready true with no account stays disabled.
        /// </summary>
        public void Update(CloudSyncService cloud, string reader, bool running, bool ready, string feedback)
        {
            var status = cloud.Status;
            CloudStatus.Text = status.Connected
                ? (status.Online ? "Подключено · аккаунт " : "Аккаунт сохранён · ") + status.AccountId
                : "Скопируйте код Windows из студии DaltaVo и подключите этот ПК.";
            ReaderStatus.Text = reader;
            StartButton.Content = running ? "Остановить приём" : "Запустить приём";
            StartButton.IsEnabled = ready && status.Connected;
            QueueStatus.Text = cloud.RelayPending == 0
                ? "Очередь отправки пуста"
                : $"Ожидают отправки: {cloud.RelayPending}";
            // A relay error takes priority over the general status message.
            QueueHint.Text = cloud.RelayError ?? status.Message;
            Feedback.Text = feedback;
        }

        private void ConnectCloud(object sender, RoutedEventArgs e) => CloudRequested?.Invoke();
        private void ConnectPhone(object sender, RoutedEventArgs e) => PhoneRequested?.Invoke();
        private void ToggleReading(object sender, RoutedEventArgs e) => ToggleRequested?.Invoke();

        private void OpenStudio(object sender, RoutedEventArgs e)
        {
            try
            {
                // The using disposes the returned Process handle at once; a null result is also
                // accepted by using.
                using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://studio.example/studio")
                {
                    UseShellExecute = true
                }))
                {
                }
            }
            catch
            {
                Feedback.Text = "Откройте studio.example/studio в браузере.";
            }
        }

        private void CaptionDrag(object sender, MouseButtonEventArgs e)
        {
            // Presses that start on a button are ignored so buttons inside the caption still click
            // instead of dragging.
            if (e.OriginalSource is System.Windows.Controls.Button || e.ButtonState != MouseButtonState.Pressed)
                return;
            try
            {
                // DragMove can throw InvalidOperationException, which is swallowed so a failed
                // drag has no effect.
                Window.GetWindow(this)?.DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is { } window)
                window.WindowState = WindowState.Minimized;
        }

        private void CloseWindow(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
    }
}
