/*
 * Classifies a notification given as title, subtitle and body as a recognized incoming transfer,
 * or as ignored or unknown with a reason code. The text is normalized and split into lines, and
 * app-name heading lines are skipped. The first remaining line is then matched against the
 * outgoing, promotion and incoming patterns. On an incoming match the amount becomes hundredths,
 * and the following lines are searched for a sender: in the heading, on a labelled or bare name
 * line, or before a colon. The rest becomes the comment. Failures come back as results with a zero
 * amount and an empty sender.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaltaVo.Services;

public static class KaspiIosParser
{
    public const int MaxInputLength = 16384;
    public const int MaxCommentLength = 8000;
    /// <summary>
    /// Equals int.MaxValue times 100, the largest amountMinor that the int.MaxValue check in Parse
    /// lets through.
    /// </summary>
    public const long MaxAmountMinor = 214748364700L;

    /// <summary>
    /// NonBacktracking keeps matching time linear in input length, so no per-pattern timeout is
    /// set.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;
    /// <summary>
    /// Accepts either space-grouped thousands such as "12 500" or up to ten ungrouped digits, with
    /// an optional two-digit fraction after a dot or comma; Header turns NBSP into plain spaces
    /// before matching.
    /// </summary>
    private const string Number = @"(?:[0-9]{1,3}(?: [0-9]{3})+|[0-9]{1,10})(?:[.,][0-9]{2})?";
    private const string Money = @"\+?\s*(?<amount>" + Number + @")\s*(?:₸|KZT|тг|тенге|теңге)";

    private static readonly Regex AppHeading = new Regex(@"^(?:Kaspi(?:\.kz)?|Kaspi Gold)$", Options);
    private static readonly Regex MarkerOnly = new Regex(@"^(?:Пополнение|Толықтыру|Вам перевели)\s*:?$", Options);
    /// <summary>
    /// The optional "от" tail captures the sender from the rest of the heading line.
    /// </summary>
    private static readonly Regex Incoming = new Regex(@"^(?:Пополнение|Толықтыру|Вам перевели)\s*:?\s*" + Money + @"(?:\s+от\s+(?<sender>.+))?$", Options);
    private static readonly Regex IncomingKz = new Regex(@"^Сізге\s+" + Money + @"\s+аударылды[.!]?$", Options);
    /// <summary>
    /// Each prefix must be followed by whitespace, a colon or the end, so a longer word that only
    /// starts with one of them does not match.
    /// </summary>
    private static readonly Regex Outgoing = new Regex(@"^(?:Покупка|Оплата|Списание|Перевод|Вы перевели|Сіз аудардыңыз|Төлем|Сатып алу|Шешіп алу|Возврат|Отмена)(?:\s|:|$)", Options);
    private static readonly Regex Promotion = new Regex(@"^(?:Акция|Реклама|Кэшбэк|Кешбэк|Бонус|Бонусы|Науқан|Жарнама)(?:\s|:|$)", Options);
    private static readonly Regex Sender = new Regex(@"^(?:Отправитель\s*:\s*|От\s*:\s*|От\s+|Жіберуші\s*:\s*|Кімнен\s*:\s*)(?<sender>.+)$", Options);
    private static readonly Regex Comment = new Regex(@"^(?:Комментарий|Сообщение|Түсініктеме|Хабарлама)\s*:\s?(?<comment>.*)$", Options);
    /// <summary>
    /// The incoming markers are listed too, so a second transfer line among the trailing lines is
    /// treated as ambiguous rather than read as comment.
    /// </summary>
    private static readonly Regex BankDetails = new Regex(@"^(?:Доступно|Баланс|Остаток|Комиссия|Қолжетімді|Қалдық|Карта|Карточка|Счёт|Счет|Шот|Card|Balance|Available|Пополнение|Толықтыру|Вам перевели|Сізге)(?:\s|:|$)", Options);
    /// <summary>
    /// One word of 2 to 40 letters, marks, apostrophes or hyphens, optionally followed by a second
    /// word of 1 to 40 with an optional dot, as in "Айгерим С.".
    /// </summary>
    private static readonly Regex PlainName = new Regex(@"^[\p{L}][\p{L}\p{M}'’\-]{1,39}(?: [\p{L}][\p{L}\p{M}'’\-]{0,39}\.?)?$", Options);
    /// <summary>
    /// Captures "Name X." only when a colon follows, as in "Айгерим С.: спасибо".
    /// </summary>
    private static readonly Regex InlineSender = new Regex(@"^(?<sender>[\p{L}][\p{L}\p{M}'’\-]{1,39} [\p{L}]\.)\s*:", Options);

    /// <summary>
    /// Compared case-insensitively against each space-separated word of a candidate name, so a line
    /// such as "Баланс" is never taken as a sender.
    /// </summary>
    private static readonly HashSet<string> ReservedNameWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Kaspi", "Gold", "Доступно", "Баланс", "Остаток", "Комиссия", "Бонус", "Бонусы", "Покупка", "Оплата",
        "Списание", "Перевод", "Возврат", "Отмена", "Акция", "Реклама", "Кэшбэк", "Кешбэк", "Төлем", "Қолжетімді",
        "Қалдық", "Науқан", "Жарнама", "Пополнение", "Толықтыру", "Карта", "Карточка", "Счёт", "Счет", "Шот",
        "Card", "Balance", "Available"
    };

    public static IosParseResult Parse(string title, string subtitle, string body)
    {
        title ??= "";
        subtitle ??= "";
        body ??= "";

        // The cast to long keeps the sum of three lengths from overflowing int.
        if ((long)title.Length + subtitle.Length + body.Length > MaxInputLength)
        {
            return Unknown("input_too_long");
        }

        // CR, LF and tab are allowed here because they only separate lines or words.
        if (new[] { title, subtitle, body }.Any(HasControlCharacters))
        {
            return Unknown("invalid_characters");
        }

        // Blank parts are dropped before joining, so an empty subtitle adds no line; CRLF and lone
        // CR both become LF before splitting.
        string[] lines = string.Join("\n", new[] { title, subtitle, body }.Where(s => !string.IsNullOrWhiteSpace(s)))
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

        int index = NextNonempty(lines, 0);
        while (index < lines.Length && AppHeading.IsMatch(Header(lines[index])))
        {
            index = NextNonempty(lines, index + 1);
        }

        if (index >= lines.Length)
        {
            return Unknown("empty_notification");
        }

        string heading = Header(lines[index]);
        // Checked before the incoming patterns, so a "Перевод" heading is ignored even if it
        // carries an amount.
        if (Outgoing.IsMatch(heading))
        {
            return Empty("ignored", "not_incoming");
        }

        if (Promotion.IsMatch(heading))
        {
            return Empty("ignored", "promotion");
        }

        // A marker alone on its line is joined with the next nonempty line, e.g. "Пополнение" and
        // "5 000 ₸" give "Пополнение 5 000 ₸"; index then points at the amount line.
        if (MarkerOnly.IsMatch(heading))
        {
            index = NextNonempty(lines, index + 1);
            if (index >= lines.Length)
            {
                return Unknown("missing_amount");
            }

            heading = heading + " " + Header(lines[index]);
        }

        Match incoming = Incoming.Match(heading);
        if (!incoming.Success)
        {
            incoming = IncomingKz.Match(heading);
        }

        if (!incoming.Success)
        {
            return Unknown("unsupported_format");
        }

        // "12 500,50" becomes "12500.50", which parses to 12500.50.
        string amountText = incoming.Groups["amount"].Value.Replace(" ", "", StringComparison.Ordinal).Replace(',', '.');
        if (!decimal.TryParse(amountText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal amount)
            || amount <= 0m
            || amount > int.MaxValue)
        {
            return Unknown("invalid_amount");
        }

        // Exact, since at most two fraction digits reach here: 12500.50 gives 1250050.
        long amountMinor = decimal.ToInt64(amount * 100m);

        string[] details = lines.Skip(index + 1).Select(Header).Where(s => s.Length > 0).ToArray();
        // An interbank top-up is accepted only with a "Пополнение" heading, no sender in it, and
        // at most one further line, which must be an "Доступно:" balance; the sender is then
        // "Аноним".
        if (details.Length != 0 && Regex.IsMatch(details[0], "^С карты другого банка[.!]?$", Options))
        {
            if (!Regex.IsMatch(heading, @"^Пополнение(?:\s|:)", Options)
                || incoming.Groups["sender"].Success
                || details.Length > 2
                || (details.Length == 2 && !Regex.IsMatch(details[1], @"^Доступно:\s*" + Money + "[.!]?$", Options)))
            {
                return Unknown("ambiguous_interbank_topup");
            }

            return new IosParseResult("recognized", amountMinor, "Аноним", "", "incoming_transfer");
        }

        string sender = incoming.Groups["sender"].Value.Trim();
        if (sender.Length > 0 && !ValidName(sender))
        {
            return Unknown("invalid_sender");
        }

        index = NextNonempty(lines, index + 1);
        if (index >= lines.Length)
        {
            return new IosParseResult("recognized", amountMinor, sender, "", "incoming_transfer");
        }

        string next = Header(lines[index]);
        // Both patterns are tried against the same line; the branches below decide which one
        // applies.
        Match senderMatch = Sender.Match(next);
        Match inlineSender = InlineSender.Match(next);
        bool inlineConsumed = false;

        if (senderMatch.Success)
        {
            if (sender.Length > 0)
            {
                // A labelled sender line conflicts with a sender already taken from the heading.
                return Unknown("ambiguous_sender");
            }

            sender = senderMatch.Groups["sender"].Value.Trim();
            if (!ValidName(sender))
            {
                return Unknown("invalid_sender");
            }

            index = NextNonempty(lines, index + 1);
        }
        else if (sender.Length == 0 && ValidName(next))
        {
            // A bare name line counts as the sender only when the heading gave none.
            sender = next;
            index = NextNonempty(lines, index + 1);
        }
        else if (sender.Length == 0 && inlineSender.Success && ValidName(inlineSender.Groups["sender"].Value))
        {
            sender = inlineSender.Groups["sender"].Value;
            string line = lines[index];
            // The line is cut to the text after its first colon and index stays put, so that text
            // starts the comment; inlineConsumed stops it being read again as a labelled comment.
            lines[index] = line.Substring(line.IndexOf(':') + 1).TrimStart();
            inlineConsumed = true;
        }

        if (index >= lines.Length)
        {
            return new IosParseResult("recognized", amountMinor, sender, "", "incoming_transfer");
        }

        // A labelled comment line keeps only its text, e.g. "Комментарий: за обед" becomes "за
        // обед".
        Match commentMatch = Comment.Match(lines[index].TrimStart());
        if (!inlineConsumed && commentMatch.Success)
        {
            lines[index] = commentMatch.Groups["comment"].Value;
        }
        else if (sender.Length == 0)
        {
            // Unlabelled trailing text is accepted as comment only once a sender is known.
            return Unknown("unsupported_details");
        }

        // Any remaining line that looks like a balance, card, transfer or sender line rejects the
        // whole notification.
        if (lines.Skip(index).Select(Header).Any(line => BankDetails.IsMatch(line) || Sender.IsMatch(line)))
        {
            return Unknown("ambiguous_details");
        }

        // Comment lines are joined as they were split, without Header normalization, and only the
        // outer whitespace is trimmed.
        string comment = string.Join("\n", lines.Skip(index)).Trim();
        if (comment.Length > MaxCommentLength)
        {
            return Unknown("comment_too_long");
        }

        return new IosParseResult("recognized", amountMinor, sender, comment, "incoming_transfer");
    }

    private static bool ValidName(string value)
    {
        // Length cap first, then the name shape, then no word may be a reserved bank or UI term.
        return value.Length <= 81
            && PlainName.IsMatch(value)
            && !value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(ReservedNameWords.Contains);
    }

    private static bool HasControlCharacters(string value)
    {
        return value.Any(c => char.IsControl(c) && c != '\r' && c != '\n' && c != '\t');
    }

    private static string Header(string value)
    {
        // Maps NBSP and narrow NBSP to plain spaces and removes LRM and RLM marks before trimming;
        // every pattern match goes through this.
        return value
            .Replace('\u00A0', ' ')
            .Replace('\u202F', ' ')
            .Replace("\u200E", "", StringComparison.Ordinal)
            .Replace("\u200F", "", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Returns the first index at or after the start whose line is not whitespace, or lines.Length
    /// if none is left.
    /// </summary>
    private static int NextNonempty(string[] lines, int index)
    {
        while (index < lines.Length && string.IsNullOrWhiteSpace(lines[index]))
        {
            index++;
        }

        return index;
    }

    private static IosParseResult Empty(string status, string reason)
    {
        // Used for ignored and unknown outcomes alike, always with a zero amount and empty sender
        // and comment.
        return new IosParseResult(status, 0L, "", "", reason);
    }

    private static IosParseResult Unknown(string reason)
    {
        return Empty("unknown", reason);
    }
}
