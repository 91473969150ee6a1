/*
 * Rebuilds settlement detail snapshots and delete requests into a fixed server-side shape.
 * Counters are clamped to zero or more, blank text gets a "-" or empty fallback, and timestamps
 * become UTC round-trip strings. Paid game rows also pass through three steps in order. First,
 * adjacent ranges for the same game are merged. Next, a total deduction amount that sits on only
 * one row is spread across rows, and then deducted minutes are spread the same way. Nothing is
 * shared between calls; the only outside inputs are the current clock, used to rebuild year-less
 * times and as a fallback timestamp, and new GUIDs for missing settlement ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace ElbeDex;

/// <summary>
/// 좌석 정산 상세 스냅샷 기본값을 서버 공통 기준으로 정규화한다.
/// </summary>
public static class SeatSettlementDetailDefaults
{
    /// <summary>
    /// Length cap passed to identifier normalization for settlement ids, seat numbers, member ids,
    /// order ids and PC numbers.
    /// </summary>
    private const int MaxIdLength = 100;
    /// <summary>
    /// Length cap that NormalizeShortText applies to every short display field before the fallback
    /// check.
    /// </summary>
    private const int MaxShortTextLength = 160;
    /// <summary>
    /// Length cap for the free-form note text and the product list text of order rows.
    /// </summary>
    private const int MaxDetailTextLength = 2000;

    /// <summary>
    /// 정산 상세 스냅샷의 필수 값과 누락값을 표시 가능한 기본값으로 맞춘다.
    /// </summary>
    public static SeatSettlementDetailSnapshot Normalize(SeatSettlementDetailSnapshot snapshot)
    {
        // If the id is unusable, a fresh GUID in "N" format (32 hex digits, no hyphens) is the
        // fallback. Normalizing the same id-less input twice therefore yields two different ids.
        string settlementId = InputSecurity.NormalizeIdentifier(snapshot?.SettlementId, MaxIdLength, System.Guid.NewGuid().ToString("N"));
        // A missing or unparseable settlement time becomes the current UTC time, so this field is
        // never empty.
        string settledAtUtc = NormalizeTimestamp(snapshot?.SettledAtUtc);
        // A null list becomes empty and null rows are dropped before each row is normalized, so
        // the later steps never see a null item.
        System.Collections.Generic.List<SeatSettlementPaidGameDetailSnapshot> paidGameDetails = (snapshot?.PaidGameDetails ?? System.Array.Empty<SeatSettlementPaidGameDetailSnapshot>())
            .Where(item => item is not null)
            .Select(NormalizePaidGameDetail)
            .ToList();
        // Runs after each row has been clamped. Merge and allocation therefore see only
        // non-negative numbers and "-" in place of blank text.
        paidGameDetails = NormalizePaidGameDetailTotals(paidGameDetails);
        // Seat charge rows are only normalized one by one; no merging or redistribution is applied
        // to them.
        System.Collections.Generic.List<SeatSettlementSeatChargeDetailSnapshot> seatChargeDetails = (snapshot?.SeatChargeDetails ?? System.Array.Empty<SeatSettlementSeatChargeDetailSnapshot>())
            .Where(item => item is not null)
            .Select(NormalizeSeatChargeDetail)
            .ToList();
        // Product order rows are likewise normalized one by one, and their timestamps are
        // converted to UTC strings.
        System.Collections.Generic.List<SeatSettlementProductOrderDetailSnapshot> productOrderDetails = (snapshot?.ProductOrderDetails ?? System.Array.Empty<SeatSettlementProductOrderDetailSnapshot>())
            .Where(item => item is not null)
            .Select(NormalizeProductOrderDetail)
            .ToList();
        // RemainingBeforeMinutes differs from the other counters: a missing or negative value
        // becomes -1, not 0, so a real zero stays distinct from an absent value. CanceledAtUtc
        // stays empty when blank, and CancellationSource falls back to an empty string rather than
        // "-".
        return new SeatSettlementDetailSnapshot(
            SettlementId: settlementId,
            SettledAtUtc: settledAtUtc,
            SeatNumber: NormalizeIdentifierOrDash(snapshot?.SeatNumber),
            UserName: NormalizeShortText(snapshot?.UserName, "-"),
            MemberId: InputSecurity.NormalizeMemberIdentifier(snapshot?.MemberId, MaxIdLength, ""),
            MemberType: NormalizeShortText(snapshot?.MemberType, "-"),
            ActualUsageText: NormalizeShortText(snapshot?.ActualUsageText, "-"),
            ChargeTimeText: NormalizeShortText(snapshot?.ChargeTimeText, "-"),
            PaidGameDeductionText: NormalizeShortText(snapshot?.PaidGameDeductionText, "-"),
            SeatChargeDeductionText: NormalizeShortText(snapshot?.SeatChargeDeductionText, "-"),
            ProductOrderSummaryText: NormalizeShortText(snapshot?.ProductOrderSummaryText, "-"),
            UsedAmountText: NormalizeShortText(snapshot?.UsedAmountText, "-"),
            VoidAmountText: NormalizeShortText(snapshot?.VoidAmountText, "-"),
            RemainingAfterText: NormalizeShortText(snapshot?.RemainingAfterText, "-"),
            NoteText: InputSecurity.NormalizePlainText(snapshot?.NoteText, MaxDetailTextLength, true),
            ActualUsedMinutes: Math.Max(0, snapshot?.ActualUsedMinutes ?? 0),
            ChargeMinutes: Math.Max(0, snapshot?.ChargeMinutes ?? 0),
            PaidGameDeductedMinutes: Math.Max(0, snapshot?.PaidGameDeductedMinutes ?? 0),
            SeatChargeDeductedMinutes: Math.Max(0, snapshot?.SeatChargeDeductedMinutes ?? 0),
            ProductOrderAmount: Math.Max(0, snapshot?.ProductOrderAmount ?? 0),
            UsedAmount: Math.Max(0, snapshot?.UsedAmount ?? 0),
            VoidAmount: Math.Max(0, snapshot?.VoidAmount ?? 0),
            IsGuestUser: snapshot?.IsGuestUser ?? false,
            AppliesMinimumCharge: snapshot?.AppliesMinimumCharge ?? false,
            PaidGameDetails: paidGameDetails,
            SeatChargeDetails: seatChargeDetails,
            ProductOrderDetails: productOrderDetails,
            BaseDeductedMinutes: Math.Max(0, snapshot?.BaseDeductedMinutes ?? 0),
            IsAutoTimeDepletedSettlement: snapshot?.IsAutoTimeDepletedSettlement ?? false,
            BaseSettledMinutes: Math.Max(0, snapshot?.BaseSettledMinutes ?? 0),
            RemainingBeforeMinutes: snapshot?.RemainingBeforeMinutes is int remainingBeforeMinutes && remainingBeforeMinutes >= 0 ? snapshot.RemainingBeforeMinutes : -1,
            StaffName: NormalizeShortText(snapshot?.StaffName, "-"),
            CanceledAtUtc: NormalizeOptionalTimestamp(snapshot?.CanceledAtUtc),
            CancellationSource: NormalizeShortText(snapshot?.CancellationSource, string.Empty),
            ResumePcNumber: InputSecurity.NormalizeIdentifier(snapshot?.ResumePcNumber, MaxIdLength, ""),
            RestoredMinutes: Math.Max(0, snapshot?.RestoredMinutes ?? 0));
    }

    /// <summary>
    /// 이용요금 차감 상세 행을 정산서 합계와 같은 분 단위 기준으로 맞추되, 금액 원장을 최대한 보존한다.
    /// </summary>
    private static List<SeatSettlementPaidGameDetailSnapshot> NormalizePaidGameDetailTotals(
        IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> details)
    {
        // The order matters. Merging sums the amounts and minutes of joined rows first, then
        // amounts are spread. Minutes are spread last because that step weights rows by the
        // amounts set just before it.
        return DistributePaidGameDetailMinutes(
            DistributePaidGameDetailAmounts(
                MergeAdjacentPaidGameDetailTimeRanges(details.ToList())));
    }

    /// <summary>
    /// 오래된 동일 게임 차감 내역이 붙어 있어도 표에서는 실제 플레이 구간 1건으로 보이게 합친다.
    /// </summary>
    private static List<SeatSettlementPaidGameDetailSnapshot> MergeAdjacentPaidGameDetailTimeRanges(
        IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> details)
    {
        // Each entry keeps its original index so that sorting is stable and a merged entry can
        // keep its first row's position.
        List<(SeatSettlementPaidGameDetailSnapshot Item, DateTime Start, DateTime End, int Order)> ranges = new();
        List<SeatSettlementPaidGameDetailSnapshot> unresolved = new();
        for (int index = 0; index < details.Count; index += 1)
        {
            SeatSettlementPaidGameDetailSnapshot item = details[index];
            // Only rows whose time text gives a positive-length span are candidates for merging.
            // All other rows are set aside unchanged.
            if (TryParsePaidGameDetailTimeRange(item, out DateTime rangeStart, out DateTime rangeEnd)
                && rangeEnd > rangeStart)
            {
                ranges.Add((item, rangeStart, rangeEnd, index));
                continue;
            }

            unresolved.Add(item);
        }

        List<(SeatSettlementPaidGameDetailSnapshot Item, DateTime Start, DateTime End, int Order)> merged = new();
        // Sorting by start, then end, then original index turns this into one sweep. Each range is
        // compared only with the last merged entry, so a chain A, B, C joins when each one starts
        // within two minutes of the running end.
        foreach ((SeatSettlementPaidGameDetailSnapshot currentItem, DateTime currentStart, DateTime currentEnd, int currentOrder) in
            ranges
                .OrderBy(range => range.Start)
                .ThenBy(range => range.End)
                .ThenBy(range => range.Order))
        {
            if (merged.Count == 0)
            {
                merged.Add((currentItem, currentStart, currentEnd, currentOrder));
                continue;
            }

            (SeatSettlementPaidGameDetailSnapshot previousItem, DateTime previousStart, DateTime previousEnd, int previousOrder) =
                merged[merged.Count - 1];
            if (!CanMergeAdjacentPaidGameDetailRange(
                    previousItem,
                    previousStart,
                    previousEnd,
                    currentItem,
                    currentStart,
                    currentEnd))
            {
                merged.Add((currentItem, currentStart, currentEnd, currentOrder));
                continue;
            }

            // Sorting by start means the previous start is never later. The end takes the later of
            // the two, so a range nested inside another does not shorten the merged span.
            DateTime mergedStart = previousStart <= currentStart ? previousStart : currentStart;
            DateTime mergedEnd = previousEnd >= currentEnd ? previousEnd : currentEnd;
            // Usage is recomputed from the merged span and rounded up, not summed, while deducted
            // minutes and amounts are summed. For example, 10:00~10:30 and 10:31~10:45 give 45
            // usage minutes.
            int mergedMinutes = Math.Max(0, (int)Math.Ceiling((mergedEnd - mergedStart).TotalMinutes));
            SeatSettlementPaidGameDetailSnapshot mergedItem = previousItem with
            {
                TimeText = FormatPaidGameDetailTimeRange(mergedStart, mergedEnd),
                UsageMinutes = mergedMinutes,
                DeductedMinutes = Math.Max(0, previousItem.DeductedMinutes) + Math.Max(0, currentItem.DeductedMinutes),
                DeductedAmount = Math.Max(0, previousItem.DeductedAmount) + Math.Max(0, currentItem.DeductedAmount),
                RuleText = MergePaidGameDetailRuleText(previousItem.RuleText, currentItem.RuleText)
            };
            // The merged entry keeps the previous entry's index, so later ties still sort against
            // where the first row appeared.
            merged[merged.Count - 1] = (mergedItem, mergedStart, mergedEnd, previousOrder);
        }

        // Output order is merged ranges by start time, followed by rows with no time range in
        // their original order.
        List<SeatSettlementPaidGameDetailSnapshot> rebuilt = merged
            .Select(range => range.Item)
            .ToList();
        rebuilt.AddRange(unresolved);
        return rebuilt;
    }

    /// <summary>
    /// 이전 게임 차감 내역 끝 시간과 다음 내역 시작 시간이 2분 이내로 이어지면 같은 플레이 구간으로 합친다.
    /// 차감 규칙이 다른 문구는 서로 다른 원인일 수 있으므로 합치지 않는다.
    /// </summary>
    private static bool CanMergeAdjacentPaidGameDetailRange(
        SeatSettlementPaidGameDetailSnapshot previous,
        DateTime previousStartLocal,
        DateTime previousEndLocal,
        SeatSettlementPaidGameDetailSnapshot next,
        DateTime nextStartLocal,
        DateTime nextEndLocal)
    {
        // Names are compared after the trailing " x N" multiplier is stripped, ignoring case. For
        // example, "Pool x 2" and "pool" count as the same game.
        if (!string.Equals(
                NormalizePaidGameDetailDisplayGameName(previous.GameName),
                NormalizePaidGameDetailDisplayGameName(next.GameName),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Charge-unit segments are removed before rule texts are compared. A "-" on either side
        // matches any rule.
        string previousRuleText = NormalizePaidGameDetailIndividualRuleText(previous.RuleText);
        string nextRuleText = NormalizePaidGameDetailIndividualRuleText(next.RuleText);
        if (!string.Equals(previousRuleText, nextRuleText, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(previousRuleText, "-", StringComparison.Ordinal)
            && !string.Equals(nextRuleText, "-", StringComparison.Ordinal))
        {
            return false;
        }

        // Two rows with exactly the same start and end are kept apart. Otherwise the next row must
        // start no later than two minutes after the previous end; overlapping ranges also qualify.
        return !(previousStartLocal == nextStartLocal && previousEndLocal == nextEndLocal)
            && nextStartLocal <= previousEndLocal.AddMinutes(2);
    }

    /// <summary>
    /// 단일행과 범위행을 모두 파싱하되, 남아 있는 기존 기록에 맞춰 연도 없는 서버 시각을 보수적으로 복원한다.
    /// </summary>
    private static bool TryParsePaidGameDetailTimeRange(
        SeatSettlementPaidGameDetailSnapshot item,
        out DateTime startLocal,
        out DateTime endLocal)
    {
        startLocal = DateTime.MinValue;
        endLocal = DateTime.MinValue;
        // Splits at the first '~' into at most two parts and drops empty pieces, so "~10:00"
        // leaves one endpoint.
        string[] endpoints = (item.TimeText ?? string.Empty)
            .Split('~', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (endpoints.Length == 0)
        {
            return false;
        }

        if (!TryParsePaidGameDetailDateTime(endpoints[0], out startLocal))
        {
            return false;
        }

        if (endpoints.Length == 1)
        {
            // A single time gets its end from UsageMinutes. With zero usage the span is empty, the
            // method returns false, and the row stays unmerged.
            endLocal = startLocal.AddMinutes(Math.Max(0, item.UsageMinutes));
            return endLocal > startLocal;
        }

        if (!TryParsePaidGameDetailDateTime(endpoints[1], out endLocal))
        {
            return false;
        }

        // For example, "03.05 23:50~03.05 00:10" has its end moved to 03.06 00:10, giving a
        // 20-minute span.
        if (endLocal < startLocal)
        {
            // 자정을 넘긴 구간은 역순 문자열 대신 다음 날 종료로 해석한다.
            endLocal = endLocal.AddDays(1);
        }

        return endLocal > startLocal;
    }

    /// <summary>
    /// 새 전체 날짜 형식과 기존 월.일 시간 형식을 모두 안전하게 파싱한다.
    /// </summary>
    private static bool TryParsePaidGameDetailDateTime(string text, out DateTime value)
    {
        value = DateTime.MinValue;
        string trimmedText = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedText))
        {
            return false;
        }

        // The full form accepts a one- or two-digit hour and no seconds.
        if (DateTime.TryParseExact(
                trimmedText,
                new[] { "yyyy-MM-dd H:mm", "yyyy-MM-dd HH:mm" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out DateTime fullDateTime))
        {
            value = fullDateTime;
            return true;
        }

        // The legacy form is month and day separated by '.' or '-', then whitespace and
        // hour:minute. The range checks reject impossible fields, but a date like 02.31 passes
        // them and is caught when the DateTime is built.
        Match match = Regex.Match(trimmedText, @"^(?<month>\d{1,2})[.-](?<day>\d{1,2})\s+(?<hour>\d{1,2}):(?<minute>\d{2})$");
        if (!match.Success
            || !int.TryParse(match.Groups["month"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int month)
            || !int.TryParse(match.Groups["day"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int day)
            || !int.TryParse(match.Groups["hour"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hour)
            || !int.TryParse(match.Groups["minute"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minute)
            || month is < 1 or > 12
            || day is < 1 or > 31
            || hour is < 0 or > 23
            || minute is < 0 or > 59)
        {
            return false;
        }

        try
        {
            // The year comes from the local clock, so the same legacy text can resolve to a
            // different year depending on when it is read.
            value = new DateTime(DateTime.Now.Year, month, day, hour, minute, 0);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }

        // 연도 없는 기존 행은 현재 시각 기준으로 미래면 전년도, 너무 오래되었으면 다음 해로 복원한다.
        if (value > DateTime.Now.AddDays(1))
        {
            value = value.AddYears(-1);
        }
        else if (value < DateTime.Now.AddDays(-366))
        {
            value = value.AddYears(1);
        }

        return true;
    }

    /// <summary>
    /// 병합된 구간 경계를 월.일 시간 형식으로 표시한다.
    /// </summary>
    private static string FormatPaidGameDetailTimeRange(DateTime startLocal, DateTime endLocal)
    {
        // The output omits the year, so if this text is parsed again it goes through the legacy
        // month.day path and its year is recovered from the clock.
        return startLocal == endLocal
            ? startLocal.ToString("MM.dd HH:mm", CultureInfo.InvariantCulture)
            : $"{startLocal:MM.dd HH:mm}~{endLocal:MM.dd HH:mm}";
    }

    /// <summary>
    /// A blank rule counts as "-", meaning no rule, and the other side wins. Two rules equal apart
    /// from case keep the previous spelling. Different rules are joined, for example "A" and "B"
    /// become "A / B".
    /// </summary>
    private static string MergePaidGameDetailRuleText(string previousRuleText, string nextRuleText)
    {
        string previous = string.IsNullOrWhiteSpace(previousRuleText) ? "-" : previousRuleText.Trim();
        string next = string.IsNullOrWhiteSpace(nextRuleText) ? "-" : nextRuleText.Trim();
        if (string.Equals(previous, "-", StringComparison.Ordinal))
        {
            return next;
        }

        if (string.Equals(next, "-", StringComparison.Ordinal)
            || string.Equals(previous, next, StringComparison.OrdinalIgnoreCase))
        {
            return previous;
        }

        return previous + " / " + next;
    }

    private static string NormalizePaidGameDetailDisplayGameName(string gameName)
    {
        // Removes a trailing multiplier such as " x 2" or " x 1,000"; the pattern requires
        // whitespace before the x. A name that becomes blank returns "-".
        string normalized = Regex.Replace(
            string.IsNullOrWhiteSpace(gameName) ? "-" : gameName.Trim(),
            @"\s+x\s*[\d,]+\s*$",
            string.Empty,
            RegexOptions.IgnoreCase).Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "-" : normalized;
    }

    private static string NormalizePaidGameDetailIndividualRuleText(string ruleText)
    {
        // Splits on '/', trims each piece and drops charge-unit segments. If nothing remains the
        // result is "-", which the merge check treats as matching any rule.
        string[] segments = (ruleText ?? string.Empty)
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(segment => !IsPaidGameDetailChargeUnitRuleSegment(segment))
            .ToArray();
        return segments.Length == 0 ? "-" : string.Join(" / ", segments);
    }

    /// <summary>
    /// 과금 단위 계산에만 쓰는 규칙 문구는 병합 비교에서 제외한다.
    /// </summary>
    private static bool IsPaidGameDetailChargeUnitRuleSegment(string segment)
    {
        // Whitespace is removed before matching so that spaced and unspaced forms of the phrase
        // are treated alike.
        string compactSegment = Regex.Replace(segment ?? string.Empty, "\\s+", string.Empty);
        return Regex.IsMatch(compactSegment, "[\\d,]+(?:\\uAC8C\\uC784|\\uAC1C)(?:\\uACFC\\uAE08|\\uD569\\uC0B0)", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// 여러 행 중 1개 행에만 차감 금액이 몰려 있으면 행은 유지하고, 합계를 행별 비중에 맞춰
    /// 다시 배분한다. 그 밖의 경우에는 원본을 그대로 둔다.
    /// </summary>
    private static List<SeatSettlementPaidGameDetailSnapshot> DistributePaidGameDetailAmounts(
        IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> details)
    {
        // Redistribution runs only when there are at least two rows, a positive total and exactly
        // one row with a positive amount. For example, amounts 0, 0, 900 are spread by weight;
        // every other case returns an unchanged copy.
        int unpromotedAmount = details.Sum(item => Math.Max(0, item.DeductedAmount));
        int chargeableDetailCount = details.Count(item => Math.Max(0, item.DeductedAmount) > 0);
        if (details.Count <= 1 || unpromotedAmount <= 0 || chargeableDetailCount != 1)
        {
            return details.ToList();
        }

        // Null means no row has a positive weight, and the rows are then left as they were.
        int[]? allocations = AllocatePaidGameDetailTotal(details, unpromotedAmount);
        if (allocations is null)
        {
            return details.ToList();
        }

        return details
            .Select((item, index) => item with { DeductedAmount = allocations[index] })
            .ToList();
    }

    /// <summary>
    /// 여러 행 중 1개 행에만 차감 분이 몰려 있으면 합계를 금액 비율, 없으면 행별 비중으로
    /// 다시 배분한다. 그 밖의 경우에는 원본을 그대로 둔다.
    /// </summary>
    private static List<SeatSettlementPaidGameDetailSnapshot> DistributePaidGameDetailMinutes(
        IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> details)
    {
        // Same trigger as the amount step, applied to deducted minutes. It runs after amounts may
        // already have been spread.
        int unpromotedMinutes = details.Sum(item => Math.Max(0, item.DeductedMinutes));
        int chargeableDetailCount = details.Count(item => Math.Max(0, item.DeductedMinutes) > 0);
        if (details.Count <= 1 || unpromotedMinutes <= 0 || chargeableDetailCount != 1)
        {
            return details.ToList();
        }

        // Rows are weighted by amount first; only when no row has an amount does it fall back to
        // the rule-based weights.
        int[]? allocations = AllocatePaidGameDetailTotalByAmount(details, unpromotedMinutes)
            ?? AllocatePaidGameDetailTotal(details, unpromotedMinutes);
        if (allocations is null)
        {
            return details.ToList();
        }

        return details
            .Select((item, index) => item with { DeductedMinutes = allocations[index] })
            .ToList();
    }

    /// <summary>
    /// 차감 금액 비율대로 합계를 나눈다. 차감 금액이 있는 행이 없으면 null을 반환한다.
    /// </summary>
    private static int[]? AllocatePaidGameDetailTotalByAmount(
        IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> details,
        int total)
    {
        int[] amounts = details
            .Select(item => Math.Max(0, item.DeductedAmount))
            .ToArray();
        List<int> positiveAmountIndices = amounts
            .Select((amount, index) => new { amount, index })
            .Where(item => item.amount > 0)
            .Select(item => item.index)
            .ToList();
        if (positiveAmountIndices.Count == 0)
        {
            return null;
        }

        // A single positive row receives the whole total, and every other row gets zero.
        if (positiveAmountIndices.Count == 1)
        {
            int[] singleAllocations = new int[details.Count];
            singleAllocations[positiveAmountIndices[0]] = Math.Max(0, total);
            return singleAllocations;
        }

        int amountTotal = positiveAmountIndices.Sum(index => amounts[index]);
        if (amountTotal <= 0)
        {
            return null;
        }

        int[] allocations = new int[details.Count];
        int remaining = Math.Max(0, total);
        for (int positiveOrder = 0; positiveOrder < positiveAmountIndices.Count; positiveOrder += 1)
        {
            int index = positiveAmountIndices[positiveOrder];
            // Each row except the last is rounded half away from zero and capped at what remains.
            // The last row takes the remainder, so the sum always equals the total. For example,
            // total 10 over amounts 1, 1, 1 gives 3, 3, 4.
            int allocated = positiveOrder == positiveAmountIndices.Count - 1
                ? remaining
                : Math.Min(remaining, (int)Math.Round(total * (decimal)amounts[index] / amountTotal, MidpointRounding.AwayFromZero));
            allocated = Math.Max(0, allocated);
            allocations[index] = allocated;
            remaining = Math.Max(0, remaining - allocated);
        }

        return allocations;
    }

    /// <summary>
    /// 행별 차감 비중대로 합계를 나눈다. 비중이 있는 행이 없으면 null을 반환한다.
    /// </summary>
    private static int[]? AllocatePaidGameDetailTotal(
        IReadOnlyList<SeatSettlementPaidGameDetailSnapshot> details,
        int total)
    {
        decimal[] weights = details
            .Select(CalculatePaidGameDetailWeight)
            .ToArray();
        List<int> positiveWeightIndices = weights
            .Select((weight, index) => new { weight, index })
            .Where(item => item.weight > 0m)
            .Select(item => item.index)
            .ToList();
        if (positiveWeightIndices.Count == 0)
        {
            return null;
        }

        if (positiveWeightIndices.Count == 1)
        {
            int[] singleAllocations = new int[details.Count];
            // As in the amount-based allocator, a single weighted row takes the whole total.
            singleAllocations[positiveWeightIndices[0]] = Math.Max(0, total);
            return singleAllocations;
        }

        decimal weightTotal = positiveWeightIndices.Sum(index => weights[index]);
        if (weightTotal <= 0m)
        {
            return null;
        }

        int[] allocations = new int[details.Count];
        int remaining = Math.Max(0, total);
        for (int positiveOrder = 0; positiveOrder < positiveWeightIndices.Count; positiveOrder += 1)
        {
            int index = positiveWeightIndices[positiveOrder];
            // Uses the same remainder rule, so rounding never makes the sum differ from the total.
            // For example, total 7 with weights 1 and 1 gives 4 (3.5 rounded away from zero) and
            // then 3.
            int allocated = positiveOrder == positiveWeightIndices.Count - 1
                ? remaining
                : Math.Min(remaining, (int)Math.Round(total * weights[index] / weightTotal, MidpointRounding.AwayFromZero));
            allocated = Math.Max(0, allocated);
            allocations[index] = allocated;
            remaining = Math.Max(0, remaining - allocated);
        }

        return allocations;
    }

    private static decimal CalculatePaidGameDetailWeight(SeatSettlementPaidGameDetailSnapshot item)
    {
        // Free rows get weight zero, so they never receive any redistributed amount or minutes.
        if (IsFreePaidGameDetail(item))
        {
            return 0m;
        }

        // With a parsable rule the weight is usage times price per unit time times the multiplier.
        // For example, 30 minutes under "10분 500원" gives 1500, or 3000 with a multiplier of 2.
        if (TryParsePaidGameRuleChargeAmount(item.RuleText, out int unitMinutes, out int chargeAmount)
            && item.UsageMinutes > 0)
        {
            // The larger multiplier found in the game name or the rule text is used, and it is
            // never below 1.
            int multiplier = Math.Max(
                ResolvePaidGameDetailChargeMultiplier(item.GameName),
                ResolvePaidGameDetailChargeMultiplier(item.RuleText));
            return (decimal)item.UsageMinutes * chargeAmount / unitMinutes * Math.Max(1, multiplier);
        }

        // Without a parsable rule, the weight falls back to deducted minutes, then usage minutes,
        // then the deducted amount.
        if (item.DeductedMinutes > 0)
        {
            return item.DeductedMinutes;
        }

        if (item.UsageMinutes > 0)
        {
            return item.UsageMinutes;
        }

        return Math.Max(0, item.DeductedAmount);
    }

    /// <summary>
    /// 차감 분과 금액이 모두 0이고 첫 게임 무료 규칙이 붙은 기록을 무료 행으로 구분한다.
    /// </summary>
    private static bool IsFreePaidGameDetail(SeatSettlementPaidGameDetailSnapshot item)
    {
        // Any positive deducted minutes or amount means the row is not free, whatever its rule
        // says.
        if (item.DeductedMinutes > 0 || item.DeductedAmount > 0)
        {
            return false;
        }

        string compactRule = Regex.Replace(item.RuleText ?? string.Empty, "\\s+", string.Empty);
        // Whitespace is removed first, so spaced variants of the fixed phrase also mark a row as
        // free.
        return compactRule.Contains("첫게임무료", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParsePaidGameRuleChargeAmount(string ruleText, out int unitMinutes, out int chargeAmount)
    {
        unitMinutes = 0;
        chargeAmount = 0;
        // Takes the first number followed by 분, then lazily the next number followed by 원. Commas
        // inside either number are allowed.
        Match match = Regex.Match(
            ruleText ?? string.Empty,
            @"(?<minutes>[\d,]+)\s*분.*?(?<amount>[\d,]+)\s*원");
        if (!match.Success)
        {
            return false;
        }

        unitMinutes = ParsePaidGameDetailNumber(match.Groups["minutes"].Value);
        chargeAmount = ParsePaidGameDetailNumber(match.Groups["amount"].Value);
        // Both values must be positive. This also keeps unitMinutes nonzero where it is used as a
        // divisor in the weight calculation.
        return unitMinutes > 0 && chargeAmount > 0;
    }

    private static int ResolvePaidGameDetailChargeMultiplier(string text)
    {
        // A units phrase anywhere in the text is tried first. Otherwise a trailing " x N" is used,
        // and text with neither gives a multiplier of 1.
        Match firstUnitMatch = Regex.Match(text ?? string.Empty, "(?<units>[\\d,]+)\\s*(?:\\uAC8C\\uC784|\\uAC1C)\\s*(?:\\uACFC\\uAE08|\\uD569\\uC0B0)");
        if (firstUnitMatch.Success)
        {
            return Math.Max(1, ParsePaidGameDetailNumber(firstUnitMatch.Groups["units"].Value));
        }

        Match xMultiplierMatch = Regex.Match(
            text ?? string.Empty,
            @"\s+x\s*(?<units>[\d,]+)\s*$",
            RegexOptions.IgnoreCase);
        return xMultiplierMatch.Success
            ? Math.Max(1, ParsePaidGameDetailNumber(xMultiplierMatch.Groups["units"].Value))
            : 1;
    }

    private static int ParsePaidGameDetailNumber(string value)
    {
        // Every non-digit is stripped before parsing, so "1,000" becomes 1000. Digits too long for
        // an int fail to parse and give 0.
        return int.TryParse(Regex.Replace(value ?? string.Empty, @"[^0-9]", string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? Math.Max(0, number)
            : 0;
    }
    /// <summary>
    /// 좌석 정산 상세 삭제 요청을 서버 공통 기준으로 정규화한다.
    /// </summary>
    public static SeatSettlementDetailDeleteRequest NormalizeDeleteRequest(
        SeatSettlementDetailDeleteRequest request)
    {
        // Unlike Normalize, a missing id stays empty instead of getting a new GUID. A blank
        // SettledAtUtc also stays empty instead of becoming the current time.
        return new SeatSettlementDetailDeleteRequest(
            SettlementId: InputSecurity.NormalizeIdentifier(request?.SettlementId, MaxIdLength, ""),
            SettledAtUtc: string.IsNullOrWhiteSpace(request?.SettledAtUtc)
                ? string.Empty
                : NormalizeTimestamp(request.SettledAtUtc),
            SeatNumber: NormalizeIdentifierOrDash(request?.SeatNumber),
            MemberId: InputSecurity.NormalizeMemberIdentifier(request?.MemberId, MaxIdLength, ""),
            ActualUsageText: NormalizeShortText(request?.ActualUsageText, "-"),
            ActualUsedMinutes: Math.Max(0, request?.ActualUsedMinutes ?? 0),
            UsedAmount: Math.Max(0, request?.UsedAmount ?? 0));
    }

    private static SeatSettlementPaidGameDetailSnapshot NormalizePaidGameDetail(SeatSettlementPaidGameDetailSnapshot item)
    {
        // Rebuilds the row with clamped counts and "-" for blank text. Merging and allocation
        // depend on these values not being negative.
        return new SeatSettlementPaidGameDetailSnapshot(
            TimeText: NormalizeShortText(item.TimeText, "-"),
            GameName: NormalizeShortText(item.GameName, "-"),
            UsageMinutes: Math.Max(0, item.UsageMinutes),
            DeductedMinutes: Math.Max(0, item.DeductedMinutes),
            DeductedAmount: Math.Max(0, item.DeductedAmount),
            RuleText: NormalizeShortText(item.RuleText, "-"));
    }

    private static SeatSettlementSeatChargeDetailSnapshot NormalizeSeatChargeDetail(SeatSettlementSeatChargeDetailSnapshot item)
    {
        // Seat charge rows get the same clamping and "-" fallbacks as paid game rows.
        return new SeatSettlementSeatChargeDetailSnapshot(
            SeatType: NormalizeShortText(item.SeatType, "-"),
            UsageText: NormalizeShortText(item.UsageText, "-"),
            DeductedMinutes: Math.Max(0, item.DeductedMinutes),
            DeductedAmount: Math.Max(0, item.DeductedAmount),
            RuleText: NormalizeShortText(item.RuleText, "-"));
    }

    private static SeatSettlementProductOrderDetailSnapshot NormalizeProductOrderDetail(SeatSettlementProductOrderDetailSnapshot item)
    {
        // IsUnpaid is copied unchanged. A missing order time becomes the current UTC time through
        // NormalizeTimestamp.
        return new SeatSettlementProductOrderDetailSnapshot(
            OrderId: InputSecurity.NormalizeIdentifier(item.OrderId, MaxIdLength, ""),
            OrderedAtUtc: NormalizeTimestamp(item.OrderedAtUtc),
            ProductsText: InputSecurity.NormalizePlainText(item.ProductsText, MaxDetailTextLength, true),
            Quantity: Math.Max(0, item.Quantity),
            Amount: Math.Max(0, item.Amount),
            PaymentMethod: NormalizeShortText(item.PaymentMethod, "-"),
            StatusText: NormalizeShortText(item.StatusText, "-"),
            DeductedMinutes: Math.Max(0, item.DeductedMinutes),
            DeductedAmount: Math.Max(0, item.DeductedAmount),
            IsUnpaid: item.IsUnpaid,
            UnpaidDueAmount: Math.Max(0, item.UnpaidDueAmount));
    }

    private static string NormalizeTimestamp(string value)
    {
        // RoundtripKind keeps any offset or 'Z' in the input. A value with no zone is treated as
        // local time when ToUniversalTime converts it.
        if (DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out DateTime parsed))
        {
            return parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        // Unparseable input is replaced by the current UTC time, so the result is never empty.
        return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    }

    private static string NormalizeOptionalTimestamp(string value)
    {
        // A blank value stays empty instead of defaulting to now, so an absent cancellation time
        // is kept absent.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : NormalizeTimestamp(value);
    }

    private static string NormalizeIdentifierOrDash(string value)
    {
        return InputSecurity.NormalizeIdentifier(value, MaxIdLength, "-");
    }

    private static string NormalizeShortText(string value, string fallback)
    {
        string normalized = InputSecurity.NormalizePlainText(value, MaxShortTextLength, false);
        // Text that is empty or whitespace after normalization is replaced by the caller's
        // fallback, either "-" or an empty string.
        return string.IsNullOrWhiteSpace(normalized) ? fallback : normalized;
    }
}
