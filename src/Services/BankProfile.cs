/*
 * Loads a catalog of bank profiles from JSON, validates it strictly, and works out which profile a
 * notification came from. Load reads the catalog file next to the app, or an embedded copy when
 * that file is absent. Any read or validation failure becomes a single built-in profile, marked by
 * UsedFallback. Parse checks every field before the private constructor builds lookup tables for
 * ids, aliases and Android packages. ResolveSource combines a package, an app name and a first
 * heading, and rejects the source when two of them point at different profiles.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;

/// <summary>
/// Currency defaults to KZT, which Parse also requires for every parser except the one bound to
/// RUB.
/// </summary>
public sealed record BankProfile(string Id, string Name,
    IReadOnlyList<string> Aliases, IReadOnlyList<string> AndroidPackages,
    string Parser, bool Experimental, string Currency = "KZT");

public sealed class BankProfiles
{
    public const string FileName = "bank-profiles.json";
    private const int MaxCatalogBytes = 64 * 1024;
    private readonly Dictionary<string, BankProfile> _ids;
    /// <summary>
    /// Aliases are matched case-insensitively and packages exactly, and both must be unique across
    /// all profiles.
    /// </summary>
    private readonly Dictionary<string, BankProfile> _aliases;
    private readonly Dictionary<string, BankProfile> _packages;
    /// <summary>
    /// The same aliases ordered longest first. When one alias is a prefix of another, such as "Foo"
    /// and "Foo Bank", ResolveHeading tries the longer one first.
    /// </summary>
    private readonly (string Key, BankProfile Value)[] _headingAliases;
    public IReadOnlyList<BankProfile> All { get; }
    /// <summary>
    /// True only for the built-in profile that Load returns when the catalog is missing or invalid.
    /// </summary>
    public bool UsedFallback { get; }

    private BankProfiles(IEnumerable<BankProfile> profiles, bool usedFallback = false)
    {
        var values = profiles.ToArray();
        All = Array.AsReadOnly(values);
        UsedFallback = usedFallback;
        _ids = values.ToDictionary(x => x.Id, StringComparer.Ordinal);
        _aliases = new(StringComparer.OrdinalIgnoreCase);
        _packages = new(StringComparer.Ordinal);
        foreach (var profile in values)
        {
            // A duplicate alias or package throws, even within one profile, and Load turns that
            // into the fallback.
            foreach (var alias in profile.Aliases)
                if (!_aliases.TryAdd(alias, profile))
                    throw new ArgumentException("Duplicate bank alias.");
            foreach (var package in profile.AndroidPackages)
                if (!_packages.TryAdd(package, profile))
                    throw new ArgumentException("Duplicate bank package.");
        }
        _headingAliases = _aliases.Select(pair => (pair.Key, pair.Value))
            .OrderByDescending(pair => pair.Key.Length).ToArray();
    }

    public static BankProfiles Load(string basePath)
    {
        string path = Path.Combine(basePath, FileName);
        try
        {
            // With no catalog file next to the app, the embedded copy is read instead.
            if (!File.Exists(path))
            {
                using var resource = typeof(BankProfiles).Assembly
                    .GetManifestResourceStream("DaltaVo.bank-profiles.json");
                if (resource == null || resource.Length > MaxCatalogBytes)
                    return KaspiFallback();
                using var reader = new StreamReader(resource);
                return Parse(reader.ReadToEnd());
            }
            // Oversized files are rejected here, before their text is read.
            if (new FileInfo(path).Length > MaxCatalogBytes)
                return KaspiFallback();
            return Parse(AtomicFile.ReadAllText(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or OverflowException)
        {
            // An I/O, permission, JSON, validation or numeric overflow error, such as a version
            // too big for int, yields the built-in profile instead of propagating.
            return KaspiFallback();
        }
    }

    public static BankProfiles Parse(string json)
    {
        // A null string is rejected the same way as one over the 65,536-character limit.
        if (json == null || json.Length > MaxCatalogBytes)
            throw new ArgumentException("Bank catalog is too large.");
        JObject root;
        // Depth is capped at 8 and dates stay as strings. A repeated property name is an error
        // instead of the last value silently winning.
        using (var reader = new JsonTextReader(new StringReader(json))
            { MaxDepth = 8, DateParseHandling = DateParseHandling.None })
            root = JObject.Load(reader, new JsonLoadSettings
            { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        var versionToken = root["version"];
        // Only an integer version equal to 1 and a banks array of 1 to 32 entries are accepted.
        if (versionToken == null || versionToken.Type != JTokenType.Integer
            || (int)root["version"] != 1 || root["banks"] is not JArray banks
            || banks.Count is < 1 or > 32) throw new ArgumentException("Unsupported bank catalog.");
        var profiles = new List<BankProfile>(); var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in banks)
        {
            if (token is not JObject bank) throw new ArgumentException("Invalid bank profile.");
            string id = ReadString(bank["id"], 32), name = ReadString(bank["name"], 80);
            string parser = ReadString(bank["parser"], 32);
            // A missing currency means KZT. A present one must be a non-empty string of at most 3
            // characters.
            string currency = bank["currency"] == null ? "KZT" : ReadString(bank["currency"], 3);
            // Ids must be unique lowercase identifiers. Two of the three parsers are each tied to
            // one fixed id, only one of them may use RUB, and every other profile must use KZT.
            if (!IdPattern.IsMatch(id) || !ids.Add(id) || parser is not "kaspi" and not "incoming_kzt" and not "sber_rub"
                || (parser == "kaspi" && id != "kaspi") || (parser == "sber_rub" && (id != "sber" || currency != "RUB"))
                || (parser != "sber_rub" && currency != "KZT"))
                throw new ArgumentException("Invalid bank identifier or parser.");
            var aliases = ReadStrings(bank["aliases"], 80, false);
            var packages = ReadStrings(bank["android_packages"], 160, true);
            // The experimental flag is required and must be a JSON boolean, not a string or a
            // number.
            if (bank["experimental"]?.Type != JTokenType.Boolean) throw new ArgumentException("Invalid experimental flag.");
            profiles.Add(new BankProfile(id, name, aliases, packages, parser, (bool)bank["experimental"], currency));
        }
        return new BankProfiles(profiles);
    }

    /// <summary>
    /// Returns null for a null or unknown id.
    /// </summary>
    public BankProfile Find(string id) => id != null && _ids.TryGetValue(id, out var profile) ? profile : null!;
    /// <summary>
    /// Every source that is supplied must resolve and agree with the others, or the result is null.
    /// An unknown package or app name fails outright, while a heading that matches no alias is
    /// ignored. For example, a known package plus an app name that aliases a different id returns
    /// null, and a call with no arguments returns null.
    /// </summary>
    public BankProfile ResolveSource(string? appName = null, string? packageName = null, string? firstHeader = null)
    {
        BankProfile byPackage = null!;
        if (!string.IsNullOrWhiteSpace(packageName) && !_packages.TryGetValue(packageName.Trim(), out byPackage!))
            return null!;
        if (!string.IsNullOrWhiteSpace(appName))
        {
            if (!_aliases.TryGetValue(NormalizeHeading(appName), out var byName)) return null!;
            if (byPackage != null && byPackage.Id != byName.Id) return null!;
            byPackage = byName;
        }
        if (!string.IsNullOrWhiteSpace(firstHeader))
        {
            var byHeading = ResolveHeading(firstHeader);
            if (byHeading != null && byPackage != null && byHeading.Id != byPackage.Id) return null!;
            byPackage ??= byHeading!;
        }
        return byPackage!;
    }

    public BankProfile ResolveHeading(string text)
    {
        // Blank text, or text longer than 32,768 characters, gives null. Only the first non-blank
        // line is examined, with CR and LF both counted as line breaks.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 32_768) return null!;
        var firstLine = text.Replace('\r', '\n').Split('\n').FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
        if (firstLine == null) return null!;
        string heading = NormalizeHeading(firstLine);
        // A heading that is exactly an alias wins. Otherwise an alias may start the heading only
        // if a separator and then an operation word follow it. For example, "Foo Bank: Оплата 500"
        // with alias "Foo Bank" leaves the rest "Оплата 500", which OperationPrefix accepts.
        if (_aliases.TryGetValue(heading, out var exact)) return exact;
        foreach (var (key, profile) in _headingAliases)
        {
            if (heading.Length <= key.Length || !heading.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                continue;
            // This boundary check stops alias "Foo" from matching a heading such as "Foobar".
            if (!char.IsWhiteSpace(heading[key.Length]) && ":•·|–—-".IndexOf(heading[key.Length]) < 0)
                continue;
            string rest = heading[key.Length..].Trim(' ', '\t', ':', '•', '·', '|', '–', '—', '-');
            if (OperationPrefix.IsMatch(rest)) return profile;
        }
        return null!;
    }

    /// <summary>
    /// Non-breaking and narrow no-break spaces become spaces, and directional marks and zero-width
    /// spaces are removed. Separators are trimmed from both ends, but hyphens are not trimmed here.
    /// </summary>
    internal static string NormalizeHeading(string text) =>
        text.Replace('\u00A0', ' ').Replace('\u202F', ' ').Replace("\u200E", "", StringComparison.Ordinal)
            .Replace("\u200F", "", StringComparison.Ordinal).Replace("\u200B", "", StringComparison.Ordinal)
            .Trim(' ', '\t', ':', '•', '·', '|', '–', '—');

    private static string ReadString(JToken token, int max)
    {
        // Throws unless the token is a JSON string whose trimmed value has 1 to max characters and
        // no control characters.
        if (token?.Type != JTokenType.String) throw new ArgumentException("Invalid catalog text.");
        string value = (token.Value<string>() ?? "").Trim();
        if (value.Length is < 1 || value.Length > max || value.Any(char.IsControl))
            throw new ArgumentException("Invalid catalog text.");
        return value;
    }

    private static IReadOnlyList<string> ReadStrings(JToken token, int max, bool package)
    {
        // Lists need 1 to 16 entries. Package entries must also be dotted identifiers with at
        // least two segments, such as a.b.
        if (token is not JArray array || array.Count is < 1 or > 16)
            throw new ArgumentException("Invalid catalog list.");
        var values = array.Select(item => ReadString(item, max)).ToArray();
        if (package && values.Any(value => !PackagePattern.IsMatch(value)))
            throw new ArgumentException("Invalid Android package.");
        return Array.AsReadOnly(values);
    }

    /// <summary>
    /// A single non-experimental profile with fixed aliases and one package, created with
    /// usedFallback set to true.
    /// </summary>
    private static BankProfiles KaspiFallback() => new(new[]
        { new BankProfile("kaspi", "Kaspi.kz", Array.AsReadOnly(new[] { "Kaspi.kz", "Kaspi", "Kaspi Gold", "Kaspi Bank", "Каспи" }),
            Array.AsReadOnly(new[] { "kz.kaspi.mobile" }), "kaspi", false) }, true);

    /// <summary>
    /// The NonBacktracking patterns run in linear time, while OperationPrefix relies on a 100 ms
    /// match timeout instead.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9_]{0,31}$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    private static readonly Regex PackagePattern = new("^[A-Za-z][A-Za-z0-9_]*(?:\\.[A-Za-z][A-Za-z0-9_]*)+$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Matches a listed operation word at the start of the text, followed by whitespace, a colon or
    /// the end, ignoring case.
    /// </summary>
    private static readonly Regex OperationPrefix = new(
        @"^(?:Пополнение|Толықтыру|Вам перевели|Входящий перевод|Получен перевод|Вы получили перевод|Вам поступил перевод|Зачисление|Поступление|Сізге|Покупка|Оплата|Списание|Перевод|Вы перевели|Акция|Реклама|Кэшбэк|Кешбэк|Бонус|Бонусы|Сіз аудардыңыз|Төлем|Сатып алу|Шешіп алу|Возврат|Отмена|Науқан|Жарнама)(?:\s|:|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
}
