/*
 * Stores the FACEIT and PUBG widget settings as one revisioned JSON document and merges them with
 * cloud results for display. Validate defines the only accepted config shape and is applied both
 * on Save and on every Read. Save uses the stored revision as an optimistic-concurrency check, all
 * under the lock object obtained for the base path. Snapshot combines the local config, the design
 * settings and a cloud payload, rebuilding each provider's data from whitelisted fields before
 * returning it. Design reads and saves are passed through to GamingDesignSettings.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace DaltaVo.Services;
public sealed class GamingSettings
{
    private readonly string _path; private readonly object _gate; private readonly GamingDesignSettings _design;
    public GamingSettings(string basePath) { _path = Path.Combine(basePath, "private", "widgets", "gaming.json"); _gate = CloudSettingsAdapter.GateFor(basePath); _design = new(basePath); }
    public JObject ReadDesign() => _design.Read();
    public JObject SaveDesign(JObject input) => _design.Save(input);
    public static JObject Defaults() => new()
    {
        ["faceit"] = new JObject { ["nickname"] = "", ["layout"] = "bar", ["accent"] = "#ff5500" },
        ["pubg"] = new JObject { ["nickname"] = "", ["mode"] = "squad-fpp", ["period"] = "lifetime", ["accent"] = "#eeb52d" }
    };
    /// <summary>
    /// True only when the object has exactly these keys, with no missing and no extra ones; for
    /// example, {faceit, pubg, x} fails for ("faceit", "pubg").
    /// </summary>
    private static bool Exact(JObject value,params string[] keys)=>value.Count==keys.Length&&keys.All(value.ContainsKey);
    /// <summary>
    /// Returns a deep copy of the input with both accents lowercased, so "#FF5500" is stored as
    /// "#ff5500". The nickname pattern also accepts an empty string, which marks a provider as not
    /// configured. Any other shape, type or value throws ArgumentException.
    /// </summary>
    public static JObject Validate(JToken input)
    {
        if(input is not JObject config||!Exact(config,"faceit","pubg")) throw new ArgumentException("Неполные игровые настройки.");
        if(config["faceit"] is not JObject faceit||!Exact(faceit,"nickname","layout","accent")) throw new ArgumentException("Неполные игровые настройки.");
        if(config["pubg"] is not JObject pubg||!Exact(pubg,"nickname","mode","period","accent")) throw new ArgumentException("Неполные игровые настройки.");
        foreach(var item in new[]{faceit,pubg})
        {
            var nick=item["nickname"];var accent=item["accent"];
            if(nick?.Type!=JTokenType.String||!Regex.IsMatch((string)item["nickname"],@"\A(?:[A-Za-z0-9_-]{1,32})?\z",RegexOptions.CultureInvariant)||accent?.Type!=JTokenType.String||!Regex.IsMatch((string)item["accent"],@"\A#[0-9a-fA-F]{6}\z",RegexOptions.CultureInvariant)) throw new ArgumentException("Никнейм: до 32 латинских букв, цифр, дефис или подчёркивание. Цвет: #RRGGBB.");
        }
        var layout=faceit["layout"];
        // Each list is the complete set of allowed values; All(x => value != x) is true when none
        // of them matches, which then throws.
        if(layout?.Type!=JTokenType.String||new[]{"bar","circle"}.All(x=>(string)layout!=x)||pubg["mode"]?.Type!=JTokenType.String||new[]{"solo","duo","squad","solo-fpp","duo-fpp","squad-fpp"}.All(x=>(string)pubg["mode"]!=x)||pubg["period"]?.Type!=JTokenType.String||new[]{"lifetime","season"}.All(x=>(string)pubg["period"]!=x))
            throw new ArgumentException("Выберите поддерживаемый режим игровой статистики.");
        var clone=(JObject)config.DeepClone();
        clone["faceit"]!["accent"]=((string)faceit["accent"]).ToLowerInvariant();
        clone["pubg"]!["accent"]=((string)pubg["accent"]).ToLowerInvariant();
        return clone;
    }
    /// <summary>
    /// A missing file yields the defaults at revision 0, so the first Save must send revision 0.
    /// The stored config is validated again here, so a file edited by hand with bad values throws
    /// ArgumentException, while a bad revision throws InvalidDataException.
    /// </summary>
    public JObject Read()
    {
        lock(_gate)
        {
            if(!File.Exists(_path)) return new() { ["config"] = Defaults(), ["revision"] = 0L };
            var stored=JObject.Parse(AtomicFile.ReadAllText(_path));
            if(stored["revision"]?.Type!=JTokenType.Integer||(long)stored["revision"]<0||(long)stored["revision"]>9007199254740991L)
                throw new InvalidDataException("Некорректная версия игровых настроек.");
            return new()
            {
                ["config"]=Validate(stored["config"]),
                ["revision"]=(long)stored["revision"]
            };
        }
    }
    /// <summary>
    /// Input is validated before the lock is taken. The caller's revision must equal the stored
    /// one: if two editors both read revision 4, the first write stores revision 5, and the second
    /// fails with InvalidOperationException.
    /// </summary>
    public JObject Save(JObject input)
    {
        if(!Exact(input,"config","revision")||input["revision"]?.Type!=JTokenType.Integer||(long)input["revision"]<0) throw new ArgumentException("Укажите версию игровых настроек.");
        var config=Validate(input["config"]);
        lock(_gate)
        {
            // Read takes the same lock again, which Monitor allows on the same thread, so the
            // check and the write happen without another Save in between.
            long current=(long)Read()["revision"];
            if(current!=(long)input["revision"]) throw new InvalidOperationException("Игровые настройки изменились. Обновите редактор и повторите сохранение.");
            if(current==9007199254740991L) throw new InvalidOperationException("Достигнут предел версий игровых настроек.");
            var value=new JObject { ["config"]=config,["revision"]=current+1 };
            AtomicFile.WriteAllText(_path,value.ToString(Formatting.None),null);return value;
        }
    }
    /// <summary>
    /// For each provider, the result starts as "unavailable", with reason "not_checked" if the
    /// cloud is enabled or "cloud_required" if it is not; an empty nickname turns it into
    /// "unconfigured"/"missing_nickname". Cloud data replaces this only if the cloud is enabled and
    /// the cloud's config for that provider has the same identity as the local config.
    /// </summary>
    public JObject Snapshot(JObject cloud,bool cloudEnabled,TimeSpan? cloudAge=null)
    {
        var stored=Read();var config=(JObject)stored["config"]!;
        var design=_design.Read();
        stored["design"]=design["design"]!.DeepClone();
        stored["design_revision"]=design["revision"]!.DeepClone();
        foreach(var provider in new[]{"faceit","pubg"})
        {
            var source=(JObject)config[provider]!;
            var snapshot=new JObject { ["status"]="unavailable",["reason"]=cloudEnabled?"not_checked":"cloud_required",["updated_at"]=0L,["next_refresh_at"]=0L };
            if((string)source["nickname"]=="") { snapshot["status"]="unconfigured";snapshot["reason"]="missing_nickname"; }
            if(cloudEnabled
                &&cloud?["config"]?[provider] is JObject cloudConfig&&SameIdentity(provider,source,cloudConfig)
                &&cloud[provider] is JObject remote)
                stored[provider]=SafeProvider(provider,source,remote);
            else
                stored[provider]=snapshot;
            // With no cloudAge, the lifted comparison is false, so only cloud data older than
            // three minutes that has status "ok" and a data object is marked "stale".
            if(cloudAge>TimeSpan.FromMinutes(3)&&stored[provider]?["data"] is JObject&&(string)stored[provider]?["status"]=="ok")
                stored[provider]!["status"]="stale";
        }
        return stored;
    }
    /// <summary>
    /// FACEIT matches on nickname alone, ignoring case. PUBG also needs an exact nickname plus
    /// equal mode and period, so cached squad-fpp/lifetime stats are not shown once the user
    /// switches to solo/season.
    /// </summary>
    private static bool SameIdentity(string provider,JObject left,JObject right)=>string.Equals((string)left["nickname"],(string)right["nickname"],provider=="faceit"?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)&&(provider=="faceit"||(JToken.DeepEquals(left["mode"],right["mode"])&&JToken.DeepEquals(left["period"],right["period"])));
    /// <summary>
    /// Builds a new object from the remote one: an unknown status becomes "unavailable", a reason
    /// is copied only if it is on the list, and data is copied only if its own identity fields
    /// match the local config. Even then only listed numeric keys survive, and the nickname comes
    /// from the local config.
    /// </summary>
    private static JObject SafeProvider(string provider,JObject config,JObject remote)
    {
        var status=(string)remote["status"]!;if(status is not("ok" or "stale" or "unavailable" or "unconfigured" or "not_found"))status="unavailable";
        var result=new JObject{["status"]=status,["revision"]=SafeNumber(remote["revision"]),["updated_at"]=SafeNumber(remote["updated_at"]),["next_refresh_at"]=SafeNumber(remote["next_refresh_at"])};
        if(((string)remote["reason"]) is "missing_nickname"or"needs_configuration"or"not_checked"or"player_not_found"or"rate_limited"or"provider_unavailable")result["reason"]=remote["reason"]!.DeepClone();
        if(remote["data"] is not JObject data||!SameIdentity(provider,config,data))return result;
        var nickname = (string)config["nickname"];
        var clean=new JObject{["nickname"]=nickname};
        foreach(var key in provider=="faceit"?new[]{"elo","level","matches","win_rate","kd","headshots"}:new[]{"matches","wins","kills","kd","adr","win_rate","top10_rate","headshots"})clean[key]=SafeNumber(data[key]);
        // Only "W" and "L" entries are kept, up to the first 20, and a missing or non-array value
        // yields an empty list.
        if(provider=="faceit"){clean["avatar_url"]=SafeFaceitAvatar(data["avatar_url"]);clean["recent_results"]=new JArray(((data["recent_results"] as JArray??new JArray()).Values<string>().Where(x=>x is"W"or"L").Take(20)));
            var recent=new JObject();foreach(var key in new[]{"matches","kd","kr","average_kills","adr","headshots","win_rate"})recent[key]=SafeNumber(data["recent"]?[key]);clean["recent"]=recent;}
        else { clean["mode"]=config["mode"]!.DeepClone();clean["period"]=config["period"]!.DeepClone();if(data["season_id"]?.Type==JTokenType.String&&Regex.IsMatch((string)data["season_id"],@"\A[A-Za-z0-9_.-]{1,128}\z",RegexOptions.CultureInvariant))clean["season_id"]=data["season_id"]!.DeepClone(); }
        result["data"]=clean;return result;
    }
    /// <summary>
    /// A non-numeric or missing token becomes null. A number is turned into a double and kept only
    /// if it is finite and between 0 and 1e14, so 42 becomes 42.0 and -1 becomes null.
    /// </summary>
    private static JToken SafeNumber(JToken value)
    {
        if(value?.Type is not (JTokenType.Integer or JTokenType.Float))return JValue.CreateNull();
        var number=value.Value<double>();return double.IsFinite(number)&&number is>=0 and<=1e14?new JValue(number):JValue.CreateNull();
    }

    /// <summary>
    /// Returns the URL unchanged or null. The string is first checked for length, whitespace,
    /// control characters, backslash and '#'. It then goes through a regex on the literal host and
    /// a parsed Uri check, which require https on port 443, no user info and no fragment, and an
    /// IDN host equal to the CDN domain or ending in one of its subdomains.
    /// </summary>
    private static JToken SafeFaceitAvatar(JToken? input)
    {
        if (input?.Type != JTokenType.String)
            return JValue.CreateNull();
        var value = (string)input;
        if (value.Length > 2048 || value.Any(c => c <= ' ' || c == '\u007F' || c == '\\' || c == '#'))
            return JValue.CreateNull();
        if (!Regex.IsMatch(value, @"\Ahttps://(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)*faceit-cdn\.net(?::443)?(?:/|\z)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || !uri.IdnHost.Equals("faceit-cdn.net", StringComparison.OrdinalIgnoreCase) && !uri.IdnHost.EndsWith(".faceit-cdn.net", StringComparison.OrdinalIgnoreCase))
            return JValue.CreateNull();
        return new JValue(value);
    }
}
