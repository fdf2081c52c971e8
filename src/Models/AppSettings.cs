using System.Collections.Generic;
using Newtonsoft.Json;

namespace DaltaVo.Models
{
    /// <summary>
    /// Корневой POCO конфигурации.
    /// </summary>
    public class AppSettings
    {
        // Курс (скрытое поле, читается ядром, не трогается UI)
        public decimal RubToKztRate { get; set; }

        // Текущая сумма донатов (живой счётчик, в файл тоже пишется,
        // когда сервер присылает итог alert'а)
        public decimal CurrentSum { get; set; }

        // Счётчик донатов (общий, сквозной)
        public int TotalCount { get; set; }

        // Режим «прицельного доната»: только ровно лимит, без перебора (выкл → классика кратности)
        public bool MediaExactAmount { get; set; }

        public long MusicBlocklistRevision { get; set; }

        // Музыка запускается после окончания оповещения (выкл → вместе с оповещением)
        public bool MusicStartAfterAlert { get; set; }

        // ── Банки ────────────────────────────────────────────────────
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> EnabledBankIds { get; set; } = new List<string> { "kaspi" };

        // Нативный параметр мониторов: auto | iphone | phone | adb.
        public string ConnectionMode { get; set; } = "auto";

        // Сетевая цель ADB (host:port); последняя успешная пара сохраняется.
        public string AdbWifiEndpoint { get; set; } = "";

        // Стабильный Windows id BLE-устройства, указанного в Bluetooth пользователя.
        public string IphoneBluetoothDeviceId { get; set; } = "";

        // balanced | fast – сетевой профиль iPhone; Fast – laboratory.
        public string MonitoringProfile { get; set; } = "balanced";

        // Legacy Local UDS Pack. Native iPhone Bluetooth ignores it.
        public string IosPublicEndpoint { get; set; } = "";

        // ── Чат-команды ──────────────────────────────────────────────
        // Список лучших донатеров (переживает перезапуск). После рестарта чат
        // дотягивает каждому реальный алиас через recent-donations — без
        // фальшивого «анонимного» ника, если оператор однажды сохранил его.
        public List<DonorEntry> TopDonors { get; set; } = new();

        public bool TtsEnabled { get; set; }

        public int YtDuration { get; set; }

        // YouTube-плеер: включён/выключен (force_music)
        public bool YtEnabled { get; set; } = true;

        // ── Лимиты (варианты ×N, «прыжок» без кратности 10 ↔ 100) ───
        public int LimitMega { get; set; } = 10000;   // логово Демона
        /// <summary>
        /// The default tiers are 10000, 1000 and 100, each ten times the next. Scary's 666 is not a
        /// power of ten. This class does not check the values against one another.
        /// </summary>
        public int LimitBig { get; set; } = 1000;     // большой
        public int LimitDefault { get; set; } = 100;  // обычный
        public int LimitScary { get; set; } = 666;    // жуткий / спецвидео

        // ── Файлы звуков ─────────────────────────────────────────────
        public string SoundMega { get; set; } = "mega.wav";
        public string SoundBig { get; set; } = "big.wav";
        public string SoundScary { get; set; } = "scary.wav";

        // ── Звуки отдельные от видео ─────────────────────────────────
        // Локальный файл в dnx_sounds и (если выбрался последним) абсолютный
        // путь — экзистинсы чужих конфигов не ломаются. Default — дефолтный
        // звук обычного поощрения; Mega/Big/Scary выбираются раздельно
        // по уровню лимита, как это решено в докладной.

        public string SoundDefault { get; set; } = "default.wav";

        // ── Частные ссылки на загруженные звуки ──────────────────────
        // Заполняются после upload_private_audio, ни в каком публичном
        // списке не выставляются.
        public string SoundDefaultUrl { get; set; } = "";
        public string SoundBigUrl { get; set; } = "";
        public string SoundMegaUrl { get; set; } = "";
        public string SoundScaryUrl { get; set; } = "";

        // Минимальная кратность для тех, кто ещё не достиг лимита (1 / 10 / 100)
        public int MediaMin { get; set; } = 100;

        // Музыка: заблокированные ID (не выдаются клиенту)
        public List<string> MusicBlockedVideoIds { get; set; } = new List<string>();

        // narrate: нижний порог урезанного TTS (дробится до 1 при переборе)
        public int TtsMin { get; set; } = 100;

        // ── Голос TTS ───────────────────────────────────────────────
        // "male" — default Windows voice; "female" — female voice if installed.
        public string TtsVoice { get; set; } = "male";

        // Громкость воспроизведения оповещения (0-100)
        public int AudioVolume { get; set; } = 100;

        // Громкость фоновой музыки (0-100), независимо от оповещения
        public int YtVolume { get; set; } = 80; // 0-100, отдельно от звука оповещения

        // ── Лицензионный ключ ────────────────────────────────────────
        // Пустой — контроль выключен (режим Beta: ошибка загрузки
        // не блокирует ядро, фоновая лицензия не обязательна).
        public string LicenseKey { get; set; } = "";

        /// <summary>
        /// Newtonsoft sets only the properties present in the file, so an absent one keeps its
        /// initializer value. DesignVersion then reads as 0.
        /// </summary>
        public int DesignVersion { get; set; }

        /// <summary>
        /// These mode strings are stored verbatim with no allowed-value check in this class.
        /// </summary>
        public string VisualMode { get; set; } = "lite";

        public string VisualTheme { get; set; } = "dark";

        public string AccountingMode { get; set; } = "separate";

        // Цветовые темы: id пресета + hex-палитра в JSON
        public string AppTheme { get; set; } = "midnight";

        /// <summary>
        /// Each colour is a "#RRGGBB" string stored as-is. This class neither parses nor validates
        /// them, and no rule here ties them to AppTheme.
        /// </summary>
        public string ThemeBgHex { get; set; } = "#1C1C20";
        public string ThemeCardHex { get; set; } = "#24242A";
        public string ThemeCard2Hex { get; set; } = "#2C2C34";
        public string ThemeAccentHex { get; set; } = "#DC2626";
        public string ThemePurpleHex { get; set; } = "#A82020";
    }

    /// <summary>
    /// Запись о пользователе в списке лучших донатеров.
    /// Amount — сумма ₸; Currency — исходная валюта алерта для
    /// отображения (хранение всегда в KZT).
    /// </summary>
    public class DonorEntry
    {
        /// <summary>
        /// The JSON names are fixed by these attributes, so renaming the C# properties keeps saved
        /// files readable. Changing the attribute strings drops existing amounts and names on load.
        /// </summary>
        [JsonProperty("name")] public string Name { get; set; } = "";
        [JsonProperty("amount")] public decimal Amount { get; set; }
        [JsonProperty("currency")] public string Currency { get; set; } = "KZT";
    }
}
