/*
 * Holds one snapshot of cloud sync state as a positional record.
 */
using System;

namespace DaltaVo.Services;

/// <summary>
/// Online is false unless a caller passes it.
/// </summary>
public sealed record CloudSyncStatus(
    bool Connected,
    bool Running,
    string Message,
    string AccountId,
    string[] Conflicts,
    DateTimeOffset? LastSync,
    bool Online = false);
