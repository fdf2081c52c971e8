/*
 * Pulls a sender name, amount and comment out of one block of notification text, throwing
 * ArgumentException when no usable amount or unsupported interbank metadata is found. The amount
 * is taken from whichever comes first: a keyword-tagged number or a number followed by a currency
 * mark. Only text after that amount is used. Leading header and timestamp lines are dropped. The
 * first line is then tested for a sender shaped as "Name" or "Name I.", possibly with a trailing
 * date and time or an inline "Name: comment". Any other text becomes comment lines. When no sender
 * shape fits, the name is "Аноним" and all remaining lines are the comment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaltaVo.Services;

public static class KaspiNotificationParser
{
    /// <summary>
    /// The digit run may contain spaces, tabs, NBSP or narrow NBSP. The lookahead stops a match
    /// from ending just before another digit or a separator and digit, so "1.234.567" yields no
    /// partial amount, while "5 000," or "5 000." ends a whole amount.
    /// </summary>
    private const string Number = @"[0-9](?:[0-9 \t\u00a0\u202f]*[0-9])?(?:[.,][0-9]{1,2})?(?![0-9]|[.,][0-9])";
    /// <summary>
    /// The word boundary after the letter forms means "5 000 Т" counts but a word that merely
    /// starts with "Т" does not.
    /// </summary>
    private const string Currency = @"(?:₸|[ТT]\b|тг\b|KZT\b|тенге\b)";
    private const string Letters = @"\p{L}\p{M}'’\-";
    private const string UiDate = @"(?:\d{1,2}[./]\d{1,2}[./]\d{4}|сегодня|вчера|бүгін|кеше)";
    private const string UiTime = @"(?:[01]?\d|2[0-3]):[0-5]\d";

    /// <summary>
    /// Not anchored, so the keyword may appear anywhere in the text; the currency after the amount
    /// is optional here.
    /// </summary>
    private static readonly Regex TaggedAmount = new Regex(
        @"(?:Пополнение|Толықтыру|Перевод|Поступление|Аударма|Сумма|Сомасы)\s*[:：]?\s*\+?\s*(?<amount>" + Number + @")(?:[ \t\u00a0\u202f]*" + Currency + ")?",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The lookbehind stops a match from starting inside a longer number such as the "500" of
    /// "1.500".
    /// </summary>
    private static readonly Regex CurrencyAmount = new Regex(
        @"(?<![0-9.,])(?<amount>" + Number + @")[ \t\u00a0\u202f]*" + Currency,
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches whole lines that are only app or notification-center chrome, with optional trailing
    /// separator marks.
    /// </summary>
    private static readonly Regex Header = new Regex(
        @"^(?:(?:kaspi(?:\.kz|bank)?|каспи)(?:\s+(?:kaspi(?:\.kz)?|gold|банк))*|gold|уведомления|связь с телефоном|phone link|iphone|очистить)(?:[\s:•·|–—-]*)$",
        RegexOptions.IgnoreCase);

    private static readonly Regex Timestamp = new Regex(
        @"^(?:(?:\d{1,2}[./]\d{1,2}[./]\d{2,4}|сегодня|вчера|бүгін|кеше)\s*(?:(?:в|сағат)\s*)?)?\d{1,2}:\d{2}$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The 100 ms timeout makes Match throw RegexMatchTimeoutException if exceeded.
    /// </summary>
    private static readonly Regex SenderWithTimestamp = new Regex(
        "^(?<sender>[" + Letters + @"]+(?:[ \t]+[" + Letters + @"]+\.?)?)[ \t]+" + UiDate + @"[ \t]+(?:(?:в|сағат)[ \t]+)?" + UiTime + "$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    private static readonly Regex RelativeTimestamp = new Regex(
        @"^(?:сегодня|вчера|бүгін|кеше)\s+(?:(?:в|сағат)\s+)?" + UiTime + "$",
        RegexOptions.IgnoreCase);

    private static readonly Regex CommentLabel = new Regex(
        @"^(?:Комментарий|Сообщение|Түсініктеме|Хабарлама)\s*[:：]",
        RegexOptions.IgnoreCase);

    public static Result Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Removes LRM, RLM and zero-width space so they cannot split a number or a name.
        text = text.Replace("\u200E", "").Replace("\u200F", "").Replace("\u200B", "");

        Match tagged = TaggedAmount.Match(text);
        Match withCurrency = CurrencyAmount.Match(text);
        // The tagged match wins when it exists and starts no later than the currency match, e.g.
        // at index 0 in "Пополнение 5 000 ₸".
        Match amountMatch = tagged.Success && (!withCurrency.Success || tagged.Index <= withCurrency.Index) ? tagged : withCurrency;
        if (!amountMatch.Success)
        {
            throw new ArgumentException("Notification has no valid positive amount.");
        }

        // \s also covers tabs, NBSP and narrow NBSP, so "5 000,50" becomes "5000.50".
        string amountText = Regex.Replace(amountMatch.Groups["amount"].Value, @"\s", "").Replace(',', '.');
        if (!decimal.TryParse(amountText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal amount)
            || amount <= 0m
            || amount > int.MaxValue)
        {
            throw new ArgumentException("Notification has no valid positive amount.");
        }

        // Only text after the amount is searched for a sender and comment. Anything before it is
        // dropped, and so is punctuation that ends the amount.
        string rest = text.Substring(amountMatch.Index + amountMatch.Length).TrimStart(',', '.')
            .Trim(' ', '\t', '\r', '\n', ':', ';', '•', '·', '–', '—');

        if (Regex.IsMatch(rest, @"^С карты другого банка(?:[.!]?(?:\s|$))", RegexOptions.IgnoreCase))
        {
            // The tagged match starts at its keyword, so this requires it to be "Пополнение", and
            // the rest must be exactly the phrase plus an optional "Доступно:" balance.
            if (!tagged.Success
                || !Regex.IsMatch(tagged.Value, @"^Пополнение(?:\s|:)", RegexOptions.IgnoreCase)
                || !Regex.IsMatch(rest, @"^С карты другого банка[.!]?(?:\s+Доступно:\s*" + Number + @"\s*" + Currency + "[.!]?)?$", RegexOptions.IgnoreCase))
            {
                throw new ArgumentException("Unsupported interbank top-up metadata.");
            }

            return new Result("Аноним", amount, "");
        }

        List<string> lines = rest
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();

        // Only leading chrome and time lines are dropped; later ones stay.
        while (lines.Count > 0 && (Header.IsMatch(lines[0]) || Timestamp.IsMatch(lines[0])))
        {
            lines.RemoveAt(0);
        }

        if (lines.Count == 0)
        {
            return new Result("Аноним", amount, "");
        }

        // Strips a sender label such as "От: "; at least one whitespace must follow the label.
        string first = Regex.Replace(lines[0], @"^(?:от|отправитель|жіберуші|жөнелтуші)\s*[:：]?\s+", "", RegexOptions.IgnoreCase);

        Match stamped = SenderWithTimestamp.Match(first);
        // Handles a time split over two lines: "Айгерим сегодня 14" and "05" are rejoined as
        // "Айгерим сегодня 14:05".
        if (!stamped.Success && lines.Count == 2 && Regex.IsMatch(lines[1], @"^[0-5]\d$"))
        {
            stamped = SenderWithTimestamp.Match(first.TrimEnd(':') + ":" + lines[1]);
            if (stamped.Success && IsSenderOnly(stamped.Groups["sender"].Value))
            {
                lines.RemoveAt(1);
            }
        }

        if (stamped.Success && IsSenderOnly(stamped.Groups["sender"].Value))
        {
            first = stamped.Groups["sender"].Value;
        }

        int colon = first.IndexOf(':');
        string inlineComment = "";
        // The prefix before the first colon must be sender-shaped, and URLs are excluded so
        // "https:" is not read as a name.
        bool hasInlineComment = colon >= 0
            && IsSenderOnly(first.Substring(0, colon))
            && !first.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
            && !first.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

        if (hasInlineComment)
        {
            inlineComment = first.Substring(colon + 1).Trim();
            first = first.Substring(0, colon).Trim();
        }

        // Trailing relative timestamps are removed only when neither an inline comment nor a
        // labelled comment line after the first is present.
        if (!hasInlineComment && !lines.Skip(1).Any(line => CommentLabel.IsMatch(line)))
        {
            while (lines.Count > 1 && RelativeTimestamp.IsMatch(lines[lines.Count - 1]))
            {
                lines.RemoveAt(lines.Count - 1);
            }
        }

        string[] words = first.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !Regex.IsMatch(words[0], "^[" + Letters + "]+$") || Header.IsMatch(first))
        {
            // When the first line does not start with a letter word, or is header chrome, every
            // line becomes the comment.
            return new Result("Аноним", amount, string.Join("\n", lines));
        }

        string name = words[0];
        int consumed = 1;
        if (words.Length > 1)
        {
            string initial = words[1].TrimEnd('.');
            if (Regex.IsMatch(initial, "^[" + Letters + "]+$") && (char.IsUpper(initial[0]) || words[1].EndsWith('.')))
            {
                // The second word is normalized to an uppercase initial with a dot: "Иван Петров"
                // gives "Иван П.".
                name = name + " " + char.ToUpperInvariant(initial[0]) + ".";
                consumed = 2;
            }
            else if (words.Length == 2 && words[1].All(char.IsDigit))
            {
                // A lone trailing number is dropped from the name: "Айгерим 7" gives "Айгерим".
                consumed = 2;
            }
            else
            {
                return new Result("Аноним", amount, string.Join("\n", lines));
            }
        }

        // The comment is built from extra words on the first line, then the inline comment, then
        // the remaining lines.
        List<string> commentLines = new List<string>();
        if (words.Length > consumed)
        {
            commentLines.Add(string.Join(" ", words.Skip(consumed)));
        }

        if (inlineComment.Length > 0)
        {
            commentLines.Add(inlineComment);
        }

        commentLines.AddRange(lines.Skip(1));
        return new Result(name, amount, string.Join("\n", commentLines));
    }

    /// <summary>
    /// Applies the same shape rule as the name logic in Parse: one letter word, or two where the
    /// second is all digits or initial-shaped.
    /// </summary>
    private static bool IsSenderOnly(string value)
    {
        string[] parts = value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 1 || parts.Length > 2 || !Regex.IsMatch(parts[0], "^[" + Letters + "]+$"))
        {
            return false;
        }

        if (parts.Length == 1)
        {
            return true;
        }

        if (parts[1].All(char.IsDigit))
        {
            return true;
        }

        string initial = parts[1].TrimEnd('.');
        return Regex.IsMatch(initial, "^[" + Letters + "]+$") && (char.IsUpper(initial[0]) || parts[1].EndsWith('.'));
    }

    public sealed record Result(string Name, decimal Amount, string Comment);
}
