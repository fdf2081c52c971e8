/*
 * Accumulates chat donations in one bucket per currency, KZT and RUB, and builds widget
 * projections from those buckets. Add updates the bucket for the item's normalized currency,
 * stamps it with a shared sequence number and empties the projection cache, as ResetPart and Clear
 * also do. Project reads one currency or, in combined mode with a positive rate, merges both with
 * RUB amounts multiplied by the rate, caching each result per selection. Capture and Restore copy
 * bucket state out and back in, and Restore rejects malformed snapshots.
 */
using DaltaVo.Models;
using Newtonsoft.Json;

namespace DaltaVo.Services;

/// <summary>
/// Serialized with the snake_case JSON names given in the attributes.
/// </summary>
public sealed record CurrencySummary(
    [property: JsonProperty("currency")] string Currency,
    [property: JsonProperty("total_sum")] decimal Total,
    [property: JsonProperty("count")] int Count,
    [property: JsonProperty("max_amount")] decimal Max,
    [property: JsonProperty("average_amount")] decimal Average,
    [property: JsonProperty("top_donors")] DonorEntry[] Top
);

internal sealed class CurrencyAccumulator
{
    /// <summary>
    /// Mutable snapshot of one bucket for persistence; Capture fills Donors with a case-insensitive
    /// copy.
    /// </summary>
    internal sealed class SavedBucket
    {
        public string Currency { get; set; } = "KZT";
        public decimal Total { get; set; }
        public decimal Max { get; set; }
        public int Count { get; set; }
        public int LastSequence { get; set; }
        public DonorEntry? Last { get; set; }
        public Dictionary<string, decimal> Donors { get; set; } = [];
    }

    private sealed class Bucket
    {
        internal decimal Total;
        internal decimal Max;
        internal int Count;
        internal int LastSequence;
        internal DonorEntry? Last;
        /// <summary>
        /// Donor names match case-insensitively, so "Ann" and "ann" add into one entry under the
        /// spelling first seen.
        /// </summary>
        internal readonly Dictionary<string, decimal> Donors = new(StringComparer.OrdinalIgnoreCase);
    }

    private CurrencyOptions? _options;
    /// <summary>
    /// Shared across both buckets, so stamps order donations of either currency; Count exposes it.
    /// </summary>
    private int _sequence;
    private readonly Dictionary<string, Bucket> _buckets = new()
    {
        ["KZT"] = new(),
        ["RUB"] = new(),
    };
    private readonly Dictionary<string, CurrencyProjection> _cache = [];

    public SavedBucket[] Capture() => [.. _buckets.Select(row => new SavedBucket
    {
        Currency = row.Key,
        Total = row.Value.Total,
        Max = row.Value.Max,
        Count = row.Value.Count,
        LastSequence = row.Value.LastSequence,
        Last = row.Value.Last,
        Donors = new(row.Value.Donors, StringComparer.OrdinalIgnoreCase),
    })];

    public static CurrencyAccumulator Restore(SavedBucket[] saved)
    {
        // Exactly two rows with distinct currencies; together with the bucket lookup below this
        // requires one KZT row and one RUB row.
        if (saved.Length != 2 || saved.Select(row => row.Currency).Distinct().Count() != 2)
            throw new InvalidDataException("Повреждены данные виджетов.");
        var result = new CurrencyAccumulator();
        foreach (var row in saved)
        {
            if (!result._buckets.TryGetValue(row.Currency, out var bucket)
                || row.Total < 0
                || row.Count < 0
                || row.Max < 0
                || row.LastSequence < 0
                || row.Donors.Any(pair => pair.Value < 0))
                throw new InvalidDataException("Повреждены данные виджетов.");
            bucket.Total = row.Total;
            bucket.Max = row.Max;
            bucket.Count = row.Count;
            bucket.LastSequence = row.LastSequence;
            bucket.Last = row.Last;
            // Throws on donor keys that differ only in case, because the target dictionary ignores
            // case.
            foreach (var donor in row.Donors) bucket.Donors.Add(donor.Key, donor.Value);
        }
        // After a "bar" reset, counts are zero but stamps remain. Taking the larger value keeps
        // new stamps above old ones: counts 3 and 4 with a highest stamp of 9 give 9, so the next
        // Add stamps 10.
        result._sequence = Math.Max(saved.Sum(row => row.Count), saved.Max(row => row.LastSequence));
        return result;
    }

