/*
 * Edits the app theme and the donation, top-5 and goal widget designs in a five-tab WPF window,
 * then saves them in two places: the shared AppSettings object, written through SettingsService,
 * and widget_design.json under the base path. At construction the design JSON is read into a
 * JObject and its revision noted; LoadSettings then fills every control from the settings and the
 * JSON, with built-in defaults for missing keys. Each hex text box is paired with a Border preview
 * that TrySetPreviewColor keeps in step when the text is set from code or the color dialog, and on
 * typing for the four theme boxes. Saving runs under a lock from CloudSettingsAdapter.GateFor,
 * checks for outside changes in cloud mode, validates input, and only then writes the settings and
 * the merged JSON.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DaltaVo.Models;
using DaltaVo.Services;

namespace DaltaVo
{
    public partial class DesignWindow : Window
    {
        /// <summary>
        /// Folder holding widget_design.json; it is also passed to SettingsService, AtomicFile and
        /// CloudSettingsAdapter, and selects the lock object taken on save.
        /// </summary>
        private readonly string _basePath;
        /// <summary>
        /// The caller's settings object; SaveBtn_Click assigns its fields in place, so the caller
        /// sees the new values, not a copy.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Invoked only after both writes succeed, outside the lock, before the confirmation box
        /// and Close.
        /// </summary>
        private readonly Action _onThemeApplied;

        /// <summary>
        /// Index 0–4 of the visible tab; HighlightActiveTab reads it to style the buttons.
        /// </summary>
        private int _activeTab = 0;
        private int _loadedYtDuration;
        /// <summary>
        /// The whole parsed design file. Top-level sections not edited here, and unknown keys
        /// inside the edited ones, are kept and written back on save.
        /// </summary>
        private JObject _widgetDesign = new JObject();
        /// <summary>
        /// Revision of the design as read at open; in cloud mode a save is refused when the current
        /// revision differs.
        /// </summary>
        private string _loadedDesignRevision = "";
        /// <summary>
        /// Set when widget_design.json exists but could not be read or parsed; blocks every save.
        /// </summary>
        private bool _designUnread;

        /// <summary>
        /// Order matters: the design must be loaded before LoadSettings reads it, and
        /// InitializeComponent must create the controls before LoadSettings, SwitchTab and
        /// HighlightActiveTab touch them.
        /// </summary>
        public DesignWindow(string basePath, AppSettings settings, Action onThemeApplied)
        {
            _basePath = basePath;
            _settings = settings;
            // Snapshot of the shared object's YtDuration at open, taken again when this window
            // saves it. SaveBtn_Click compares against it to spot a change made elsewhere.
            _loadedYtDuration = settings.YtDuration;
            _onThemeApplied = onThemeApplied;

            LoadWidgetDesign();
            InitializeComponent();
            
            LoadSettings();
            SwitchTab(0);
            HighlightActiveTab();
        }

        /// <summary>
        /// Each tab button needs both calls: SwitchTab only changes panel visibility, while
        /// HighlightActiveTab restyles the buttons from _activeTab.
        /// </summary>
        private void Tab1Btn_Click(object sender, RoutedEventArgs e) { SwitchTab(0); HighlightActiveTab(); }
        private void Tab2Btn_Click(object sender, RoutedEventArgs e) { SwitchTab(1); HighlightActiveTab(); }
        private void Tab3Btn_Click(object sender, RoutedEventArgs e) { SwitchTab(2); HighlightActiveTab(); }
        private void Tab4Btn_Click(object sender, RoutedEventArgs e) { SwitchTab(3); HighlightActiveTab(); }
        private void Tab5Btn_Click(object sender, RoutedEventArgs e) { SwitchTab(4); HighlightActiveTab(); }

        /// <summary>
        /// Shows exactly one of the five panels for idx 0–4; any other idx hides all of them while
        /// still storing idx.
        /// </summary>
        private void SwitchTab(int idx)
        {
            _activeTab = idx;
            Tab1Panel.Visibility = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
            Tab2Panel.Visibility = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
            Tab3Panel.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
            Tab4Panel.Visibility = idx == 3 ? Visibility.Visible : Visibility.Collapsed;
            Tab5Panel.Visibility = idx == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds fresh brushes on each call; the active button gets the filled background and
        /// white text, the other four a transparent background and muted text.
        /// </summary>
        private void HighlightActiveTab()
        {
            var activeBg = new SolidColorBrush(Color.FromRgb(0x41, 0x25, 0x31));
            var activeFg = Brushes.White;
            var inactiveBg = Brushes.Transparent;
            var inactiveFg = new SolidColorBrush(Color.FromRgb(0xa0, 0xa0, 0xb4));

            Tab1Btn.Background = _activeTab == 0 ? activeBg : inactiveBg; Tab1Btn.Foreground = _activeTab == 0 ? activeFg : inactiveFg;
            Tab2Btn.Background = _activeTab == 1 ? activeBg : inactiveBg; Tab2Btn.Foreground = _activeTab == 1 ? activeFg : inactiveFg;
            Tab3Btn.Background = _activeTab == 2 ? activeBg : inactiveBg; Tab3Btn.Foreground = _activeTab == 2 ? activeFg : inactiveFg;
            Tab4Btn.Background = _activeTab == 3 ? activeBg : inactiveBg; Tab4Btn.Foreground = _activeTab == 3 ? activeFg : inactiveFg;
            Tab5Btn.Background = _activeTab == 4 ? activeBg : inactiveBg; Tab5Btn.Foreground = _activeTab == 4 ? activeFg : inactiveFg;
        }

        /// <summary>
        /// Fills every control once at open. Settings-backed fields come from _settings; widget
        /// fields come from the JSON sections, with the literal after ?? used when a key or a whole
        /// section is absent or not an object.
        /// </summary>
        private void LoadSettings()
        {
            // Tab 1: Theme Presets
            SetPresetByTheme(_settings.AppTheme);
            // These calls must follow SetPresetByTheme: if PresetCombo's SelectionChanged is wired
            // to PresetCombo_SelectionChanged, selecting a preset index overwrites the four hex
            // boxes with that preset's colors, and only these calls put the saved values back.
            SetColorBox(BgHexBox, BgColorPreview, _settings.ThemeBgHex);
            SetColorBox(CardHexBox, CardColorPreview, _settings.ThemeCardHex);
            SetColorBox(AccentHexBox, AccentColorPreview, _settings.ThemeAccentHex);
            SetColorBox(PurpleHexBox, PurpleColorPreview, _settings.ThemePurpleHex);

            // Tab 2: Donation Components
            JObject donObj = _widgetDesign["donation"] as JObject ?? new JObject();
            // The layout combo also goes through SetFontCombo, so a stored layout is matched by
            // exact item text just like a font.
            SetFontCombo(DonLayoutCombo, donObj["layoutType"]?.ToString() ?? "vertical");
            SetFontCombo(DonFontCombo, donObj["fontFamily"]?.ToString() ?? "Montserrat");

            SetColorBox(DonNameHexBox, DonNameColorPreview, donObj["nameColor"]?.ToString() ?? "#ffc93c");
            SetColorBox(DonAmtHexBox, DonAmtColorPreview, donObj["amountColor"]?.ToString() ?? "#ffffff");
            SetColorBox(DonMsgHexBox, DonMsgColorPreview, donObj["messageColor"]?.ToString() ?? "#ffffff");
            SetColorBox(DonAccentHexBox, DonAccentColorPreview, donObj["accentColor"]?.ToString() ?? "#6499ff");
            // ToObject<int> throws on a value that cannot convert to int, and this runs from the
            // constructor with no try around it.
            DonNameSizeBox.Text = (donObj["nameSize"]?.ToObject<int>() ?? 24).ToString();
            DonAmtSizeBox.Text = (donObj["amountSize"]?.ToObject<int>() ?? 30).ToString();
            DonMsgSizeBox.Text = (donObj["messageSize"]?.ToObject<int>() ?? 16).ToString();
            // The stored opacity is a 0–1 fraction and the slider works in percent, so 0.5 becomes
            // 50; the int cast drops any fraction of a percent.
            DonOpacitySlider.Value = (int)((donObj["bgOpacity"]?.ToObject<double>() ?? 0.95) * 100);
            // These three fields come from AppSettings, not the JSON, even though the duration is
            // also written into the donation section on save.
            DonMinAmountBox.Text = _settings.MediaMin.ToString();
            DonExactAmountBox.IsChecked = _settings.MediaExactAmount;
            DonYtDurationBox.Text = _settings.YtDuration.ToString();

            // Tab 3: Top 5 Components
            JObject t5Obj = _widgetDesign["top5"] as JObject ?? new JObject();
            T5TitleBox.Text = t5Obj["title"]?.ToString() ?? "ТОП 5 ДОНАТ";
            SetThemeCombo(T5ThemeCombo, t5Obj["theme"]?.ToString() ?? "neon");
            SetColorBox(T5Accent1Box, T5Accent1Preview, t5Obj["accentColor"]?.ToString() ?? "#00ffd2");
            SetColorBox(T5Accent2Box, T5Accent2Preview, t5Obj["accentColor2"]?.ToString() ?? "#00f5d4");
            SetColorBox(T5AmtHexBox, T5AmtColorPreview, t5Obj["amountColor"]?.ToString() ?? "#ffd700");
            SetColorBox(T5TextHexBox, T5TextColorPreview, t5Obj["textColor"]?.ToString() ?? "#ebebf5");

            // Tab 4: Goal Components
            JObject goalObj = _widgetDesign["goal"] as JObject ?? new JObject();
            GoalTitleBox.Text = goalObj["title"]?.ToString() ?? "Мақсат жинау";
            SetThemeCombo(GoalThemeCombo, goalObj["theme"]?.ToString() ?? "neon");
            SetColorBox(GoalBar1Box, GoalBar1Preview, goalObj["barColor1"]?.ToString() ?? "#ff4500");
            SetColorBox(GoalBar2Box, GoalBar2Preview, goalObj["barColor2"]?.ToString() ?? "#ffcc00");
            SetColorBox(GoalTextHexBox, GoalTextColorPreview, goalObj["textColor"]?.ToString() ?? "#ebebf5");
        }

        /// <summary>
        /// Sets the text and then the preview directly, because only the four theme boxes have
        /// TextChanged handlers that would refresh a preview.
        /// </summary>
        private void SetColorBox(TextBox box, Border preview, string hex)
        {
            box.Text = hex;
            TrySetPreviewColor(preview, hex);
        }

        /// <summary>
        /// Parses with WPF's ColorConverter, so #RGB, #RRGGBB, #AARRGGBB and named colors work; any
        /// text it rejects turns the preview gray instead of throwing.
        /// </summary>
        private void TrySetPreviewColor(Border preview, string hex)
        {
            try
            {
                preview.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                preview.Background = Brushes.Gray;
            }
        }

        /// <summary>
        /// Maps a stored theme name to its preset index; "custom", null and any unknown name select
        /// index 5.
        /// </summary>
        private void SetPresetByTheme(string theme)
        {
            PresetCombo.SelectedIndex = theme switch
            {
                "midnight" => 0,
                "obsidian" => 1,
                "emerald" => 2,
                "royal" => 3,
                "sunset" => 4,
                _ => 5
            };
        }

        /// <summary>
        /// Selects the item whose Content text equals val. A value not in the list is appended as a
        /// new item and selected, so a font or theme stored elsewhere survives a save unchanged; a
        /// blank value selects the first item instead. Every item must be a ComboBoxItem or the
        /// cast throws.
        /// </summary>
        private void SetFontCombo(ComboBox combo, string val)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                string item = ((ComboBoxItem)combo.Items[i]).Content?.ToString();
                if (item == val) { combo.SelectedIndex = i; return; }
            }
            if (!string.IsNullOrWhiteSpace(val))
            {
                combo.Items.Add(new ComboBoxItem { Content = val });
                combo.SelectedIndex = combo.Items.Count - 1;
            }
            else combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Gives the theme combos the same exact-match-or-append behavior as the font and layout
        /// combos.
        /// </summary>
        private void SetThemeCombo(ComboBox combo, string val)
        {
            SetFontCombo(combo, val);
        }

        /// <summary>
        /// Copies a preset's four colors into the hex boxes. Index 5 returns early so custom colors
        /// stay editable; any other unmatched index, such as -1 when the selection is cleared, gets
        /// the same colors as index 0.
        /// </summary>
        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int idx = PresetCombo.SelectedIndex;
            if (idx == 5) return; // Custom

            string bg, card, accent, purple;
            switch (idx)
            {
                case 0:
                    bg = "#06060a"; card = "#0d0d16"; accent = "#5a91ff"; purple = "#7846f8";
                    break;
                case 1:
                    bg = "#09090b"; card = "#141416"; accent = "#e1b12c"; purple = "#9c88ff";
                    break;
                case 2:
                    bg = "#040906"; card = "#0d1b11"; accent = "#2ecc71"; purple = "#1abc9c";
                    break;
                case 3:
                    bg = "#08050e"; card = "#130f22"; accent = "#a29bfe"; purple = "#e056fd";
                    break;
                case 4:
                    bg = "#0b0604"; card = "#1a0f0a"; accent = "#e67e22"; purple = "#f1c40f";
                    break;
                default:
                    bg = "#06060a"; card = "#0d0d16"; accent = "#5a91ff"; purple = "#7846f8";
                    break;
            }

            SetColorBox(BgHexBox, BgColorPreview, bg);
            SetColorBox(CardHexBox, CardColorPreview, card);
            SetColorBox(AccentHexBox, AccentColorPreview, accent);
            SetColorBox(PurpleHexBox, PurpleColorPreview, purple);
        }

        /// <summary>
        /// Live preview while typing. The widget hex boxes have no such handlers here and refresh
        /// their previews only through SetColorBox and PickColor.
        /// </summary>
        private void BgHexBox_TextChanged(object sender, TextChangedEventArgs e) => TrySetPreviewColor(BgColorPreview, BgHexBox.Text);
        private void CardHexBox_TextChanged(object sender, TextChangedEventArgs e) => TrySetPreviewColor(CardColorPreview, CardHexBox.Text);
        private void AccentHexBox_TextChanged(object sender, TextChangedEventArgs e) => TrySetPreviewColor(AccentColorPreview, AccentHexBox.Text);
        private void PurpleHexBox_TextChanged(object sender, TextChangedEventArgs e) => TrySetPreviewColor(PurpleColorPreview, PurpleHexBox.Text);

        /// <summary>
        /// ValueChanged can fire while the XAML is still loading, before the label exists, hence
        /// the null check. The label shows the truncated percent, so 72.6 displays as 72%.
        /// </summary>
        private void DonOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DonOpacityLbl != null) DonOpacityLbl.Text = ((int)e.NewValue).ToString() + "%";
        }

        // Color picker dialog using the Windows Forms ColorDialog
        private void PickColor(TextBox hexBox, Border preview)
        {
            // The dialog opens on the box's current color, or white if that text cannot be parsed.
            // On OK the choice is written as uppercase #RRGGBB, so R=90, G=145, B=255 gives
            // #5A91FF, with alpha dropped; Cancel leaves the box and preview untouched.
            var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = TryParseFormColor(hexBox.Text),
                FullOpen = true
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string newHex = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}";
                hexBox.Text = newHex;
                TrySetPreviewColor(preview, newHex);
            }
        }

        /// <summary>
        /// The Forms dialog needs a System.Drawing color, so this uses ColorTranslator.FromHtml,
        /// which accepts #RRGGBB and named HTML colors; any text that makes it throw yields white.
        /// </summary>
        private System.Drawing.Color TryParseFormColor(string hex)
        {
            try { return System.Drawing.ColorTranslator.FromHtml(hex); }
            catch { return System.Drawing.Color.White; }
        }

        /// <summary>
        /// Clicking a preview border opens the dialog for its paired hex box; the same pattern
        /// repeats for every color below.
        /// </summary>
        private void BgColorPreview_Click(object sender, MouseButtonEventArgs e) => PickColor(BgHexBox, BgColorPreview);
        private void CardColorPreview_Click(object sender, MouseButtonEventArgs e) => PickColor(CardHexBox, CardColorPreview);
        private void AccentColorPreview_Click(object sender, MouseButtonEventArgs e) => PickColor(AccentHexBox, AccentColorPreview);
        private void PurpleColorPreview_Click(object sender, MouseButtonEventArgs e) => PickColor(PurpleHexBox, PurpleColorPreview);

        private void DonNameColor_Click(object sender, MouseButtonEventArgs e) => PickColor(DonNameHexBox, DonNameColorPreview);
        private void DonAmtColor_Click(object sender, MouseButtonEventArgs e) => PickColor(DonAmtHexBox, DonAmtColorPreview);
        private void DonMsgColor_Click(object sender, MouseButtonEventArgs e) => PickColor(DonMsgHexBox, DonMsgColorPreview);
        private void DonAccentColor_Click(object sender, MouseButtonEventArgs e) => PickColor(DonAccentHexBox, DonAccentColorPreview);

        private void T5Accent1_Click(object sender, MouseButtonEventArgs e) => PickColor(T5Accent1Box, T5Accent1Preview);
        private void T5Accent2_Click(object sender, MouseButtonEventArgs e) => PickColor(T5Accent2Box, T5Accent2Preview);
        private void T5AmtColor_Click(object sender, MouseButtonEventArgs e) => PickColor(T5AmtHexBox, T5AmtColorPreview);
        private void T5TextColor_Click(object sender, MouseButtonEventArgs e) => PickColor(T5TextHexBox, T5TextColorPreview);

        private void GoalBar1_Click(object sender, MouseButtonEventArgs e) => PickColor(GoalBar1Box, GoalBar1Preview);
        private void GoalBar2_Click(object sender, MouseButtonEventArgs e) => PickColor(GoalBar2Box, GoalBar2Preview);
        private void GoalTextColor_Click(object sender, MouseButtonEventArgs e) => PickColor(GoalTextHexBox, GoalTextColorPreview);

        /// <summary>
        /// Runs in a fixed order under the lock: conflict check, unread-file check, validation,
        /// settings write, then design write. Validation needs both fields to parse as int, a
        /// non-negative minimum amount and a duration from 0 to 3600, so 0 and 3600 pass while -1
        /// or 3601 fail. Every failure is thrown and shown by the catch below with the window left
        /// open, and nothing is written when any check before SettingsService.Save fails.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The whole read, check and write sequence runs inside the lock on the object
                // GateFor returns for this base path.
                lock (CloudSettingsAdapter.GateFor(_basePath))
                {
                    // Cloud mode only: refuses the save when the design file's current revision
                    // differs from the one noted at open, or when the shared YtDuration no longer
                    // matches the value this window last read or saved. Local mode skips both
                    // checks.
                    if (_settings.ConnectionMode == "cloud" && (_loadedDesignRevision != CloudSettingsAdapter.DesignRevision(CloudSettingsAdapter.ReadDesign(_basePath)) || _loadedYtDuration != _settings.YtDuration))
                        throw new System.ArgumentException("Общие настройки изменились на сайте или в программе. Сохраните свой черновик и откройте редактор заново.");
                    // This check applies in local mode too, so a design file that failed to load
                    // at open blocks every save from this window.
                    if (_designUnread)
                        throw new System.ArgumentException("Файл дизайна не прочитан. Откройте редактор заново.");
                    // Validate global setting fields
                    if (!int.TryParse(DonMinAmountBox.Text, out int minVal) || minVal < 0 || !int.TryParse(DonYtDurationBox.Text, out int currentYtDuration) || currentYtDuration < 0 || currentYtDuration > 3600)
                        throw new System.ArgumentException("Музыка: сумма должна быть неотрицательной, длительность — 0 (полный трек) или от 1 до 3600 секунд.");

                    // 1. Save AppSettings
                    int presetIdx = PresetCombo.SelectedIndex;
                    // Inverse of SetPresetByTheme; index 5 or any unmatched index saves "custom".
                    _settings.AppTheme = presetIdx switch
                    {
                        0 => "midnight",
                        1 => "obsidian",
                        2 => "emerald",
                        3 => "royal",
                        4 => "sunset",
                        _ => "custom"
                    };
                    _settings.ThemeBgHex = BgHexBox.Text;
                    _settings.ThemeCardHex = CardHexBox.Text;
                    // The second card color has no control and is derived: each channel of the
                    // card color plus 5, so #0d0d16 gives #12121B.
                    _settings.ThemeCard2Hex = ShiftHex(CardHexBox.Text, 5);
                    _settings.ThemeAccentHex = AccentHexBox.Text;
                    _settings.ThemePurpleHex = PurpleHexBox.Text;
                    _settings.MediaMin = minVal;
                    _settings.MediaExactAmount = DonExactAmountBox.IsChecked == true;
                    _settings.YtDuration = currentYtDuration;

                    // Settings are written first. If the design write below throws, they stay
                    // saved and the error shows with the window still open; the duration saved
                    // here becomes the one a retry compares with.
                    SettingsService.Save(_settings, _basePath);
                    _loadedYtDuration = currentYtDuration;

                    // 2. Save widget_design.json
                    JObject donObj = _widgetDesign["donation"] as JObject ?? new JObject();
                    // Existing section objects are edited in place, so keys this window does not
                    // show are kept, and a missing or non-object section starts empty. The
                    // SelectedItem casts rely on LoadSettings having left an item selected in each
                    // combo.
                    donObj["layoutType"] = ((ComboBoxItem)DonLayoutCombo.SelectedItem).Content?.ToString();
                    donObj["fontFamily"] = ((ComboBoxItem)DonFontCombo.SelectedItem).Content?.ToString();
                    donObj["nameColor"] = DonNameHexBox.Text;
                    donObj["amountColor"] = DonAmtHexBox.Text;
                    donObj["messageColor"] = DonMsgHexBox.Text;
                    donObj["accentColor"] = DonAccentHexBox.Text;
                    // glowColor has no control of its own and always mirrors the accent color.
                    donObj["glowColor"] = DonAccentHexBox.Text;
                    // A size box whose text is not an int leaves the previously stored value, or
                    // no key at all.
                    if (int.TryParse(DonNameSizeBox.Text, out int nSize)) donObj["nameSize"] = nSize;
                    if (int.TryParse(DonAmtSizeBox.Text, out int aSize)) donObj["amountSize"] = aSize;
                    if (int.TryParse(DonMsgSizeBox.Text, out int mSize)) donObj["messageSize"] = mSize;
                    // Converts the slider's percent back to a fraction rounded to two places, so
                    // 73 gives 0.73.
                    donObj["bgOpacity"] = Math.Round(DonOpacitySlider.Value / 100.0, 2);
                    // The duration goes into the donation section as well, so the widget file
                    // carries the same value as AppSettings.
                    donObj["ytDuration"] = currentYtDuration;
                    _widgetDesign["donation"] = donObj;

                    JObject t5Obj = _widgetDesign["top5"] as JObject ?? new JObject();
                    t5Obj["title"] = T5TitleBox.Text;
                    t5Obj["theme"] = ((ComboBoxItem)T5ThemeCombo.SelectedItem).Content?.ToString();
                    t5Obj["accentColor"] = T5Accent1Box.Text;
                    t5Obj["accentColor2"] = T5Accent2Box.Text;
                    t5Obj["amountColor"] = T5AmtHexBox.Text;
                    t5Obj["textColor"] = T5TextHexBox.Text;
                    _widgetDesign["top5"] = t5Obj;

                    JObject goalObj = _widgetDesign["goal"] as JObject ?? new JObject();
                    goalObj["title"] = GoalTitleBox.Text;
                    goalObj["theme"] = ((ComboBoxItem)GoalThemeCombo.SelectedItem).Content?.ToString();
                    goalObj["barColor1"] = GoalBar1Box.Text;
                    goalObj["barColor2"] = GoalBar2Box.Text;
                    goalObj["textColor"] = GoalTextHexBox.Text;
                    _widgetDesign["goal"] = goalObj;

                    string outPath = Path.Combine(_basePath, "widget_design.json");
                    // Serializes the full object, so top-level sections this window never touches
                    // are written back exactly as they were read at open.
                    AtomicFile.WriteAllText(outPath, JsonConvert.SerializeObject(_widgetDesign, Formatting.Indented), System.Text.Encoding.UTF8);
                }

                // Reached only after both writes succeed; the lock has already been released.
                _onThemeApplied.Invoke();
                MessageBox.Show("Дизайн баптаулары сәтті сақталды және іске қосылды!", "Конструктор", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Қате орын алды: {ex.Message}", "Қате", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Called from the constructor before the controls exist, so it only fills fields. A
        /// missing file leaves the empty object with _designUnread false; the defaults show, and a
        /// save creates the file.
        /// </summary>
        private void LoadWidgetDesign()
        {
            string outPath = Path.Combine(_basePath, "widget_design.json");
            if (File.Exists(outPath))
            {
                try
                {
                    string json = AtomicFile.ReadAllText(outPath);
                    // A file holding JSON null yields an empty object. A read or parse error leaves
                    // the empty object, so LoadSettings falls back to its defaults, and is
                    // remembered so that a save cannot replace the file's other sections.
                    _widgetDesign = JsonConvert.DeserializeObject<JObject>(json) ?? new JObject();
                }
                catch { _designUnread = true; }
            }
            // The revision is taken whether or not the file exists or parsed, through
            // CloudSettingsAdapter.ReadDesign rather than the text parsed above.
            _loadedDesignRevision = CloudSettingsAdapter.DesignRevision(CloudSettingsAdapter.ReadDesign(_basePath));
        }

        /// <summary>
        /// Adds shift to each RGB channel and clamps to 0–255, so #fefefe shifted by 5 gives
        /// #FFFFFF. The output is uppercase #RRGGBB without alpha, and text that FromHtml rejects
        /// is returned unchanged.
        /// </summary>
        private static string ShiftHex(string hex, int shift)
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromHtml(hex);
                return $"#{Math.Clamp(c.R + shift, 0, 255):X2}{Math.Clamp(c.G + shift, 0, 255):X2}{Math.Clamp(c.B + shift, 0, 255):X2}";
            }
            catch { return hex; }
        }
    }
}
