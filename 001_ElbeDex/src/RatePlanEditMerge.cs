namespace ElbeDex;

/// <summary>
/// Merges a rate plan the operator edited against the authoritative server
/// catalog instead of blind-revalidating the whole edited list. A row the
/// operator did not touch follows the latest server definition; an edited row
/// keeps its intent only for the fields it changed; rows added on the server
/// meanwhile are inserted after the nearest preceding row already merged.
/// </summary>
public static class RatePlanEditMerge
{
    /// <param name="baseline">The plan list the operator started editing (may lag behind the server).</param>
    /// <param name="edited">The list the operator changed and is about to save.</param>
    /// <param name="latest">The server catalog the save is validated against, fetched fresh.</param>
    public static IReadOnlyList<RatePlanSnapshot> Merge(
        IReadOnlyList<RatePlanSnapshot> baseline,
        IReadOnlyList<RatePlanSnapshot> edited,
        IReadOnlyList<RatePlanSnapshot> latest)
    {
        var baselineById = IndexById(baseline);
        var latestById = IndexById(latest);
        var mergedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<RatePlanSnapshot>();

        foreach (var plan in edited)
        {
            var planId = Key(plan);
            // Ids are trimmed and compared case-insensitively. A blank id, or any repeat of an id
            // already merged, passes through as is, so only the first row with an id is merged.
            if (planId.Length == 0 || !mergedIds.Add(planId))
            {
                // A new row, or a misconfigured duplicate.
                merged.Add(plan);
                continue;
            }

            var inBaseline = baselineById.TryGetValue(planId, out var baselinePlan);
            var inLatest = latestById.TryGetValue(planId, out var latestPlan);

            // A row that is in baseline but gone from latest, and that the operator left
            // unchanged, falls through every branch and is dropped, following the server deletion.
            if (!inBaseline)
            {
                // Newly added by the operator.
                merged.Add(plan);
            }
            else if (inLatest)
            {
                // Both sides still know this row, so it gets a field-by-field three-way merge.
                merged.Add(MergeFields(baselinePlan!, plan, latestPlan!));
            }
            else if (!AreSame(baselinePlan!, plan))
            {
                // Deleted on the server while the operator edited it. Keep the
                // operator's edited row as a new plan rather than silently
                // dropping work.
                merged.Add(plan);
            }
        }

        // The last latest row already present in merged. New server rows are anchored after it.
        string? previousId = null;
        foreach (var latestPlan in latest)
        {
            var latestPlanId = Key(latestPlan);
            if (latestPlanId.Length > 0 &&
                !mergedIds.Contains(latestPlanId) &&
                !baselineById.ContainsKey(latestPlanId))
            {
                // Concurrently added on the server, distinct from a row the
                // operator deleted (the latter is still in baseline).
                var insertAt = previousId is null
                    ? -1
                    : merged.FindIndex(item => string.Equals(Key(item), previousId, StringComparison.OrdinalIgnoreCase));
                // With no anchor, or an anchor FindIndex cannot find (-1), the row goes first. For
                // example, with latest A, X, B and X new, X lands right after A.
                merged.Insert(insertAt + 1, latestPlan);
            }

            // A row the operator deleted is missing from merged, so it never becomes an anchor.
            if (latestPlanId.Length > 0 &&
                merged.Any(item => string.Equals(Key(item), latestPlanId, StringComparison.OrdinalIgnoreCase)))
            {
                previousId = latestPlanId;
            }
        }

        return merged;
    }

    private static RatePlanSnapshot MergeFields(
        RatePlanSnapshot baseline,
        RatePlanSnapshot edited,
        RatePlanSnapshot latest)
    {
        // The card/transfer split is one logical field: a half edit must not
        // pair a latest half with the operator's other half, and a full pair
        // overrule beats either person's partial fields.
        var splitEdited = baseline.CardDurationMinutes != edited.CardDurationMinutes
                          || !string.Equals(
                              baseline.TransferDurationSource,
                              edited.TransferDurationSource,
                              StringComparison.Ordinal);

        // The merge starts from latest, so any field not listed here always follows the server.
        return latest with
        {
            PlanType = Pick(baseline.PlanType, edited.PlanType, latest.PlanType),
            PlanName = Pick(baseline.PlanName, edited.PlanName, latest.PlanName),
            DurationMinutes = Pick(baseline.DurationMinutes, edited.DurationMinutes, latest.DurationMinutes),
            Price = Pick(baseline.Price, edited.Price, latest.Price),
            IsActive = Pick(baseline.IsActive, edited.IsActive, latest.IsActive),
            ValidDays = Pick(baseline.ValidDays, edited.ValidDays, latest.ValidDays),
            SaleDaysCsv = Pick(baseline.SaleDaysCsv, edited.SaleDaysCsv, latest.SaleDaysCsv),
            SaleStartTime = Pick(baseline.SaleStartTime, edited.SaleStartTime, latest.SaleStartTime),
            SaleEndTime = Pick(baseline.SaleEndTime, edited.SaleEndTime, latest.SaleEndTime),
            Note = Pick(baseline.Note, edited.Note, latest.Note),
            CardDurationMinutes = splitEdited ? edited.CardDurationMinutes : latest.CardDurationMinutes,
            TransferDurationSource = splitEdited ? edited.TransferDurationSource : latest.TransferDurationSource,
            // Purchase grades the operator left untouched follow the server;
            // an explicit edit always wins.
            PurchaseGrades = SameGrades(baseline.PurchaseGrades, edited.PurchaseGrades)
                ? latest.PurchaseGrades
                : edited.PurchaseGrades
        };
    }

    /// <summary>
    /// A value unchanged from baseline takes latest, otherwise the operator's edit wins. For
    /// example, baseline 60, edited 60, latest 90 gives 90, but edited 120 gives 120.
    /// </summary>
    private static T Pick<T>(T baseline, T edited, T latest)
        => EqualityComparer<T>.Default.Equals(baseline, edited) ? latest : edited;

    /// <summary>
    /// Grade lists are compared in order with ordinal comparison. Null is not equal to an empty
    /// array.
    /// </summary>
    private static bool SameGrades(string[]? left, string[]? right)
    {
        if (left is null)
        {
            return right is null;
        }

        return right is not null && left.SequenceEqual(right, StringComparer.Ordinal);
    }

    /// <summary>
    /// Record equality would compare the arrays by reference, so grades are blanked out and then
    /// compared by content.
    /// </summary>
    public static bool AreSame(RatePlanSnapshot left, RatePlanSnapshot right)
        => left with { PurchaseGrades = null } == right with { PurchaseGrades = null }
           && SameGrades(left.PurchaseGrades, right.PurchaseGrades);

    /// <summary>
    /// Lists are compared position by position, so a reordered list counts as different.
    /// </summary>
    public static bool AreSameList(IReadOnlyList<RatePlanSnapshot> left, IReadOnlyList<RatePlanSnapshot> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            if (!AreSame(left[index], right[index]))
            {
                return false;
            }
        }

        return true;
    }

    private static Dictionary<string, RatePlanSnapshot> IndexById(IEnumerable<RatePlanSnapshot> plans)
    {
        var index = new Dictionary<string, RatePlanSnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            var planId = Key(plan);
            if (planId.Length > 0)
            {
                // TryAdd keeps the first row for a duplicated id.
                index.TryAdd(planId, plan);
            }
        }

        return index;
    }

    private static string Key(RatePlanSnapshot plan) => (plan.PlanId ?? string.Empty).Trim();
}
