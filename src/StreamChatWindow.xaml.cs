/*
 * Polls the cloud chat state every three seconds, shows each platform's connection status and the
 * latest messages, and lets the user edit and save the chat settings, copy the overlay link or
 * open the studio page. Refresh runs from the timer, Save and CopyLink from buttons, and all three
 * share the `_busy` flag, so only one cloud call runs at a time and a tick or click that arrives
 * meanwhile is dropped. `_state` holds the loaded snapshot: its value and revision are the base
 * for saving. Closing cancels `_stop`, which each handler checks after its await before touching
 * the window.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DaltaVo.Services;
using Newtonsoft.Json.Linq;

namespace DaltaVo;

public partial class StreamChatWindow : Window
{
    private readonly CancellationTokenSource _stop = new();
    private readonly CloudSyncService _cloud;
    /// <summary>
    /// Null means the inputs have not been filled for the current account yet; Save does nothing
    /// while it is null.
    /// </summary>
    private JObject? _state;
    private string? _account;
    /// <summary>
    /// The account last reported by `_cloud.Status`, kept apart from `_account`, which can be
    /// overwritten by the account the server returns.
    /// </summary>
    private string? _statusAccount;
    /// <summary>
    /// Compact JSON of the whole message array last shown, so Render rebuilds the list and scrolls
    /// only when something changed.
    /// </summary>
    private string? _lastMessages;
    private bool _busy;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };

    public StreamChatWindow(CloudSyncService cloud)
    {
        InitializeComponent();
        _cloud = cloud;
        _timer.Tick += async (_, _) => await Refresh();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await Refresh();
        // If the window closed during the first load, OnClosed has already stopped the timer, and
        // starting it here would keep polling a closed window.
        if (!_stop.IsCancellationRequested) _timer.Start();
    }

    private async void OnClosed(object sender, EventArgs e)
    {
        _timer.Stop();
        _stop.Cancel();
        try
        {
            if (_account != null)
            {
                // `_stop` is already cancelled at this point, so the close request gets its own
                // three-second limit instead.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _cloud.CloseChatAsync(_account, deadline.Token);
            }
        }
        catch
        {
            // Закрытие не должно ждать облако, если связи нет.
        }
    }

    private async Task Refresh()
    {
        // Skipped ticks are not queued; the next tick three seconds later tries again.
        if (_busy || _stop.IsCancellationRequested) return;
        _busy = true;
        try
        {
            var account = _cloud.Status.AccountId;
            // Reset before the fetch, so the previous account's inputs cannot be saved while the
            // new account's data is loading. The status account is compared with the one seen last
            // time, so a server that reports another account does not reset the form every tick.
            if (_statusAccount != account)
            {
                _state = null;
                Messages.ItemsSource = null;
                _lastMessages = null;
                ClearInputs();
                _account = account;
                _statusAccount = account;
            }

            var next = await _cloud.GetChatAsync(_stop.Token);
            if (_stop.IsCancellationRequested) return;
            // A second reset for when the server answers for another account. `_statusAccount`
            // stays as reported, so the next tick does not reset again: status A, server B resets
            // to A and then to B once, and later ticks match B.
            if (_account != (string)next["_account_id"]!)
            {
                _account = (string)next["_account_id"]!;
                _state = null;
                Messages.ItemsSource = null;
                _lastMessages = null;
                ClearInputs();
            }
            // Inputs are filled only once per snapshot, so polling never overwrites what the user
            // is typing.
            if (_state == null) LoadInputs(next);
            Render(next);
            // Clears any message starting with this prefix, including failed saves and link
            // copies, but leaves success and number-range messages.
            if (StatusText.Text.StartsWith("Не удалось", StringComparison.Ordinal)) StatusText.Text = "";
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (!_stop.IsCancellationRequested)
                StatusText.Text = "Не удалось загрузить чат. Проверьте подключение приложения к облаку и доступ к сайту.";
        }
        finally
        {
            _busy = false;
        }
    }

    private void ClearInputs()
    {
        TikTokChannel.Text = YoutubeVideo.Text = "";
        TikTokEnabled.IsChecked = TwitchEnabled.IsChecked = YoutubeEnabled.IsChecked = false;
    }

    private void LoadInputs(JObject next)
    {
        // A private copy, so Save's base does not depend on the object Render keeps using.
        _state = (JObject)next.DeepClone();
        var value = next["value"]!;
        var design = value["design"]!;
        TikTokEnabled.IsChecked = value["tiktok"]?["enabled"]?.Value<bool>() == true;
        TikTokChannel.Text = (string?)value["tiktok"]?["channel"] ?? "";
        TwitchEnabled.IsChecked = value["twitch"]?["enabled"]?.Value<bool>() == true;
        YoutubeEnabled.IsChecked = value["youtube"]?["enabled"]?.Value<bool>() == true;
        YoutubeVideo.Text = (string?)value["youtube"]?["video"] ?? "";
        // The theme is matched by item Tag; a missing or unknown theme falls back to the first
        // item.
        ChatTheme.SelectedItem = ChatTheme.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == (string?)design["theme"]) ?? ChatTheme.Items[0];
        // A missing number leaves the box empty, which Save then rejects through Number.
        FontSizeInput.Text = design["fontSize"]?.ToString();
        WidthInput.Text = design["width"]?.ToString();
        HeightInput.Text = design["height"]?.ToString();
        LifetimeInput.Text = design["lifetime"]?.ToString();
    }

    /// <summary>
    /// A status sent by the server wins; otherwise one is derived: not enabled gives "disabled",
    /// enabled but not available gives "not_configured", and both true give "waiting_output", which
    /// falls to the default text.
    /// </summary>
    private static string Status(JObject state, string platform)
    {
        var status = (string?)state["status"]?[platform];
        if (status == null)
        {
            status = state["value"]?[platform]?["enabled"]?.Value<bool>() != true ? "disabled" :
                state["available"]?[platform]?.Value<bool>() != true ? "not_configured" : "waiting_output";
        }
        return status switch
        {
            "disabled" => "Выключен",
            "not_configured" => "Подключение платформы готовится",
            "authorization_required" => "Нужно подключить аккаунт в студии",
            "not_live" => "Эфир ещё не начался",
            "connected" => "Чат подключён",
            "capacity" => "Лимит сервиса. Повторим подключение автоматически.",
            "reconnecting" => "Восстанавливаем связь…",
            _ => "Ожидание сообщений…"
        };
    }

    private void Render(JObject next)
    {
        TikTokStatus.Text = Status(next, "tiktok");
        TwitchStatus.Text = Status(next, "twitch");
        YoutubeStatus.Text = Status(next, "youtube");
        // A missing or non-array "messages" field renders as an empty list.
        var messages = next["messages"] as JArray ?? [];
        var key = messages.ToString(Newtonsoft.Json.Formatting.None);
        if (_lastMessages == key) return;
        _lastMessages = key;
        // Only the last 50 messages are shown, but the change check above covers the whole array.
        Messages.ItemsSource = messages.TakeLast(50).Select(row => new ChatRow(
            (string?)row["platform"] ?? "",
            (string?)row["name"] ?? "Зритель",
            (string?)row["text"] ?? "")).ToArray();
        MessagesScroll.ScrollToEnd();
    }

    /// <summary>
    /// Row for the message list. Color and Icon have different fallbacks: an unknown platform gets
    /// Color's default value and Icon's default path.
    /// </summary>
    public sealed record ChatRow(string Platform, string Name, string Text)
    {
        public string Color => Platform switch { "tiktok" => "#57E1D8", "twitch" => "#BB96FF", _ => "#FF7373" };
        public string Icon => Platform switch
        {
            "twitch" => "M5 3H21V15L16 20H12L9 23V20H5Z M12 8V13 M16 8V13",
            "youtube" => "M3 5H21V19H3Z M10 9L15 12L10 15Z",
            _ => "M15 3V15A4 4 0 1 1 11 11 M15 3C15 7 18 9 21 9"
        };
    }

    /// <summary>
    /// Bounds are inclusive; empty or non-numeric text fails too. Example: 13 in the font box with
    /// 14..36 throws "Введите число от 14 до 36.".
    /// </summary>
    private static int Number(TextBox box, int min, int max)
    {
        if (!int.TryParse(box.Text, out var value) || value < min || value > max)
            throw new ArgumentException($"Введите число от {min} до {max}.");
        return value;
    }

    private async void Save(object sender, RoutedEventArgs e)
    {
        if (_busy || _state == null || _account == null) return;
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Edits go into a clone, so a failed check leaves `_state` untouched. The three
            // platform objects are replaced whole, while other keys in value and design are sent
            // back as loaded.
            var value = (JObject)_state["value"]!.DeepClone();
            value["tiktok"] = new JObject { ["enabled"] = TikTokEnabled.IsChecked == true, ["channel"] = TikTokChannel.Text.Trim() };
            value["twitch"] = new JObject { ["enabled"] = TwitchEnabled.IsChecked == true };
            value["youtube"] = new JObject { ["enabled"] = YoutubeEnabled.IsChecked == true, ["video"] = YoutubeVideo.Text.Trim() };
            var design = (JObject)value["design"]!;
            design["theme"] = (string?)(ChatTheme.SelectedItem as ComboBoxItem)?.Tag ?? "clean";
            // The boxes are checked in this order; the first failure stops the save before
            // anything is sent.
            design["fontSize"] = Number(FontSizeInput, 14, 36);
            design["width"] = Number(WidthInput, 280, 1000);
            design["height"] = Number(HeightInput, 200, 1400);
            design["lifetime"] = Number(LifetimeInput, 0, 300);
            // The revision is the one the edits were based on. On success the returned object
            // becomes the new `_state`, with its own revision, for the next save.
            var next = await _cloud.SaveChatAsync(value, _state["revision"]!.Value<long>(), _account, _stop.Token);
            if (_stop.IsCancellationRequested) return;
            LoadInputs(next);
            StatusText.Text = "Настройки чата сохранены.";
        }
        catch (ArgumentException ex)
        {
            StatusText.Text = ex.Message;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            StatusText.Text = "Не удалось сохранить. Проверьте имя TikTok и ссылку YouTube. Если настройки менялись на сайте, откройте окно заново.";
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private async void CopyLink(object sender, RoutedEventArgs e)
    {
        if (_busy || _account == null) return;
        _busy = true;
        LinkButton.IsEnabled = false;
        try
        {
            var next = await _cloud.ChatLinkAsync(_account, _stop.Token);
            if (_stop.IsCancellationRequested) return;
            // A reply without "url" goes to the general catch below.
            Clipboard.SetText(next["url"]!.Value<string>()!);
            StatusText.Text = "Ссылка скопирована. Добавьте источник «Браузер» в программу трансляции.";
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            StatusText.Text = "Не удалось скопировать ссылку. Проверьте подключение к облаку и повторите.";
        }
        finally
        {
            _busy = false;
            LinkButton.IsEnabled = true;
        }
    }

    private void OpenStudio(object sender, RoutedEventArgs e)
    {
        // Opens the page in the default shell handler; the process object is released at once. If
        // that fails, the user is told where to go by hand.
        try { Process.Start(new ProcessStartInfo("https://stream-portal.example/studio#chat") { UseShellExecute = true })?.Dispose(); }
        catch { StatusText.Text = "Откройте stream-portal.example и раздел «Чат эфира» в студии."; }
    }
}
