/*
 * Holds the records and exception used for bank payment notifications, and turns a recognized
 * notification into a StructuredDonation tagged with its bank and transport.
 */
using System.Buffers;
using System.Text.RegularExpressions;

namespace DaltaVo.Services;

/// <summary>Bank API decision for a received notification.</summary>
public sealed record BankReceiveResult(bool Accepted, string Outcome, string BankId);

/// <summary>Thrown when the selected bank is disabled in settings.</summary>
public sealed class BankDisabledException : InvalidOperationException {
    /// <summary>
    /// Fixed message with no parameters.
    /// </summary>
    public BankDisabledException() : base("Выбранный банк выключен в настройках.") { }
}

/// <summary>Result of parsing an incoming bank payment notification.</summary>
public sealed record BankParseResult(string Status, string BankId, long AmountMinor, string Name, string Comment, string Reason, string Currency = "KZT") {
    public DaltaVo.Models.StructuredDonation ToDonation(string transport) {
        // Only a "recognized" status with a positive amount converts, so a zero or negative amount
        // throws.
        if (Status != "recognized" || AmountMinor <= 0) throw new InvalidOperationException("Only recognized incoming notifications can become donations.");
        // Transport is 1 to 32 characters and starts with a lowercase letter, so "sms" passes but
        // "SMS" and "1x" throw.
        if (string.IsNullOrEmpty(transport) || !Regex.IsMatch(transport, "^[a-z][a-z0-9_]{0,31}$", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)) throw new ArgumentException("Invalid notification transport.");
        // Source joins the bank id and transport, so "bank1" with "sms" gives "bank1_sms".
        return new DaltaVo.Models.StructuredDonation { BankId = BankId, Currency = CurrencyAccounting.Normalize(Currency), AmountMinor = AmountMinor, Name = Name, Comment = Comment, Source = BankId + "_" + transport, SourceIsNotification = true };
    }
}
