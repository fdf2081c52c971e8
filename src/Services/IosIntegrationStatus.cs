/*
 * Immutable value record bundling four flags with the last receipt's time, outcome and error.
 */
namespace DaltaVo.Services;

public sealed record IosIntegrationStatus(
    bool Enabled,
    bool Receiving,
    bool HasKey,
    DateTime? LastReceivedUtc,
    string? LastOutcome,
    string? LastError,
    bool Listening);
