/*
 * Gates the application on a license key for this machine code. The window shows the code, lets
 * the user copy it, and checks whatever key is typed or pasted when Enter or the activate button
 * is pressed. If a managed activation object is supplied and applies, the key is first checked
 * online and replaced by the key that check returns. In every case the key then goes through
 * LicenseService.CheckLicenseKey against the machine code. ValidatedKey is set only on success,
 * and closing the window without it shuts the whole application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DaltaVo.Services;

namespace DaltaVo
{
    public partial class AuthWindow : Window
    {
        /// <summary>
        /// Machine code shown in HwidLbl, copied by CopyBtn and passed to every local key check.
        /// </summary>
        private readonly string _hwid;
        /// <summary>
        /// Optional; when null, every key skips the online check and is only upper-cased before the
        /// local check.
        /// </summary>
        private readonly ManagedDesktopLicense? _activation;

        /// <summary>
        /// Stays null until VerifyLicense accepts a key; the Closed handler reads it to decide
        /// whether to shut the application down.
        /// </summary>
        public string? ValidatedKey { get; private set; }

        /// <summary>
        /// When expired is true, the title, description and activate button switch to the red
        /// renewal variant; otherwise the XAML defaults stay.
        /// </summary>
        public AuthWindow(string hwid, bool expired = false, ManagedDesktopLicense? activation = null)
        {
            _hwid = hwid;
            _activation = activation;
            InitializeComponent();

            HwidLbl.Text = hwid;

            if (expired)
            {
                TitleLbl.Text = "Продлите лицензию";
                TitleLbl.Foreground = new SolidColorBrush(C_RED);
                DescLbl.Text = "Откройте бот и отправьте /activate с кодом этого ПК. Вставьте полученный ключ ниже.";
                ActivateBtn.Background = new SolidColorBrush(C_RED);
            }

            Loaded += (_, _) => DrawDotGrid();
            // Any close with ValidatedKey still null, including the close button, ends the whole
            // application rather than returning to the caller.
            Closed += (_, _) =>
            {
                if (ValidatedKey == null)
                    Application.Current.Shutdown();
            };
        }

        /// <summary>
        /// Static fields are initialized before the constructor runs, so C_RED is ready for it even
        /// though it is declared below.
        /// </summary>
        private static readonly System.Windows.Media.Color C_RED = System.Windows.Media.Color.FromRgb(220, 38, 38);
        private static readonly System.Windows.Media.Color C_GRAY = System.Windows.Media.Color.FromRgb(95, 95, 125);

        private void DrawDotGrid()
        {
            DotCanvas.Children.Clear();
            // Alpha 18 of 255 keeps the dots faint.
            var dotBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 80, 100, 255));
            // Spacing of 22 over 520 by 560 gives x from 0 to 506 (24 columns) and y from 0 to 550
            // (26 rows), 624 dots; the Clear above stops a repeated Loaded from stacking a second
            // grid.
            for (double x = 0; x < 520; x += 22)
                for (double y = 0; y < 560; y += 22)
                {
                    var dot = new System.Windows.Shapes.Ellipse { Width = 2, Height = 2, Fill = dotBrush };
                    System.Windows.Controls.Canvas.SetLeft(dot, x);
                    System.Windows.Controls.Canvas.SetTop(dot, y);
                    DotCanvas.Children.Add(dot);
                }
        }

        /// <summary>
        /// DragMove is only valid while the left button is down, hence the state check.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CloseBtn_MouseEnter(object sender, MouseEventArgs e)
        {
            CloseBtn.Foreground = new SolidColorBrush(C_RED);
        }

        private void CloseBtn_MouseLeave(object sender, MouseEventArgs e)
        {
            CloseBtn.Foreground = new SolidColorBrush(C_GRAY);
        }

        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText throws ExternalException when another process holds the
                // clipboard; the label then asks for another click and no timer starts, so that
                // text stays until the next attempt.
                System.Windows.Clipboard.SetText(_hwid);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                CopyBtn.Content = "Буфер занят — нажмите ещё раз";
                return;
            }
            CopyBtn.Content = UiIcons.ButtonLabel("check", "Код скопирован");
            // Each successful copy starts its own timer; stopping it inside Tick makes it fire
            // once, restoring the copy label after 1.8 s.
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1800)
            };
            t.Tick += (_, _) =>
            {
                CopyBtn.Content = UiIcons.ButtonLabel("copy", "Копировать код");
                t.Stop();
            };
            t.Start();
        }

        private void KeyEntry_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Marking Enter handled keeps it from reaching other handlers after verification
                // starts.
                e.Handled = true;
                VerifyLicense();
            }
        }

        private void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            VerifyLicense();
        }

        /// <summary>
        /// Opens the support link through the shell; if that fails, the message box names the
        /// contact instead.
        /// </summary>
        private void SupportBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "https://t.me/example_support_bot") { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("Откройте в Telegram @example_support_bot.", "DaltaVo");
            }
        }

        private async void VerifyLicense()
        {
            // The disabled button doubles as an in-flight flag, so Enter or clicks during the
            // online check are ignored.
            if (!ActivateBtn.IsEnabled)
                return;

            var key = KeyEntry.Text.Trim();
            // The online path is taken when the key has the exact, case-sensitive prefix or the
            // activation is managed; a lowercase "dx2." key goes online only if Managed is true.
            if (_activation != null
                && (key.StartsWith("DX2.", StringComparison.Ordinal) || _activation.Managed))
            {
                ActivateBtn.IsEnabled = false;
                var activated = await _activation.CheckAsync(key);
                // The window may have closed during the await, so UI updates stop here.
                if (!IsVisible)
                    return;
                ActivateBtn.IsEnabled = true;
                if (!activated)
                {
                    DescLbl.Text = "Проверьте интернет и ключ из /activate для этого ПК. Бот покажет срок подписки по /status.";
                    return;
                }
                // After a successful online check, the key returned by the activation replaces the
                // typed one and is passed on without upper-casing.
                key = _activation.Key;
            }
            else
                key = key.ToUpperInvariant();

            // Both paths meet here; keys that skipped the online check were upper-cased, so their
            // letter case does not matter.
            var (ok, message) = LicenseService.CheckLicenseKey(_hwid, key);
            if (ok)
            {
                MessageBox.Show("Лицензия активирована.", "DaltaVo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // ValidatedKey must be set before Close, or the Closed handler would shut the
                // application down.
                ValidatedKey = key;
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(message, "Проверьте ключ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Focusing and selecting the key lets the user paste over the rejected key at
                // once.
                KeyEntry.Focus();
                KeyEntry.SelectAll();
            }
        }
    }
}
