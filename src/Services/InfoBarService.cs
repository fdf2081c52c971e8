/*
 * Keeps the list of public info cards in memory with a revision counter, loaded once from JSON in
 * the constructor and replaced by Save. Validate fixes each card's allowed fields and values.
 * UploadIcon turns an uploaded PNG or JPEG into a scaled PNG named by its SHA-256 hash, and the
 * path it returns is the same form Validate accepts for icon and background. The _gate lock guards
 * the entries, the revision and the creation of icon files.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DaltaVo.Services;
public sealed class InfoBarService
{
    private static readonly HashSet<string> Kinds=new(new[]{"twitch","youtube","telegram","instagram","tiktok","discord","vk","website","kaspi","halyk","freedom","bcc","bank","phone","custom"},StringComparer.Ordinal);
    private readonly object _gate=new();
    private readonly string _path;
    private readonly string _iconsPath;
    private long _revision;
    private JArray _entries=new();

    /// <summary>
    /// If the saved file cannot be parsed or fails validation, the error is logged and the service
    /// starts empty at revision 0; the next Save then writes revision 1 over that file.
    /// </summary>
    public InfoBarService(string basePath)
    {
        _path=Path.Combine(basePath,"private","widgets","info.json");
        _iconsPath=Path.Combine(basePath,"media","info");
        if(!File.Exists(_path))return;
        try
        {
            var saved=JObject.Parse(AtomicFile.ReadAllText(_path));
            _entries=Validate(saved["entries"]);
            _revision=(long?)saved["revision"]??0;
        }
        catch(Exception ex)
        {
            AppLog.Error("info-load",new InvalidDataException("Cannot read saved public info cards.",ex is IOException?ex:null));
        }
    }

    /// <summary>
    /// Returns a deep copy, so callers cannot change _entries through the result.
    /// </summary>
    public object GetSnapshot()
    {
        lock(_gate) return new{revision=_revision,entries=(JArray)_entries.DeepClone()};
    }

    /// <summary>
    /// The whole list is replaced, and the revision is taken from memory without checking a client
    /// revision. The file is written before the fields change, so a failed write leaves the
    /// in-memory state as it was.
    /// </summary>
    public object Save(JObject data)
    {
        var entries=Validate(data["entries"]);
        lock(_gate)
        {
            var revision=_revision+1;
            AtomicFile.WriteAllText(_path,JsonConvert.SerializeObject(new{revision,entries}),null);
            _entries=entries;
            _revision=revision;
            return GetSnapshot();
        }
    }

    /// <summary>
    /// Allows at most 24 cards, with ids of 1 to 64 letters, digits, '_' or '-', unique under an
    /// ordinal comparison ("a" and "A" are different). A missing enabled becomes true and a missing
    /// icon becomes "". An empty background is dropped, and side, if present, must be left, right
    /// or auto.
    /// </summary>
    private static JArray Validate(JToken? input)
    {
        if(input is not JArray source||source.Count>24)throw new ArgumentException("Можно добавить до 24 карточек.");
        var result=new JArray();var ids=new HashSet<string>(StringComparer.Ordinal);
        foreach (var token in source)
        {
            if(token is not JObject row)throw new ArgumentException("Некорректная карточка.");
            var id=Text(row,"id",64,false);var kind=Text(row,"kind",24,false);var label=Text(row,"label",80,true);var value=Text(row,"value",240,false);
            if(!Regex.IsMatch(id,"^[a-zA-Z0-9_-]{1,64}$")||!ids.Add(id))throw new ArgumentException("Идентификаторы карточек должны быть уникальными.");
            if(!Kinds.Contains(kind))throw new ArgumentException("Неизвестный тип карточки.");
            if(row["enabled"]!=null&&row["enabled"]!.Type!=JTokenType.Boolean)throw new ArgumentException("Некорректный переключатель карточки.");
            var icon=row["icon"]==null?"":Text(row,"icon",100,true);
            if(icon.Length>0&&!Regex.IsMatch(icon,@"^(?:/media/info/[a-f0-9]{64}\.png|https://daltavo\.stream/api/widget-media/file/[A-Za-z0-9_-]{43})$",RegexOptions.CultureInvariant))throw new ArgumentException("Загрузите иконку через редактор карточки.");
            var clean=new JObject{["id"]=id,["kind"]=kind,["label"]=label,["value"]=value,["enabled"]=(bool?)row["enabled"]??true,["icon"]=icon};
            if(row["background"]!=null)
            {
                var background=Text(row,"background",160,true);
                if(background.Length>0&&!Regex.IsMatch(background,@"^(?:/media/info/[a-f0-9]{64}\.png|https://daltavo\.stream/api/widget-media/file/[A-Za-z0-9_-]{43})$",RegexOptions.CultureInvariant))
                    throw new ArgumentException("Загрузите фон через редактор карточки.");
                if(background.Length>0) clean["background"]=background;
            }
            if(row.TryGetValue("side",out _))
            {
                var side=Text(row,"side",8,false);if(side is not("left"or"right"or"auto"))throw new ArgumentException("Выберите левую или правую сторону карточки.");
                clean["side"]=side;
            }
            result.Add(clean);
        }
        return result;
    }


    /// <summary>
    /// The encoded string length is checked before decoding, and the decoded bytes must be between
    /// 1 and 2,097,152. The png and jpeg flags compare the leading bytes with fixed signatures
    /// before the image is decoded.
    /// </summary>
    public string UploadIcon(string data, bool background = false)
    {
        if (data.Length > 2_796_302) throw new ArgumentException("Иконка должна быть не больше 2 МБ.");
        var prefix = data.StartsWith("data:image/png;base64,", StringComparison.Ordinal) ? "data:image/png;base64," : data.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) ? "data:image/jpeg;base64," : null;
        if (prefix == null) throw new ArgumentException("Выберите PNG или JPG.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data[prefix.Length..]); }
        catch (FormatException) { throw new ArgumentException("Не удалось прочитать изображение."); }
        if (bytes.Length == 0 || bytes.Length > 2_097_152) throw new ArgumentException("Иконка должна быть не больше 2 МБ.");
        var png = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var jpeg = bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!png && !jpeg) throw new ArgumentException("Файл не является PNG или JPG.");
        byte[] normalized;
        try
        {
            using var stream = new MemoryStream(bytes, false);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            // For example, 4000×2000 is exactly 8,000,000 pixels and passes, but 4000×2001 is
            // rejected.
            if (frame.PixelWidth < 1 || frame.PixelHeight < 1 || frame.PixelWidth > 4096 || frame.PixelHeight > 4096 || (long)frame.PixelWidth * frame.PixelHeight > 8_000_000) throw new ArgumentException("Максимальный размер иконки — 4096 px и 8 мегапикселей.");
            // Limits the longest side to 256 px for icons or 1280 px for backgrounds and never
            // enlarges: a 1024×512 icon gets scale 0.25 and becomes 256×128.
            var scale = Math.Min(1d, (background ? 1280d : 256d) / Math.Max(frame.PixelWidth, frame.PixelHeight));
            BitmapSource source = scale < 1 ? new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale)) : frame;
            source.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var output = new MemoryStream();
            encoder.Save(output);
            normalized = output.ToArray();
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException) { throw new ArgumentException("Изображение повреждено или не поддерживается."); }
        if (background && normalized.Length > 524_288) throw new ArgumentException("Фон должен быть не больше 512 КБ после обработки.");
        // The name is 64 lowercase hex characters plus ".png", matching Validate's pattern.
        // Identical results map to the same file, and an existing file is reused.
        var file = Convert.ToHexString(SHA256.HashData(normalized)).ToLowerInvariant() + ".png";
        Directory.CreateDirectory(_iconsPath);
        var target = Path.Combine(_iconsPath, file);
        lock (_gate)
        {
            if (!File.Exists(target))
            {
                // Writes to a uniquely named temporary file and then moves it into place; finally
                // removes the temporary file if the write or move failed.
                var temporary = Path.Combine(_iconsPath, ".upload-" + Guid.NewGuid().ToString("N"));
                try { File.WriteAllBytes(temporary, normalized); File.Move(temporary, target); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
        return "/media/info/" + file;
    }

    /// <summary>
    /// Requires a string, trims it, and then checks the trimmed length, so "  Twitch  " becomes
    /// "Twitch". An empty value is allowed only when empty is true, and any control character is
    /// rejected.
    /// </summary>
    private static string Text(JObject row,string key,int max,bool empty)
    {
        if(row[key]==null||row[key]!.Type!=JTokenType.String)throw new ArgumentException("Заполните текст карточки.");
        var value=((string)row[key]!).Trim();
        if((!empty&&value.Length==0)||value.Length>max||value.Any(char.IsControl))throw new ArgumentException("Недопустимая длина или символы карточки.");
        return value;
    }
}
