/*
 * Builds one card per alert effect from the media service's snapshot, each with buttons to choose
 * or reset that effect's sound and GIF. Every button action goes through Run, which does the
 * service work on a worker thread and locks the window via _busy and the disabled card panel. When
 * the work finishes, Run rebuilds the cards from a fresh snapshot. Closing is vetoed while work is
 * in flight, and _closed stops a late-finishing call from touching controls after the window is
 * gone.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DaltaVo.Models;
using DaltaVo.Services;
using Microsoft.Win32;

namespace DaltaVo
{
    public partial class AlertMediaWindow : Window
    {
        /// <summary>
        /// 20 MiB, i.e. 20 × 1024 × 1024 = 20,971,520 bytes; the long suffix keeps the product
        /// 64-bit, matching FileInfo.Length.
        /// </summary>
        private const long MaxFileBytes = 20L * 1024 * 1024;
        private readonly AlertMediaService _media;
        /// <summary>
        /// Read and written only on the UI thread; Run sets it before awaiting and clears it in
        /// finally.
        /// </summary>
        private bool _busy;
        private bool _closed;

        public AlertMediaWindow(string basePath, AppSettings settings)
        {
            InitializeComponent();
            _media = new AlertMediaService(basePath, settings);
            Refresh();
            // Cancels closing while a Run is pending so the upload or reset is not cut off; the
            // user gets a wait message instead.
            Closing += (_, e) => { if (_busy) { e.Cancel = true; StatusText.Text = "Дождитесь применения файла…"; } };
            Closed += (_, _) => { _closed = true; };
        }

        private void Refresh()
        {
            // Cards are rebuilt from scratch on each call, so the old buttons and the effect names
            // their closures captured are discarded.
            MediaCards.Children.Clear();
            foreach (var item in _media.Snapshot())
            {
                var card = new StackPanel();
                // Any unrecognised effect name gets the ordinary-alert title rather than failing.
                string title = item.effect switch
                {
                    "big" => "Большой донат",
                    "mega" => "Мега-донат",
                    "scary" => "Особый донат",
                    _ => "Обычный донат"
                };
                card.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
                // When custom_sound is false the stored sound name is ignored and the label shows
                // the standard sound.
                card.Children.Add(new TextBlock { Text = "Звук: " + (item.custom_sound ? item.sound : "стандартный"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Brushes.LightGray });
                var soundButtons = new WrapPanel { Margin = new Thickness(0, 8, 0, 14) };
                soundButtons.Children.Add(ActionButton("Выбрать звук", () => Choose(item.effect, "sound")));
                soundButtons.Children.Add(ActionButton("Сбросить звук", () => Reset(item.effect, "sound")));
                card.Children.Add(soundButtons);
                card.Children.Add(new TextBlock { Text = item.gif ? "GIF: установлен" : "GIF: без картинки", FontSize = 12, Foreground = Brushes.LightGray });
                var gifButtons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                gifButtons.Children.Add(ActionButton("Выбрать GIF", () => Choose(item.effect, "gif")));
                gifButtons.Children.Add(ActionButton("Сбросить GIF", () => Reset(item.effect, "gif")));
                card.Children.Add(gifButtons);
                MediaCards.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(38, 36, 43)),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(20),
                    Margin = new Thickness(0, 0, 0, 14),
                    Child = card
                });
            }
        }

        private Button ActionButton(string text, Action action)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)FindResource("FlatButton"),
                Background = new SolidColorBrush(Color.FromRgb(58, 49, 61)),
                Margin = new Thickness(0, 0, 10, 0),
                Padding = new Thickness(14, 9, 14, 9)
            };
            // The closure captures the effect and media type fixed when the card was built.
            button.Click += (_, _) => action();
            return button;
        }

        private void Reset(string kind, string type)
        {
            Run(() => _media.Reset(kind, type), type == "sound" ? "Выбран стандартный звук." : "GIF убран из алерта.");
        }

        private void Choose(string kind, string type)
        {
            // Checked before the picker opens so no dialog appears while another change is
            // applying; Run checks again itself.
            if (_busy) return;
            var dialog = new OpenFileDialog
            {
                Filter = type == "gif" ? "GIF-анимация|*.gif" : "Звук алерта|*.mp3;*.wav;*.ogg",
                CheckFileExists = true
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault()) return;
            Run(() =>
            {
                // The size check and the read run inside the worker action, so an oversized file
                // ends up as the ArgumentException message in the status line, not as an unhandled
                // error.
                if (new FileInfo(dialog.FileName).Length > MaxFileBytes)
                    throw new ArgumentException("Максимальный размер файла — 20 МБ.");
                // The whole file is read into memory and passed to the service as Base64 text,
                // with a type tag chosen from the media type.
                _media.Upload(kind, type == "sound" ? "wav" : "gif", Convert.ToBase64String(File.ReadAllBytes(dialog.FileName)));
            }, "Файл установлен для выбранного алерта.");
        }

        /// <summary>
        /// async void because it is started from click handlers; errors from the action must be
        /// caught here, since an async void method has no caller to observe them.
        /// </summary>
        private async void Run(Action action, string message)
        {
            if (_busy) return;
            _busy = true;
            MediaCards.IsEnabled = false;
            StatusText.Text = "Применяем…";
            try
            {
                // Task.Run keeps file and service work off the UI thread; the continuation resumes
                // on the UI thread, so the control updates after it are allowed.
                await Task.Run(action);
                if (!_closed)
                {
                    Refresh();
                    StatusText.Text = message;
                }
            }
            catch (Exception error)
            {
                if (!_closed) StatusText.Text = "Не удалось применить: " + error.Message;
            }
            finally
            {
                // Cleared even after a failure, so the window is never left locked.
                _busy = false;
                if (!_closed) MediaCards.IsEnabled = true;
            }
        }
    }
}
