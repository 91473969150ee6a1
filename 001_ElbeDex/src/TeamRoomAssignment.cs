/*
 * Issues and checks ticket numbers from T-1 to T-999, and normalizes phone numbers to find
 * duplicate active queue entries. Next takes the valid tickets from the queue and the unsettled
 * list as in use, then scans forward from the last issued number and wraps after 999.
 */
using System.Globalization;
using System.Linq;

namespace ElbeDex;

/// <summary>팀룸 접수 번호 규칙입니다.</summary>
public static class TeamRoomTickets
{
    /// <summary>T-1부터 T-999까지만 시험 범위와 공용 경로 길이에 맞게 허용합니다.</summary>
    public static bool IsValid(string? value)
    {
        // A length of 3 to 5 covers exactly "T-1" through "T-999".
        if (value is null || value.Length is < 3 or > 5 || !value.StartsWith("T-", StringComparison.Ordinal))
            return false;
        // NumberStyles.None rejects signs and spaces. The round-trip comparison rejects leading
        // zeros: "T-07" parses to 7, but "T-7" differs from "T-07".
        return int.TryParse(value.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
               && number is >= 1 and <= 999
               && value == $"T-{number}";
    }

    /// <summary>마지막 발행 이후의 번호를 순환해 아직 접수 또는 계산 대기 목록에서 쓰지 않는 번호를 돌려줍니다.</summary>
    public static string Next(
        IEnumerable<TeamRoomQueueEntrySnapshot> entries,
        IEnumerable<string> unsettledTickets)
    {
        // Entries with an unparsable registration time sort first, as DateTime.MinValue.
        var ordered = entries.OrderBy(e => TeamRoomDefaults.ParseUtc(e.RegisteredAtUtc) ?? DateTime.MinValue).ToArray();
        var used = ordered.Select(e => e.TicketNo)
            .Concat(unsettledTickets)
            .Where(IsValid)
            .ToHashSet(StringComparer.Ordinal);
        var lastIssued = ordered.LastOrDefault(e => IsValid(e.TicketNo))?.TicketNo;
        // With no valid ticket issued, start is 0, so the first candidate is T-1.
        var start = lastIssued is null ? 0 : int.Parse(lastIssued.AsSpan(2), CultureInfo.InvariantCulture);
        for (var step = 1; step <= 999; step++)
        {
            // When start is 998, step 1 gives T-999, and step 2 gives (999 % 999) + 1, which is
            // T-1.
            var candidate = $"T-{(start + step - 1) % 999 + 1}";
            if (!used.Contains(candidate))
                return candidate;
        }
        throw new DranedorException("ticket-capacity", "접수 번호가 모두 사용 중입니다. 잠시 후 다시 시도해 주세요.", 409);
    }
}

/// <summary>전화번호는 공백, 괄호, 하이픈을 뺀 10~11자리 숫자로 정규화합니다.</summary>
public static class TeamRoomPhoneReservations
{
    public static string NormalizePhone(string? phone)
    {
        var value = (phone ?? string.Empty).Trim();
        // Any other character, such as a letter or '+', rejects the whole input instead of being
        // stripped.
        if (value.Any(c => !char.IsAsciiDigit(c) && c is not ' ' and not '(' and not ')' and not '-'))
            return string.Empty;
        var digits = new string(value.Where(char.IsAsciiDigit).ToArray());
        // "010-1234-5678" gives 11 digits and is kept, while a 9-digit result gives an empty
        // string.
        return digits.Length is 10 or 11 ? digits : string.Empty;
    }

    public static string NormalizeForStorage(string? phone)
    {
        var normalized = NormalizePhone(phone);
        return normalized.Length > 0
            ? normalized
            : InputSecurity.NormalizePlainText(phone, TeamRoomDefaults.MaxPhoneLength, true)!;
    }

    public static bool HasActive(
        IEnumerable<TeamRoomQueueEntrySnapshot> queue,
        string? phone,
        string? exceptEntryId = "")
    {
        var normalized = NormalizePhone(phone);
        // An invalid phone number never counts as a duplicate. The entry named by exceptEntryId is
        // skipped, with the id compared case-insensitively.
        return normalized.Length > 0 && queue.Any(entry =>
            TeamRoomQueueStatuses.IsActive(entry.Status) &&
            !entry.EntryId.Equals(exceptEntryId, StringComparison.OrdinalIgnoreCase) &&
            NormalizePhone(entry.PhoneNumber) == normalized);
    }
}
