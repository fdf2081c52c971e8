/*
 * Turns a bank push notification (title, subtitle, body) into a BankParseResult holding a status,
 * the amount in minor units, the sender name, a comment and a reason code. Parse wraps ParseCore
 * so that a regex timeout becomes an unknown result. ParseCore checks the input and hands Kaspi
 * profiles to separate parsers. For other profiles it splits the text into normalized lines,
 * strips app headings, and matches the first line against bank-specific or generic incoming
 * patterns. Each later line must be a sender, a comment, a bank detail or a name line, or the
 * notification is rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaltaVo.Services;
public static class BankNotificationParser
{
  const RegexOptions Options = RegexOptions.IgnoreCase|RegexOptions.CultureInvariant;
  /// <summary>
  /// Accepts either 1–3 digits followed by space-separated groups of three, such as "12 500", or up
  /// to 10 plain digits, with an optional two-digit fraction after a dot or comma, such as "1
  /// 250,50".
  /// </summary>
  const string Number=@"(?:[0-9]{1,3}(?: [0-9]{3})+|[0-9]{1,10})(?:[.,][0-9]{2})?";
  const string Money=@"\+?\s*(?<amount>"+Number+@")\s*(?:₸|KZT|тг|тенге|теңге)";
  /// <summary>
  /// These phrases open an incoming-money line. The marker patterns below anchor them at the start
  /// of the line.
  /// </summary>
  const string Marker=@"(?:Пополнение|Толықтыру|Вам перевели|Входящий перевод|Получен перевод|Вам поступил перевод|Зачисление|Поступление|Кіріс аударым)";
  /// <summary>
  /// Matches a line that holds only the marker, so the amount is on the next line and is joined on
  /// later in ParseCore.
  /// </summary>
  static readonly Regex MarkerOnly=new(@"^"+Marker+@"\s*:?$",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// The amount must carry a tenge suffix. It is followed either by "от &lt;sender&gt;" or by
  /// optional end punctuation.
  /// </summary>
  static readonly Regex Incoming=new(@"^"+Marker+@"\s*:?\s*"+Money+@"(?:\s+от\s+(?<sender>.+)|[.!]?)$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex IncomingRub=new(@"^"+Marker+@"\s*:?\s*\+?\s*(?<amount>"+Number+@")\s*(?:₽|RUB|руб(?:лей|ля|ль)?\.?|р\.)(?:\s+от\s+(?<sender>.+)|[.!]?)$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex IncomingKz=new(@"^Сізге\s+"+Money+@"\s+аударылды[.!]?$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex HalykReceived=new(@"^Вы получили перевод\s*:?\s*"+Money+@"(?:\s+от\s+(?<sender>.+)|[.!]?)$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex HalykCard=new(@"^Перевод на карту\s+\*{1,4}[0-9]{4}\s+"+Money+@"(?:\s+от\s+(?<sender>.+)|[.!]?)$",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// The sender comes before the amount, and the amount needs a leading '+'. The sender is lazy, at
  /// most 100 characters and free of '+'. Any trailing text, optionally after an envelope emoji, is
  /// captured as an inline comment.
  /// </summary>
  static readonly Regex FreedomReceived=new(@"^Пополнение от\s+(?<sender>[^\r\n+]{1,100}?)\s+\+\s*(?<amount>"+Number+@")\s*(?:₸|KZT|тг|тенге|теңге)[.!]?(?:\s*✉️?\s*(?<inlineComment>[^\r\n]+))?$",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// Matches a heading that names the sender but carries no amount. ParseCore then appends the next
  /// line before matching FreedomReceived.
  /// </summary>
  static readonly Regex FreedomHeading=new(@"^Пополнение от\s+[^\r\n+]{1,100}$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex FreedomCard=new(@"^Пополнено SuperCard \*{2}[0-9]{4}[.!]?$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex BccAccountReceived=new(@"^Сч[её]т\s+KZ\*{2}[0-9]{4}\s*:\s*поступление\s+\+?\s*(?<amount>"+Number+@")\s*(?:₸|KZT|тг|тенге|теңге)[.!]?$",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// Matches any account-line prefix. For bcc these lines count as operations rather than bank
  /// details.
  /// </summary>
  static readonly Regex BccAccountLine=new(@"^Сч[её]т\s+KZ\*{2}[0-9]{4}\s*:",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// For bcc, a line that directly follows this balance line can be taken as a free-form comment.
  /// </summary>
  static readonly Regex BccBalance=new(@"^Доступно\s+\+?\s*"+Money+@"[.!]?$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex MerchantReceived=new(@"^Оплата\s*:?\s*"+Money+@"\s+от\s+(?<sender>.+)$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex Outgoing=new(@"^(?:Покупка|Оплата|Списание|Перевод|Вы перевели|Вы отправили|Сіз аудардыңыз|Төлем|Сатып алу|Шешіп алу|Снятие|Возврат|Отмена|Отменено|Исходящий перевод)(?:\s|:|$)",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex Promotion=new(@"^(?:Акция|Реклама|Кэшбэк|Кешбэк|Бонус|Бонусы|Науқан|Жарнама)(?:\s|:|$)",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex Sender=new(@"^(?:Отправитель\s*:\s*|От\s*:\s*|От\s+|Жіберуші\s*:\s*|Жөнелтуші\s*:\s*|Кімнен\s*:\s*)(?<sender>.+)$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex Comment=new(@"^(?:Комментарий|Сообщение|Түсініктеме|Хабарлама)\s*:\s?(?<comment>.*)$",Options,TimeSpan.FromMilliseconds(100));
  static readonly Regex BankDetails=new(@"^(?:Доступно|Баланс|Остаток|Комиссия|Қолжетімді|Қалдық|Карта|Карточка|Счёт|Счет|Шот|Card|Balance|Available)(?:\s|:|$)",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// Allows one to four words separated by single spaces. Each word starts with a letter, holds at
  /// most 40 letters, marks, apostrophes or hyphens, and may end in a dot: "Айгерим С." passes,
  /// "Ivan 2" fails.
  /// </summary>
  static readonly Regex NamePattern=new(@"^[\p{L}][\p{L}\p{M}'’\-]{0,39}\.?(?: [\p{L}][\p{L}\p{M}'’\-]{0,39}\.?){0,3}$",Options,TimeSpan.FromMilliseconds(100));
  /// <summary>
  /// A candidate name containing any of these words is refused. Words are compared
  /// case-insensitively after a trailing dot is removed.
  /// </summary>
  static readonly HashSet<string> ReservedNameWords=new(StringComparer.OrdinalIgnoreCase)
  {
    "Kaspi","Gold","Halyk","Homebank","Forte","ForteBank","ForteApp","BCC","Freedom","SuperApp",
    "Сбер","СберБанк","СБОЛ","Онлайн","Банк","Банка","Bank","Доступно","Баланс","Остаток","Комиссия","Карта","Счет","Счёт",
    "Пополнение","Зачисление","Поступление","Перевод","Покупка","Оплата","Списание","Возврат","Отмена","Акция","Реклама","Бонус","Бонусы","Кэшбэк","Кешбэк","Төлем",
    "Қолжетімді","Қалдық","Науқан","Жарнама","Толықтыру"
  };
  /// <summary>
  /// Any pattern exceeding its 100 ms limit ends up here as unknown/parse_timeout. Other exceptions
  /// propagate.
  /// </summary>
  public static BankParseResult Parse(BankProfile profile,string? title,string? subtitle,string? body,bool legacyKaspi=false)
  {
    ArgumentNullException.ThrowIfNull(profile);
    try{return ParseCore(profile,title,subtitle,body,legacyKaspi);}
    catch(RegexMatchTimeoutException){return new BankParseResult("unknown",profile.Id,0,"","","parse_timeout",profile.Currency);}
  }
  private static BankParseResult ParseCore(BankProfile profile,string? title,string? subtitle,string? body,bool legacyKaspi)
  {
    ArgumentNullException.ThrowIfNull(profile);
    title??="";subtitle??="";body??="";
    // The sum is computed as long so it cannot overflow. The limit is 16384 characters across all
    // three parts.
    if((long)title.Length+subtitle.Length+body.Length>16*1024)return Unknown(profile,"input_too_long");
    // Any control character other than CR, LF or tab rejects the whole notification.
    if(new[]{title,subtitle,body}.Any(value=>value.Any(c=>char.IsControl(c)&&c!='\r'&&c!='\n'&&c!='\t')))return Unknown(profile,"invalid_characters");
    if(profile.Parser=="kaspi"&&profile.Id=="kaspi")
    {
      // The default Kaspi path passes the iOS parser's status and reason straight through. The
      // legacy path always reports recognized, with the amount times 100 truncated by ToInt64.
      if(!legacyKaspi)
      {
        var result=KaspiIosParser.Parse(title,subtitle,body);
        return new BankParseResult(result.Status,profile.Id,result.AmountMinor,result.Name,result.Comment,result.Reason,"KZT");
      }
      try
      {
        var result=KaspiNotificationParser.Parse(string.Join("\n",new[]{title,subtitle,body}.Where(value=>!string.IsNullOrWhiteSpace(value))));
        return new BankParseResult("recognized",profile.Id,decimal.ToInt64(result.Amount*100),result.Name,result.Comment,"incoming_transfer","KZT");
      }catch(ArgumentException){return Unknown(profile,"unsupported_format");}
    }
    // Only a sber_rub profile with id sber and RUB currency, or an incoming_kzt profile with KZT
    // currency, gets past the next check.
    var sberRub=profile.Parser=="sber_rub"&&profile.Id=="sber"&&profile.Currency=="RUB";
    if(!sberRub&&(profile.Parser!="incoming_kzt"||profile.Currency!="KZT"))return Unknown(profile,"unsupported_parser");
    // CRLF is replaced before lone CR so that every line break becomes a single LF. Normalized
    // lines that end up empty are dropped.
    var lines=string.Join("\n",new[]{title,subtitle,body}.Where(value=>!string.IsNullOrWhiteSpace(value)))
      .Replace("\r\n","\n",StringComparison.Ordinal).Replace('\r','\n').Split('\n')
      .Select(NormalizeLine).Where(line=>line.Length>0).ToList();
    // Removes every leading line that is exactly an app alias, so stacked headings are all
    // dropped.
    while(lines.Count>0&&profile.Aliases.Any(alias=>string.Equals(alias,BankProfiles.NormalizeHeading(lines[0]),StringComparison.OrdinalIgnoreCase)))
      lines.RemoveAt(0);
    if(lines.Count==0)return Unknown(profile,"empty_notification");
    // Longest aliases are tried first, so a long alias is not cut short by a shorter one that is
    // its prefix. The alias is stripped only before whitespace or a separator: "Halyk: Вы
    // получили…" becomes "Вы получили…".
    foreach(var alias in profile.Aliases.OrderByDescending(value=>value.Length))
      if(lines[0].StartsWith(alias,StringComparison.OrdinalIgnoreCase)&&lines[0].Length>alias.Length)
      {
        var boundary=lines[0][alias.Length];
        if(char.IsWhiteSpace(boundary)||":•·|–—-".IndexOf(boundary)>=0){lines[0]=lines[0][alias.Length..].TrimStart(' ','\t',':','•','·','|','–','—','-');break;}
      }
    var operationLine=lines[0];
    var index=1;
    if(profile.Id=="freedom"&&FreedomHeading.IsMatch(operationLine))
    {
      if(index>=lines.Count)return Unknown(profile,"missing_amount");
      operationLine=operationLine+" "+lines[index++];
    }
    // Bank-specific patterns run before the Outgoing check because some of them begin with
    // outgoing words, such as "Перевод на карту" or "Оплата".
    Match explicitIncoming=profile.Id switch
    {
      "halyk"=>HalykReceived.IsMatch(operationLine)?HalykReceived.Match(operationLine):HalykCard.Match(operationLine),
      "freedom"=>FreedomReceived.Match(operationLine),
      "bcc"=>BccAccountReceived.Match(operationLine),
      "kaspi_pay"=>MerchantReceived.Match(operationLine),
      _=>Match.Empty,
    };
    if(!explicitIncoming.Success&&Outgoing.IsMatch(operationLine))return Reject(profile,"ignored","not_incoming");
    if(Promotion.IsMatch(operationLine))return Reject(profile,"ignored","promotion");
    // A bare marker line takes the next line as its amount. If there is none, the result is
    // missing_amount.
    if(MarkerOnly.IsMatch(operationLine))
    {
      if(index>=lines.Count)return Unknown(profile,"missing_amount");
      operationLine=operationLine+" "+lines[index++];
    }
    // sber uses only the RUB pattern. Other profiles try the generic tenge pattern and then the
    // Kazakh one.
    var incoming=explicitIncoming.Success?explicitIncoming:(sberRub?IncomingRub:Incoming).Match(operationLine);
    if(!incoming.Success&&!sberRub)incoming=IncomingKz.Match(operationLine);
    if(!incoming.Success)return Unknown(profile,"unsupported_format");
    // Spaces are removed and a comma becomes a dot: "12 500,50" becomes 12500.50, giving an
    // amountMinor of 1250050. The amount must be above zero and at most int.MaxValue.
    if(!decimal.TryParse(incoming.Groups["amount"].Value.Replace(" ","",StringComparison.Ordinal).Replace(',','.'),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var amount)||amount<=0||amount>int.MaxValue)
      return Unknown(profile,"invalid_amount");
    var amountMinor=decimal.ToInt64(amount*100);
    var name=incoming.Groups["sender"].Value.Trim();
    if(name.Length>0 && !ValidName(name,profile))return Unknown(profile,"invalid_sender");
    var comments=new List<string>();
    // Only FreedomReceived defines this group. For the other patterns it is empty.
    var inline=incoming.Groups["inlineComment"].Value.Trim();
    if(inline.Length>0)
    {
      if(IsBankDetail(inline,profile)||IsOperation(inline,profile)||Sender.IsMatch(inline)||Comment.IsMatch(inline))return Unknown(profile,"ambiguous_details");
      comments.Add(inline);
    }
    // labeledComment turns every later line into comment text. nextLineCandidate records that a
    // labeled sender line was seen, which the bcc balance rule requires.
    var labeledComment=false;var nextLineCandidate=false;
    for(;index<lines.Count;index++)
    {
      var line=lines[index];
      var sender=Sender.Match(line);var comment=Comment.Match(line);
      if(labeledComment)
      {
        // Continuation lines that look like structure make the comment ambiguous, so they are not
        // silently absorbed.
        if(IsBankDetail(line,profile)||sender.Success||comment.Success||IsOperation(line,profile)||IsAppHeading(line,profile))return Unknown(profile,"ambiguous_details");
        comments.Add(line);
      }
      else if(sender.Success)
      {
        // A sender already known from the operation line, or from an earlier sender line, makes a
        // second one ambiguous.
        if(name.Length>0)return Unknown(profile,"ambiguous_sender");
        name=sender.Groups["sender"].Value.Trim();if(!ValidName(name,profile))return Unknown(profile,"invalid_sender");
        nextLineCandidate=true;
      }
      else if(comment.Success)
      {
        var text=comment.Groups["comment"].Value;
        // Only one comment label is allowed, and none after an inline comment.
        if(comments.Count>0||IsBankDetail(text,profile)||IsOperation(text,profile)||Sender.IsMatch(text))return Unknown(profile,"ambiguous_details");
        labeledComment=true;comments.Add(text);
      }
      else if(IsBankDetail(line,profile))
      {
        continue;
      }
      else if(profile.Id=="bcc"&&explicitIncoming.Success&&index>0&&BccBalance.IsMatch(lines[index-1]))
      {
        if(!nextLineCandidate||name.Length==0||IsOperation(line,profile)||IsAppHeading(line,profile))return Unknown(profile,"ambiguous_details");
        labeledComment=true;comments.Add(line);continue;
      }
      else
      {
        // For bank-specific matches that carry no sender, a line "Name" or "Name: text" supplies
        // the name: "Айгерим С.: за обед" yields the name "Айгерим С." and the comment "за обед".
        if(explicitIncoming.Success&&name.Length==0)
        {
          var colon=line.IndexOf(':');
          var candidateName=colon<0?line:line[..colon].Trim();
          if(ValidName(candidateName,profile))
          {
            name=candidateName;
            if(colon<0)continue;
            var candidateComment=line[(colon+1)..].TrimStart();
            if(IsBankDetail(candidateComment,profile)||IsOperation(candidateComment,profile)||Sender.IsMatch(candidateComment))return Unknown(profile,"ambiguous_details");
            labeledComment=true;comments.Add(candidateComment);
            continue;
          }
        }
        // Any line that fits none of the cases rejects the whole notification.
        return Unknown(profile,"unsupported_details");
      }
    }
    // Comment lines are joined with LF. Text over 8000 characters is rejected.
    var commentText=string.Join("\n",comments).Trim();
    if(commentText.Length>8000)return Unknown(profile,"comment_too_long");
    return new BankParseResult("recognized",profile.Id,amountMinor,name,commentText,"incoming_transfer",profile.Currency);
  }
  private static BankParseResult Unknown(BankProfile profile,string reason)=>Reject(profile,"unknown",reason);
  /// <summary>
  /// Every rejection carries a zero amount and an empty name and comment.
  /// </summary>
  private static BankParseResult Reject(BankProfile profile,string status,string reason)=>new(status,profile.Id,0,"","",reason,profile.Currency);
  /// <summary>
  /// Reports whether a text reads like any known operation line, which is how ParseCore keeps such
  /// lines out of names and comments.
  /// </summary>
  private static bool IsOperation(string value)=>
    Incoming.IsMatch(value)||IncomingRub.IsMatch(value)||IncomingKz.IsMatch(value)||MarkerOnly.IsMatch(value)||Outgoing.IsMatch(value)||Promotion.IsMatch(value)||HalykReceived.IsMatch(value)||FreedomReceived.IsMatch(value)||BccAccountReceived.IsMatch(value);
  private static bool IsOperation(string value,BankProfile profile)=>
    IsOperation(value)||(profile.Id=="freedom"&&FreedomHeading.IsMatch(value))||(profile.Id=="bcc"&&BccAccountLine.IsMatch(value));
  private static bool IsAppHeading(string value,BankProfile profile)=>
    profile.Aliases.Any(alias=>string.Equals(alias,BankProfiles.NormalizeHeading(value),StringComparison.OrdinalIgnoreCase));
  /// <summary>
  /// For bcc, account lines are excluded here because they count as operations. For freedom, the
  /// SuperCard line counts as a detail.
  /// </summary>
  private static bool IsBankDetail(string value,BankProfile profile)=>
    (BankDetails.IsMatch(value)&&!(profile.Id=="bcc"&&BccAccountLine.IsMatch(value)))||(profile.Id=="freedom"&&FreedomCard.IsMatch(value));
  /// <summary>
  /// A name must be at most 100 characters, fit NamePattern, not equal an app alias, and contain no
  /// reserved word.
  /// </summary>
  private static bool ValidName(string value,BankProfile profile)=>
    value.Length<=100&&NamePattern.IsMatch(value)&&!IsAppHeading(value,profile)&&
    !value.Split(' ',StringSplitOptions.RemoveEmptyEntries).Any(word=>ReservedNameWords.Contains(word.TrimEnd('.')));
  /// <summary>
  /// Non-breaking and narrow no-break spaces become plain spaces. Left-to-right marks,
  /// right-to-left marks and zero-width spaces are removed before trimming.
  /// </summary>
  private static string NormalizeLine(string value)=>value.Replace('\u00A0',' ').Replace('\u202F',' ').Replace("\u200E","",StringComparison.Ordinal).Replace("\u200F","",StringComparison.Ordinal).Replace("\u200B","",StringComparison.Ordinal).Trim();
}
