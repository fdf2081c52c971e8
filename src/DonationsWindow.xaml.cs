/*
 * Shows a newest-first list of donations with a delayed search, running totals per currency, and a
 * counter of new arrivals that land above the current scroll position. The constructor wraps the
 * reversed history in an observable collection behind a filtered view. AddDonation and
 * RemoveDonation keep that collection and both totals in step, and move themselves onto the UI
 * thread when called from another thread. Search edits restart a 180 ms timer whose tick applies
 * the trimmed term, refreshes the view and scrolls to the top. Closing sets a flag that turns
 * later add, remove and queued scroll calls into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DaltaVo.Models;

namespace DaltaVo
{
    public sealed class DonationMoneyConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Appends a ruble sign for currency "RUB" and a tenge sign for any other currency, using
        /// group separators and at most two decimals. For example, 1234.5 RUB under an en-US
        /// culture gives "1,234.5 ₽". Anything that is not a ChatItem gives an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not ChatItem item) return "";
            var symbol = item.Currency == "RUB" ? " ₽" : " ₸";
            return item.Amount.ToString("#,0.##", culture) + symbol;
        }

        /// <summary>
        /// The binding is one-way, so values typed back are ignored.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
    }

    public partial class DonationsWindow : Window
    {
        private readonly ObservableCollection<ChatItem> _items;
        private readonly ListCollectionView _view;
        private readonly DispatcherTimer _searchTimer;
        private ScrollViewer? _historyScroll;
        /// <summary>
        /// Running total of every non-RUB item. Together with _historyRub it is adjusted on each
        /// add and remove rather than recomputed.
        /// </summary>
        private decimal _historyAmount;
        private decimal _historyRub;
        /// <summary>
        /// Counts matching donations inserted while the list was scrolled away from the top. It is
        /// reset by search, by the latest button, or by scrolling back to the top.
        /// </summary>
        private int _unseenCount;
        /// <summary>
        /// Scroll target for the list after queued inserts. A non-null value also means a restore
        /// is already scheduled.
        /// </summary>
        private double? _pendingScrollOffset;
        private string _searchTerm = "";
        private bool _closed;
        private readonly Func<string, Task>? _removeDonation;
        /// <summary>
        /// Allows only one removal at a time, even if several row buttons are clicked.
        /// </summary>
        private bool _removing;

        public DonationsWindow(List<ChatItem> history, Color bg, Color accent, Color yellow, Color gray, Func<string, Task>? removeDonation = null)
        {
            _removeDonation = removeDonation;
            InitializeComponent();
            // Reverses the given order so the last history entry shows first. AddDonation inserts
            // at index 0 to keep this order.
            _items = new ObservableCollection<ChatItem>(history.AsEnumerable().Reverse());

            _view = new ListCollectionView(_items) { Filter = MatchesSearch };

            // Totals are split by currency, and any currency other than "RUB" counts toward the
            // tenge total.
            _historyAmount = history.Where(item => item.Currency != "RUB").Sum(item => item.Amount);
            _historyRub = history.Where(item => item.Currency == "RUB").Sum(item => item.Amount);
            _searchTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(180) };
            _searchTimer.Tick += SearchTimer_Tick;
            HistoryList.ItemsSource = _view;
            UpdateSummary();
        }

        private async void RemoveDonation_Click(object sender, RoutedEventArgs e)
        {
            if (_removing || _removeDonation == null
                || sender is not Button button
                || button.DataContext is not ChatItem item)
                return;

            var confirmation = MessageBox.Show(this,
                $"Удалить донат от «{item.Name}»? Сумма будет вычтена из истории, сборов и топа.",
                "Удаление доната", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmation != MessageBoxResult.Yes) return;

            _removing = true;
            button.IsEnabled = false;
            try
            {
                // The callback does the actual removal. The local list changes only if it
                // completes without throwing.
                await _removeDonation(item.Id);
                // The window may have closed while awaiting, so its state is left untouched in
                // that case.
                if (!_closed) RemoveDonation(item.Id);
            }
            catch
            {
                if (!_closed)
                    MessageBox.Show(this, "Не удалось удалить донат. Повторите попытку.",
                        "DaltaVo", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _removing = false;
                if (!_closed) button.IsEnabled = true;
            }
        }

        /// <summary>Синхронизирует историю окна после удаления доната в основном UI.</summary>
        public void RemoveDonation(string id)
        {
            if (_closed) return;
            // Off-thread callers are re-queued on the dispatcher, and the queued call checks
            // _closed again.
            if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => RemoveDonation(id)); return; }

            // Only the first row with this Id is removed. An unknown or already removed Id changes
            // nothing, so the totals are never subtracted twice.
            var item = _items.FirstOrDefault(row => row.Id == id);
            if (item == null) return;

            _items.Remove(item);
            if (item.Currency == "RUB") _historyRub -= item.Amount;
            else _historyAmount -= item.Amount;
            UpdateSummary();
        }

        /// <summary>Мгновенно добавляет один донат в уже открытое окно без перечитывания истории с диска.</summary>
        public void AddDonation(ChatItem item)
        {
            if (_closed) return;
            if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => AddDonation(item)); return; }

            // A pending offset takes priority, so several inserts before the queued scroll runs
            // build on each other.
            var offset = _pendingScrollOffset ?? _historyScroll?.VerticalOffset ?? 0;
            // The view is shifted only when the user is scrolled down and the new item passes the
            // current filter. Hidden items do not move visible rows.
            var insertedVisibleAbove = offset > 0 && MatchesSearch(item);
            _items.Insert(0, item);
            if (item.Currency == "RUB") _historyRub += item.Amount;
            else _historyAmount += item.Amount;

            if (insertedVisibleAbove)
            {
                _unseenCount++;
                var scheduleScroll = !_pendingScrollOffset.HasValue;
                // Each insert above the view raises the target by one. For example, offset 5
                // followed by two quick inserts gives 6 and then 7.
                _pendingScrollOffset = offset + 1;
                if (scheduleScroll)
                {
                    // Only the first insert schedules the restore. It runs at Loaded priority,
                    // after the pending layout work, and reads the latest accumulated target.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (_closed || !_pendingScrollOffset.HasValue) return;
                        _historyScroll?.ScrollToVerticalOffset(_pendingScrollOffset.Value);
                        _pendingScrollOffset = null;
                    }, DispatcherPriority.Loaded);
                }
            }

            UpdateSummary();
        }

        private bool MatchesSearch(object value)
        {
            if (value is not ChatItem item) return false;
            // An empty term matches every item. A null Name or Comment never matches a non-empty
            // term.
            return _searchTerm.Length == 0
                || (item.Name?.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase) ?? false)
                || (item.Comment?.Contains(_searchTerm, StringComparison.OrdinalIgnoreCase) ?? false);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent, before the later
            // controls and the search timer exist.
            if (SearchPlaceholder == null || _searchTimer == null) return;
            SearchPlaceholder.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ClearSearchButton.Visibility = SearchBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Restarting the timer on every keystroke applies the search once typing pauses for
            // the timer interval.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void SearchTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping here makes each restart produce a single tick.
            _searchTimer.Stop();
            ApplySearch();
        }

        private void ApplySearch()
        {
            _searchTerm = SearchBox.Text.Trim();
            // The filter changes the rows and the list jumps to the top, so a pending restore or
            // unseen count would no longer be accurate.
            _pendingScrollOffset = null;
            _unseenCount = 0;
            _view.Refresh();
            _historyScroll?.ScrollToTop();
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            HistoryCountText.Text = _items.Count.ToString("N0");
            // The ruble part is shown only while the ruble total is positive.
            HistoryAmountText.Text = $"{_historyAmount:#,0.##} ₸" + (_historyRub > 0 ? $" · {_historyRub:#,0.##} ₽" : "");
            ResultsText.Text = _searchTerm.Length == 0
                ? "Последние донаты сверху"
                : $"Найдено: {_view.Count:N0} из {_items.Count:N0}";
            LatestButton.Content = _unseenCount == 0 ? "К последним ↑" : $"Новых: {_unseenCount:N0} ↑";
            LatestButton.IsEnabled = _view.Count > 0;
            // The empty state appears whenever the filtered view is empty. The title distinguishes
            // no history at all from no matches.
            EmptyState.Visibility = _view.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyTitle.Text = _items.Count == 0 ? "История пока пуста" : "Ничего не найдено";
            EmptyDescription.Text = _items.Count == 0
                ? "Здесь появятся донаты и сообщения зрителей."
                : "Попробуйте другое имя или часть сообщения.";
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear();
            _searchTimer.Stop();
            ApplySearch();
            SearchBox.Focus();
        }

        private void Latest_Click(object sender, RoutedEventArgs e)
        {
            _pendingScrollOffset = null;
            _unseenCount = 0;
            _historyScroll?.ScrollToTop();
            UpdateSummary();
        }

        private void HistoryList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Manually reaching the top clears the counter, but not while a restore is pending,
            // since that scroll comes from code. Only the button text is updated here.
            if (_historyScroll?.VerticalOffset == 0 && !_pendingScrollOffset.HasValue && _unseenCount > 0)
            {
                _unseenCount = 0;
                LatestButton.Content = "К последним ↑";
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
            {
                // Escape is handled only when there is text to clear. Otherwise it passes through
                // to the window.
                ClearSearch_Click(sender, e);
                e.Handled = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The list's template must already be applied. A null result leaves every
            // scroll-related call inactive.
            _historyScroll = FindScrollViewer(HistoryList);
        }

        /// <summary>
        /// Searches depth-first and returns the first ScrollViewer found, or null if there is none.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(DependencyObject parent)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer viewer) return viewer;
                var nested = FindScrollViewer(child);
                if (nested != null) return nested;
            }
            return null;
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            _closed = true;
            _pendingScrollOffset = null;
            _searchTimer.Stop();
            // Unhooks the tick so the timer no longer references this window.
            _searchTimer.Tick -= SearchTimer_Tick;
        }
    }
}