    /// <summary>
    /// An unknown scope throws on the first bucket, before either bucket changes; "bar" leaves
    /// donors, the last entry and the sequence untouched.
    /// </summary>
    public void ResetPart(string scope)
    {
        foreach (var bucket in _buckets.Values)
        {
            if (scope == "top")
                bucket.Donors.Clear();
            else if (scope == "last")
                bucket.Last = null;
            else if (scope == "bar")
            {
                bucket.Total = 0;
                bucket.Count = 0;
                bucket.Max = 0;
            }
            else
                throw new ArgumentException("Неизвестный виджет.");
        }
        _cache.Clear();
    }

    public int Count => _sequence;

    public void Add(ChatItem item)
    {
        string currency = CurrencyAccounting.Normalize(item.Currency);
        // The indexer throws if the normalized code has no bucket.
        var bucket = _buckets[currency];
        bucket.Total += item.Amount;
        bucket.Count++;
        bucket.Max = Math.Max(bucket.Max, item.Amount);
        bucket.Last = new DonorEntry { Name = item.Name, Amount = item.Amount, Currency = currency };
        // Prefix increment makes the first stamp 1, so 0 means no donation recorded.
        bucket.LastSequence = ++_sequence;
        bucket.Donors[item.Name] = bucket.Donors.GetValueOrDefault(item.Name) + item.Amount;
        _cache.Clear();
    }

    public void Clear()
    {
        _buckets["KZT"] = new();
        _buckets["RUB"] = new();
        _sequence = 0;
        _cache.Clear();
    }

    public CurrencyProjection Project(CurrencyOptions options, string? selected = null)
    {
        // The cache is keyed only by selection, so any change of options discards every cached
        // projection.
        if (!Equals(_options, options))
        {
            _cache.Clear();
            _options = options;
        }
        if (selected is not null) selected = CurrencyAccounting.Normalize(selected);
        string cache = selected ?? "default";
        if (_cache.TryGetValue(cache, out var cached)) return cached;

        // Merging applies only to the default view; an explicit selection always reports that one
        // currency.
        bool combined = selected is null && options.Mode == "combined" && options.Rate > 0;
        string currency = selected ?? "KZT";
        decimal total = 0;
        decimal max = 0;
        int count = 0;
        int lastSequence = 0;
        DonorEntry? last = null;
        var donors = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (source, bucket) in _buckets)
        {
            if (!combined && source != currency) continue;
            // With rate 5, a RUB total of 100 adds 500 to the combined total, and the result is
            // labelled KZT.
            decimal factor = combined && source == "RUB" ? options.Rate : 1;
            total += bucket.Total * factor;
            max = Math.Max(max, bucket.Max * factor);
            count += bucket.Count;
            // Keeps the bucket whose last donation has the highest stamp, i.e. the most recent
            // across currencies.
            if (bucket.Last is not null && bucket.LastSequence > lastSequence)
            {
                lastSequence = bucket.LastSequence;
                last = new()
                {
                    Name = bucket.Last.Name,
                    Amount = CurrencyAccounting.Round(bucket.Last.Amount * factor),
                    Currency = currency,
                };
            }
            foreach (var (name, amount) in bucket.Donors) donors[name] = donors.GetValueOrDefault(name) + amount * factor;
        }
        // Top five by summed amount, with ties ordered by name regardless of case.
        var top = donors
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .Select(pair => new DonorEntry
            {
                Name = pair.Key,
                Amount = CurrencyAccounting.Round(pair.Value),
                Currency = currency,
            }).ToArray();
        return _cache[cache] = new(
            currency,
            CurrencyAccounting.Round(total),
            count,
            CurrencyAccounting.Round(max),
            last,
            top);
    }

    public CurrencySummary[] NativeSummaries(CurrencyOptions options) => [.. new[] { "KZT", "RUB" }.Select(currency =>
    {
        var item = Project(options, currency);
        // An empty currency reports an average of 0 instead of dividing by zero.
        return new CurrencySummary(currency, item.Total, item.Count, item.Max,
            item.Count == 0 ? 0 : CurrencyAccounting.Round(item.Total / item.Count), item.Top);
    })];
}
