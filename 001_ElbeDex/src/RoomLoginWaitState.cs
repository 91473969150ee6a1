/*
 * Stores room-login wait state inside free text as a marker line: a fixed prefix followed by the
 * JSON of a RoomLoginWaitInfo. CreateMarker writes such a line. TryParse returns the first marker
 * line that deserializes with a Member. RemoveMarkerLines strips every marker line and keeps the
 * surrounding text. AutoCancelAtUtc and BuildWaitingMessage derive a deadline and a display text
 * from the same record.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ElbeDex;

public sealed record RoomLoginTransferredSessionInfo(
    string SourcePcNumber = "",
    string OriginalEntryTime = "",
    string SourceEntryTime = "",
    int ElapsedUsedSecondsBeforeWait = 0,
    string UsageDuration = "",
    string ServiceTime = "",
    string PauseTime = "",
    string TodayOrderAmount = "",
    string PaidGameDuration = "",
    string PaidGameDeduction = "",
    string ProductPurchaseDeduction = "",
    string WeekdayDeduction = "",
    string SeatDeduction = "",
    string PaidGameHistory = "",
    int CouponSettledMinutes = 0,
    int SessionStartUsedValueAmount = 0,
    string LoginLineMode = "",
    string LoginLineModeChangedAtUtc = "",
    int PaidGameHistoryPendingAtLineModeChange = 0);

public sealed record RoomLoginWaitInfo(
    string SpaceId,
    string SpaceName,
    int MinimumUserCount,
    int WaitingUserCount,
    QueueMemberSnapshot Member,
    int RemainingMinutes,
    int RemainingValueAmount,
    string RequestedAtUtc,
    RoomLoginTransferredSessionInfo? TransferredSession = null,
    string CallEntryId = "",
    string CallDeadlineAtUtc = "");

public static class RoomLoginWaitState
{
    public const string MarkerPrefix = "__ROOM_LOGIN_WAIT__";
    public static readonly TimeSpan AutoCancelDelay = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and relaxed
    /// escaping leaves non-ASCII text unescaped in the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static DateTime? AutoCancelAtUtc(RoomLoginWaitInfo info)
    {
        // A wait without a call entry expires AutoCancelDelay after the request, for example
        // requested 09:00 gives 09:10. Otherwise the call deadline is used as is. Either branch
        // yields null when its timestamp fails to parse.
        if (string.IsNullOrWhiteSpace(info.CallEntryId))
        {
            var requestedAt = TeamRoomDefaults.ParseUtc(info.RequestedAtUtc);
            return requestedAt is null ? null : requestedAt.Value + AutoCancelDelay;
        }

        return TeamRoomDefaults.ParseUtc(info.CallDeadlineAtUtc);
    }

    public static string CreateMarker(RoomLoginWaitInfo info)
    {
        return MarkerPrefix +
               JsonSerializer.Serialize(info, JsonOptions);
    }

    public static string RemoveMarkerLines(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Text without the prefix is returned untouched, so its line endings and outer whitespace
        // are kept.
        if (!value.Contains(MarkerPrefix, StringComparison.Ordinal))
        {
            return value;
        }

        var lines = value.Split(["\r\n", "\n"], StringSplitOptions.None);
        var kept = new List<string>(lines.Length);
        foreach (var line in lines)
        {
            // Lines are matched after trimming, so indented markers are removed too.
            if (line.Trim().StartsWith(MarkerPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            kept.Add(line);
        }

        // Rejoining with "\n" turns any "\r\n" endings into "\n", and the trim drops blank edges
        // left by removed lines.
        return string.Join("\n", kept).Trim();
    }

    public static bool TryParse(string? value, out RoomLoginWaitInfo? info)
    {
        info = null;
        if (string.IsNullOrWhiteSpace(value) ||
            !value.Contains(MarkerPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Empty lines are skipped, and the loop stops at the first usable marker, so later markers
        // are ignored.
        foreach (var rawLine in value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = rawLine.Trim();
            if (!trimmed.StartsWith(MarkerPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var json = trimmed[MarkerPrefix.Length..].Trim();
            if (string.IsNullOrWhiteSpace(json))
            {
                continue;
            }

            try
            {
                var parsed = JsonSerializer.Deserialize<RoomLoginWaitInfo>(json, JsonOptions);
                // A marker whose JSON lacks a member is treated like an unusable line and skipped.
                if (parsed?.Member is null)
                {
                    continue;
                }

                info = parsed;
                return true;
            }
            catch
            {
                // Try the next marker line if there are multiple candidates.
            }
        }

        return false;
    }

    public static string BuildWaitingMessage(RoomLoginWaitInfo info)
    {
        // Counts are clamped for display: a minimum of 0 becomes 1, and with a minimum of 3, a
        // count of 5 shows as (3/3) and 0 shows as (1/3).
        var minimumUserCount = Math.Max(1, info.MinimumUserCount);
        var waitingUserCount = Math.Clamp(info.WaitingUserCount, 1, minimumUserCount);
        return string.Format(CultureInfo.InvariantCulture, "다른 친구를 기다리고 있습니다. 최소 {0}명 로그인 대기시 사용 시작됩니다. ({1}/{0})", minimumUserCount, waitingUserCount);
    }
}
