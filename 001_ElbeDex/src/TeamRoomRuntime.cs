/*
 * Builds seat and pool snapshot records, and maps pool identifiers to seat capacities and display
 * labels. Identifiers are trimmed and compared without regard to case. ForCapacity and
 * ResolvePoolCapacity invert each other for capacities in range: for example, 6 becomes "POOL_6",
 * which parses back to 6.
 */
using System;
using System.Globalization;

namespace ElbeDex;

public sealed record TeamRoomSeatSnapshot(
    string SeatNo,
    string State = "empty",
    string MemberName = "",
    string MemberId = "",
    int RemainingSeconds = 0,
    string RemainingTimeText = "",
    string WaitRequestedAtUtc = "",
    string CallEntryId = "",
    string CallDeadlineAtUtc = "");

public static class TeamRoomPoolIds
{
    public const string Pool4 = "POOL_4";
    public const string Pool5 = "POOL_5";
    public const string PoolAny = "POOL_ANY";
    public const string PoolAnyDisplayName = "전체 통합 대기";

    public static bool IsPoolTarget(string? roomId)
    {
        var clean = (roomId ?? string.Empty).Trim();
        // Any "POOL_" prefix qualifies, so "POOL_ANY" and identifiers with a non-numeric suffix
        // also count as pool targets.
        return string.Equals(clean, Pool4, StringComparison.OrdinalIgnoreCase)
               || string.Equals(clean, Pool5, StringComparison.OrdinalIgnoreCase)
               || clean.StartsWith("POOL_", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAnyTarget(string? roomId)
        => string.Equals((roomId ?? string.Empty).Trim(), PoolAny, StringComparison.OrdinalIgnoreCase);

    public static int ResolvePoolCapacity(string? roomId, int fallbackCapacity = 4)
    {
        var clean = (roomId ?? string.Empty).Trim().ToUpperInvariant();
        if (clean == Pool4) return 4;
        if (clean == Pool5) return 5;
        // A parsed suffix only has to be positive and is not clamped to MaxCapacity. "POOL_ANY",
        // "POOL_0" or "POOL_x" fall through to the clamped fallback, so a fallback of 0 yields 1.
        if (clean.StartsWith("POOL_", StringComparison.Ordinal) &&
            int.TryParse(clean["POOL_".Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cap) &&
            cap > 0)
        {
            return cap;
        }

        return Math.Clamp(fallbackCapacity, 1, TeamRoomDefaults.MaxCapacity);
    }

    public static string ResolvePoolDisplayName(string? roomId, int fallbackCapacity = 4)
    {
        // ANY is checked first, because its capacity would otherwise come from the fallback and
        // produce a capacity-based label.
        if (IsAnyTarget(roomId)) return PoolAnyDisplayName;
        var capacity = ResolvePoolCapacity(roomId, fallbackCapacity);
        return $"{capacity}인실 통합 대기";
    }

    public static string ForCapacity(int capacity)
    {
        // Clamping happens before formatting, so an input of 0 maps to "POOL_1" and anything above
        // MaxCapacity maps to the largest pool.
        var normalized = Math.Clamp(capacity, 1, TeamRoomDefaults.MaxCapacity);
        return normalized switch
        {
            4 => Pool4,
            5 => Pool5,
            _ => "POOL_" + normalized.ToString(CultureInfo.InvariantCulture)
        };
    }
}

public sealed record TeamRoomPoolSnapshot(
    string PoolId,
    string Name,
    int Capacity,
    int TotalRoomCount = 0,
    int FreeRoomCount = 0,
    int WaitingCount = 0,
    int MinRemainingSeconds = 0,
    string MinRemainingRoomName = "",
    string MinRemainingSeatNo = "",
    int HeldRoomCount = 0,
    int MinUsers = 0);
