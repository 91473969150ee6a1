/*
 * Serves the member directory's read side: exact single-member lookups, a batched scan for an
 * unsorted first page, sorting and relevance ranking, quick filters, mileage totals and last-visit
 * dates taken from settlement rows. Encrypted payloads are decrypted with the supplied key and
 * deserialized into summary snapshots. Rows are then dropped by deletion policy, exclusion set and
 * filters, optionally given last-visit dates in one grouped query, and have their history fields
 * blanked before going into a MemberProfileQueryResult. Sorting compares fields by property name,
 * and remaining time uses a per-member coupon minutes map when one is supplied, otherwise it
 * parses the displayed text.
 */
using System.Data;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns at most one member, so the total is 0 or 1. When skip is non-zero the list is empty
    /// but the total stays 1, so a pager past the first page still reports that the match exists.
    /// Grade counts hold only that member's grade, with count 1.
    /// </summary>
    private MemberProfileQueryResult QueryExactMember(
        string exactMemberKeyword,
        bool activeOnly,
        bool includeGradeCounts,
        bool includeLastVisitDates,
        bool loginBlockedOnly,
        ISet<string> excludedMemberIds,
        DateTime nowUtc,
        int pageNumber,
        int pageSize,
        int skip,
        string quickFilter,
        HashSet<string>? includeOnlyMemberIds)
    {
        var gradeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A blank keyword or an excluded ID returns an empty result before any member is loaded.
        // The keyword is checked against the exclusion set as given, so the set's own comparer
        // decides whether case matters.
        if (string.IsNullOrWhiteSpace(exactMemberKeyword) || excludedMemberIds.Contains(exactMemberKeyword))
        {
            return new MemberProfileQueryResult(
                new List<MemberProfileSnapshot>(),
                0,
                pageNumber,
                pageSize,
                gradeCounts,
                false,
                false);
        }

        var exactMember = LoadMemberSummary(exactMemberKeyword);
        // For the "rest" filter, remaining time is recomputed from the member's time coupons
        // before filtering, so the filter sees current minutes rather than the stored text.
        if (exactMember is not null && quickFilter == "rest")
        {
            exactMember = MemberRemainingTime.Apply(
                [exactMember],
                LoadTimeCouponsForOwner("Member", exactMember.MemberId, true),
                DateTime.Now)[0];
        }

        // Purge-due members are always dropped. Deletion-requested members are dropped only when
        // activeOnly is set, and non-blocked members only when loginBlockedOnly is set. The quick
        // filter and the include-only set are checked last.
        var member = exactMember is null ||
                     MemberDeletionPolicy.IsPurgeDue(exactMember, nowUtc) ||
                     activeOnly && MemberDeletionPolicy.IsDeletionRequested(exactMember) ||
                     loginBlockedOnly && !exactMember.IsLoginBlocked ||
                     !MatchesMemberQuickFilter(exactMember, quickFilter, includeOnlyMemberIds)
            ? null
            : exactMember;
        if (member is not null && includeGradeCounts)
        {
            // The grade is trimmed and a blank grade is not counted, so a member with grade "  "
            // leaves gradeCounts empty.
            var grade = (member.MembershipGrade ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(grade))
            {
                gradeCounts[grade] = 1;
            }
        }

        // Only the first page can show the single match. For example, page 2 with skip 20 yields
        // an empty list while the total is still 1.
        var pagedMembers = skip == 0 && member is not null
            ? new List<MemberProfileSnapshot> { member }
            : new List<MemberProfileSnapshot>();
        if (includeLastVisitDates && pagedMembers.Count > 0)
        {
            // A failed last-visit lookup does not fail the query: every row gets "-" instead. The
            // connection is opened only for this lookup and disposed afterwards.
            try
            {
                using var connection = OpenConnection();
                pagedMembers = AttachMemberLastVisitDates(connection, pagedMembers);
            }
            catch
            {
                pagedMembers = pagedMembers.Select(item => item with { LastVisitDate = "-" }).ToList();
            }
        }

        // History fields are blanked on every returned row, including rows that came from a full
        // profile load.
        pagedMembers = pagedMembers.Select(StripMemberHistoryFields).ToList();
        return new MemberProfileQueryResult(pagedMembers, member is null ? 0 : 1, pageNumber, pageSize, gradeCounts, false, false);
    }

    /// <summary>
    /// All conditions must hold: first page, no keyword, no sort column, no grade counts, no
    /// login-block filter, an empty quick filter after normalization, no include-only set, and at
    /// most MaxFirstMemberDirectoryPageExcludedIds exclusions. Only then can the page be built by
    /// reading rows in stored order instead of loading every member.
    /// </summary>
    private static bool CanUseFirstMemberDirectoryPageFastPath(
        string keyword,
        string sortMember,
        MemberProfileQueryRequest request,
        ISet<string> excludedMemberIds,
        int pageNumber)
    {
        return pageNumber == 1 &&
               string.IsNullOrWhiteSpace(keyword) &&
               string.IsNullOrWhiteSpace(sortMember) &&
               !request.IncludeGradeCounts &&
               !request.LoginBlockedOnly &&
               string.IsNullOrWhiteSpace(MemberQuickFilters.Normalize(request.QuickFilter)) &&
               request.IncludeOnlyMemberIds is null &&
               excludedMemberIds.Count <= MaxFirstMemberDirectoryPageExcludedIds;
    }

    /// <summary>
    /// Scans members in sort_order, row_key order in batches, skipping purge-due rows,
    /// deletion-requested rows when activeOnly is set, and excluded IDs. It stops once pageSize
    /// members are collected or the table runs out. The returned total is the raw row count, which
    /// includes rows that the scan filtered out.
    /// </summary>
    private MemberProfileQueryResult QueryFirstMemberDirectoryPage(
        string key,
        bool activeOnly,
        DateTime nowUtc,
        int pageNumber,
        int pageSize,
        ISet<string>? excludedMemberIds = null,
        bool includeLastVisitDates = false)
    {
        var pagedMembers = new List<MemberProfileSnapshot>();
        // A null exclusion set counts as zero, and that zero guards the null-forgiving access in
        // the filter below.
        var excludedCount = excludedMemberIds?.Count ?? 0;

        using var connection = OpenConnection();
        // The count is taken before scanning and is not filtered by deletion policy or exclusions.
        var totalMemberCount = CountMemberRows(connection);
        // The batch over-reads to absorb filtered rows. For example, pageSize 20 with 5 exclusions
        // gives 65, and pageSize 1000 with none gives 3000, clamped to 2000. pageSize must not
        // exceed 2000, because Math.Clamp throws when its minimum is above its maximum.
        var scanBatchSize = Math.Clamp(pageSize * 3 + excludedCount, pageSize, 2000);
        long offset = 0;
        while (pagedMembers.Count < pageSize)
        {
            var batchCount = 0;
            using var command = connection.CreateCommand();
            // Ordering by both columns gives a total order, so successive OFFSET windows follow on
            // from each other.
            command.CommandText =
                "SELECT payload FROM members ORDER BY sort_order ASC, row_key ASC LIMIT @limit OFFSET @offset;";
            command.Parameters.AddWithValue("limit", scanBatchSize);
            command.Parameters.AddWithValue("offset", offset);
            using var reader = command.ExecuteReader(CommandBehavior.SequentialAccess);
            // Reading stops as soon as the page is full, leaving the rest of the batch unread.
            while (pagedMembers.Count < pageSize && reader.Read())
            {
                // Counts every row read, filtered or not, so a short batch can be recognised as
                // the end of the table.
                batchCount++;
                var member = DeserializeMemberProfileSummary(EncryptionServices.Decrypt(reader.GetString(0), key));
                // Exclusions are matched on the member ID after normalization to at most 100
                // characters, with an empty-string default.
                if (member is null ||
                    MemberDeletionPolicy.IsPurgeDue(member, nowUtc) ||
                    activeOnly && MemberDeletionPolicy.IsDeletionRequested(member) ||
                    excludedCount > 0 &&
                    excludedMemberIds!.Contains(InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100, "")))
                {
                    continue;
                }

                pagedMembers.Add(member);
            }

            // Fewer rows than requested means the table is exhausted. For example, with a batch
            // size of 65, a batch returning 40 rows ends the scan even if the page is short.
            if (batchCount < scanBatchSize || pagedMembers.Count >= pageSize)
            {
                break;
            }

            offset += scanBatchSize;
        }

        // Reuses the scan connection. Any failure falls back to "-" for every row.
        if (includeLastVisitDates && pagedMembers.Count > 0)
        {
            try
            {
                pagedMembers = AttachMemberLastVisitDates(connection, pagedMembers);
            }
            catch
            {
                pagedMembers = pagedMembers.Select(member => member with { LastVisitDate = "-" }).ToList();
            }
        }

        pagedMembers = pagedMembers.Select(StripMemberHistoryFields).ToList();
        // Keeps the reported total from being smaller than the page actually returned.
        totalMemberCount = Math.Max(pagedMembers.Count, totalMemberCount);
        return new MemberProfileQueryResult(
            pagedMembers,
            totalMemberCount,
            pageNumber,
            pageSize,
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            false,
            false);
    }

    /// <summary>
    /// A null or DBNull scalar counts as 0, and any negative value is clamped to 0.
    /// </summary>
    private static int CountMemberRows(NpgsqlConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM members;";
        var value = command.ExecuteScalar();
        return value is null or DBNull
            ? 0
            : Math.Max(0, Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Sums the mileage of members that are not due for purge, counting negative balances as zero.
    /// For example, balances 5, -3 and 10 give 15. The sum is accumulated in a long so it can stop
    /// at int.MaxValue instead of wrapping.
    /// </summary>
    public int LoadMemberMileageTotalBalance()
    {
        EnsureCreated();
        GetCurrentEncryptionKey();
        var nowUtc = DateTime.UtcNow;
        long total = 0;
        foreach (var member in LoadMemberSummariesSnapshot())
        {
            if (MemberDeletionPolicy.IsPurgeDue(member, nowUtc))
            {
                continue;
            }

            total += Math.Max(0, member.MileageBalance);
            // Returns as soon as the running total reaches int.MaxValue, so later members are not
            // read.
            if (total >= int.MaxValue)
            {
                return int.MaxValue;
            }
        }

        return (int)total;
    }

    /// <summary>
    /// The with-expression returns a modified copy, so the caller's snapshot keeps its history
    /// fields.
    /// </summary>
    private static MemberProfileSnapshot StripMemberHistoryFields(MemberProfileSnapshot member)
    {
        return member with
        {
            SalesHistory = string.Empty,
            UsageHistory = string.Empty,
            VerificationHistory = string.Empty
        };
    }

    /// <summary>
    /// With history fields, the full snapshot is deserialized. Without them, the smaller summary
    /// payload is projected, and its three history fields come back empty.
    /// </summary>
    private static MemberProfileSnapshot? DeserializeMemberProfile(string json, bool includeHistoryFields = true)
    {
        if (includeHistoryFields)
        {
            return JsonSerializer.Deserialize<MemberProfileSnapshot>(json, SerializerOptions);
        }

        return DeserializeMemberProfileSummary(json);
    }

    private static MemberProfileSnapshot? DeserializeMemberProfileSummary(string json)
    {
        return ProjectMemberProfileSummaryPayload(JsonSerializer.Deserialize<MemberProfileSummaryPayload>(json, SerializerOptions));
    }

    /// <summary>
    /// Makes the same history or summary split as DeserializeMemberProfile, but on the
    /// still-encrypted payload through the supplied decrypt reader.
    /// </summary>
    private static MemberProfileSnapshot? DeserializeMemberProfileWithReader(
        EncryptionServices.JsonDecryptReader reader,
        string encryptedPayload,
        bool includeHistoryFields)
    {
        if (includeHistoryFields)
        {
            return reader.Deserialize<MemberProfileSnapshot>(encryptedPayload, SerializerOptions);
        }

        return ProjectMemberProfileSummaryPayload(reader.Deserialize<MemberProfileSummaryPayload>(encryptedPayload, SerializerOptions));
    }

    /// <summary>
    /// A null payload yields null. Null text fields become empty strings, and the three history
    /// positions are fixed to empty. ProductMileageBalance is clamped to zero or above, while
    /// MileageBalance is passed through unchanged. The arguments are positional, so their order
    /// must match the record's primary constructor.
    /// </summary>
    private static MemberProfileSnapshot? ProjectMemberProfileSummaryPayload(MemberProfileSummaryPayload? payload)
    {
        if (payload is null)
        {
            return null;
        }

        return new MemberProfileSnapshot(
            CleanMemberText(payload.MemberId),
            CleanMemberText(payload.Gender),
            CleanMemberText(payload.MemberName),
            CleanMemberText(payload.BirthDate),
            CleanMemberText(payload.MembershipGrade),
            CleanMemberText(payload.AgeCategory),
            CleanMemberText(payload.Contact),
            CleanMemberText(payload.GuardianContact),
            payload.IsRegularCustomer,
            CleanMemberText(payload.RegisteredDate),
            CleanMemberText(payload.RatePlan),
            CleanMemberText(payload.RatePlanNote),
            CleanMemberText(payload.RemainingTime),
            CleanMemberText(payload.TotalUsageTime),
            CleanMemberText(payload.TotalSpentAmount),
            CleanMemberText(payload.TotalVisitCount),
            CleanMemberText(payload.VerificationStatus),
            CleanMemberText(payload.VerificationProvider),
            CleanMemberText(payload.VerificationDate),
            CleanMemberText(payload.FavoriteGame),
            CleanMemberText(payload.Memo),
            string.Empty,
            string.Empty,
            string.Empty,
            CleanMemberText(payload.VehicleNumber),
            payload.MileageBalance,
            CleanMemberText(payload.DeletionRequestedAtUtc),
            CleanMemberText(payload.DeleteScheduledAtUtc),
            CleanMemberText(payload.DeletionReason),
            CleanMemberText(payload.LastVisitDate),
            payload.IsLoginBlocked)
        {
            ProductDiscounts = payload.ProductDiscounts,
            ProductMileageBalance = Math.Max(0, payload.ProductMileageBalance),
            RequiresPasswordChange = payload.RequiresPasswordChange
        };
    }

    private static string CleanMemberText(string? value)
    {
        return value ?? string.Empty;
    }

    /// <summary>
    /// Matches the trimmed name case-sensitively against ten sortable property names, and anything
    /// else becomes empty, meaning no sort column. For example, " MemberName " becomes
    /// "MemberName", while "membername" becomes "".
    /// </summary>
    private static string NormalizeMemberSortMember(string sortMember)
    {
        return (sortMember ?? string.Empty).Trim() switch
        {
            nameof(MemberProfileSnapshot.Gender) => nameof(MemberProfileSnapshot.Gender),
            nameof(MemberProfileSnapshot.MemberName) => nameof(MemberProfileSnapshot.MemberName),
            nameof(MemberProfileSnapshot.MemberId) => nameof(MemberProfileSnapshot.MemberId),
            nameof(MemberProfileSnapshot.BirthDate) => nameof(MemberProfileSnapshot.BirthDate),
            nameof(MemberProfileSnapshot.MembershipGrade) => nameof(MemberProfileSnapshot.MembershipGrade),
            nameof(MemberProfileSnapshot.Contact) => nameof(MemberProfileSnapshot.Contact),
            nameof(MemberProfileSnapshot.VehicleNumber) => nameof(MemberProfileSnapshot.VehicleNumber),
            nameof(MemberProfileSnapshot.RemainingTime) => nameof(MemberProfileSnapshot.RemainingTime),
            nameof(MemberProfileSnapshot.LastVisitDate) => nameof(MemberProfileSnapshot.LastVisitDate),
            nameof(MemberProfileSnapshot.AgeCategory) => nameof(MemberProfileSnapshot.AgeCategory),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Copies the input before sorting, so the source sequence is not reordered. Ties on the chosen
    /// field fall back to MemberId. Descending negates the whole result, tie-break included. With
    /// an empty sort member, every field comparison is 0, so rows end up ordered by MemberId alone.
    /// </summary>
    private static List<MemberProfileSnapshot> SortMemberProfiles(
        IEnumerable<MemberProfileSnapshot> members,
        string sortMember,
        bool descending,
        IReadOnlyDictionary<string, int>? remainingMinutesByMemberId = null)
    {
        var materializedMembers = members.ToList();
        materializedMembers.Sort((left, right) =>
        {
            var result = CompareMemberProfiles(left, right, sortMember, remainingMinutesByMemberId);
            if (result == 0)
            {
                result = CompareMemberSortText(left.MemberId, right.MemberId);
            }

            return descending ? -result : result;
        });
        return materializedMembers;
    }

    /// <summary>
    /// Lower search-priority values come first, with ties broken as in
    /// CompareMemberProfilesBySearchRelevance.
    /// </summary>
    private static List<MemberProfileSnapshot> SortMemberProfilesBySearchRelevance(IEnumerable<MemberProfileSnapshot> members, string keyword)
    {
        var materializedMembers = members.ToList();
        materializedMembers.Sort((left, right) => CompareMemberProfilesBySearchRelevance(left, right, keyword));
        return materializedMembers;
    }

    /// <summary>
    /// Keeps an already relevance-sorted list capped at maximumCount. A binary search finds the
    /// insertion point after any equal entries. A candidate landing at or beyond the cap is
    /// rejected, otherwise it is inserted and the overflow is trimmed. For example, with a cap of 3
    /// and [a, b, c], a candidate ranking between a and b goes to index 1, and c is removed.
    /// </summary>
    private static void AddBoundedMemberSearchCandidate(
        List<MemberProfileSnapshot> candidates,
        MemberProfileSnapshot candidate,
        string keyword,
        int maximumCount)
    {
        if (maximumCount <= 0)
        {
            return;
        }

        var low = 0;
        var high = candidates.Count;
        while (low < high)
        {
            var middle = low + ((high - low) / 2);
            // Moving past entries that compare equal places the new candidate after existing
            // equals, so earlier-added candidates keep their rank.
            if (CompareMemberProfilesBySearchRelevance(candidates[middle], candidate, keyword) <= 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        if (low >= maximumCount)
        {
            return;
        }

        candidates.Insert(low, candidate);
        if (candidates.Count > maximumCount)
        {
            // At most one entry can be over the cap after a single insert, so removing the one at
            // index maximumCount is enough.
            candidates.RemoveAt(maximumCount);
        }
    }

    /// <summary>
    /// Orders by ascending priority from GetMemberSearchPriority, then by MemberId text, then by
    /// MemberName text.
    /// </summary>
    private static int CompareMemberProfilesBySearchRelevance(MemberProfileSnapshot left, MemberProfileSnapshot right, string keyword)
    {
        var result = InputSecurity.GetMemberSearchPriority(left.MemberId, left.MemberName, keyword)
            .CompareTo(InputSecurity.GetMemberSearchPriority(right.MemberId, right.MemberName, keyword));
        if (result == 0)
        {
            result = CompareMemberSortText(left.MemberId, right.MemberId);
        }

        return result == 0
            ? CompareMemberSortText(left.MemberName, right.MemberName)
            : result;
    }

    /// <summary>
    /// Dates are compared as parsed dates and contacts after phone normalization to 32 characters.
    /// Remaining time is compared as minutes, and an unknown sort member compares as equal.
    /// </summary>
    private static int CompareMemberProfiles(
        MemberProfileSnapshot left,
        MemberProfileSnapshot right,
        string sortMember,
        IReadOnlyDictionary<string, int>? remainingMinutesByMemberId = null)
    {
        return sortMember switch
        {
            nameof(MemberProfileSnapshot.Gender) => CompareMemberSortText(left.Gender, right.Gender),
            nameof(MemberProfileSnapshot.MemberName) => CompareMemberSortText(left.MemberName, right.MemberName),
            nameof(MemberProfileSnapshot.MemberId) => CompareMemberSortText(left.MemberId, right.MemberId),
            nameof(MemberProfileSnapshot.BirthDate) => CompareMemberSortDate(left.BirthDate, right.BirthDate),
            nameof(MemberProfileSnapshot.MembershipGrade) => CompareMemberSortText(left.MembershipGrade, right.MembershipGrade),
            nameof(MemberProfileSnapshot.Contact) => CompareMemberSortText(InputSecurity.NormalizePhoneNumberText(left.Contact, 32), InputSecurity.NormalizePhoneNumberText(right.Contact, 32)),
            nameof(MemberProfileSnapshot.VehicleNumber) => CompareMemberSortText(left.VehicleNumber, right.VehicleNumber),
            nameof(MemberProfileSnapshot.RemainingTime) => GetRemainingTimeSortMinutes(left, remainingMinutesByMemberId).CompareTo(GetRemainingTimeSortMinutes(right, remainingMinutesByMemberId)),
            nameof(MemberProfileSnapshot.LastVisitDate) => CompareMemberSortDate(left.LastVisitDate, right.LastVisitDate),
            nameof(MemberProfileSnapshot.AgeCategory) => CompareMemberSortText(left.AgeCategory, right.AgeCategory),
            _ => 0
        };
    }

    /// <summary>
    /// A member found in the map uses the map's minutes, even when that is 0. Only members missing
    /// from the map, or a null map, fall back to parsing their displayed remaining-time text.
    /// </summary>
    private static int GetRemainingTimeSortMinutes(
        MemberProfileSnapshot member,
        IReadOnlyDictionary<string, int>? remainingMinutesByMemberId)
    {
        return remainingMinutesByMemberId is not null &&
               remainingMinutesByMemberId.TryGetValue(TimeBillingCalculator.NormalizeOwnerId("Member", member.MemberId), out var minutes)
            ? minutes
            : ParseRemainingTimeSortMinutes(member.RemainingTime);
    }

    /// <summary>
    /// Sums the minutes of usable member-owned coupons per normalized owner ID. Unusable coupons
    /// add 0 but still create an entry. For example, one member with a usable 30, an expired 45 and
    /// a usable -5 totals 30.
    /// </summary>
    private Dictionary<string, int> BuildMemberRemainingMinutesForSort()
    {
        var nowLocal = DateTime.Now;
        var minutesByMemberId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var coupon in LoadTimeCoupons())
        {
            if (!string.Equals(coupon.OwnerType, "Member", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(coupon.OwnerId))
            {
                continue;
            }

            var ownerId = TimeBillingCalculator.NormalizeOwnerId("Member", coupon.OwnerId);
            var minutes = TimeBillingCalculator.IsCouponUsable(coupon, nowLocal) ? Math.Max(0, coupon.RemainingMinutes) : 0;
            minutesByMemberId[ownerId] = minutesByMemberId.TryGetValue(ownerId, out var currentMinutes)
                ? currentMinutes + minutes
                : minutes;
        }

        return minutesByMemberId;
    }

    private static int CompareMemberSortText(string? left, string? right)
    {
        // Null counts as empty, and leading and trailing spaces are ignored. The comparison is
        // case-insensitive in the current culture, so ordering can differ between cultures.
        return StringComparer.CurrentCultureIgnoreCase.Compare(NormalizeMemberSortText(left), NormalizeMemberSortText(right));
    }

    private static string NormalizeMemberSortText(string? value)
    {
        return (value ?? string.Empty).Trim();
    }

    private static int CompareMemberSortDate(string? left, string? right)
    {
        return ParseMemberSortDate(left).CompareTo(ParseMemberSortDate(right));
    }

    /// <summary>
    /// Blank text or "-" becomes DateTime.MinValue, so missing dates sort first in ascending order.
    /// The four fixed year-month-day formats are tried with the invariant culture before the
    /// current-culture fallback. The time part is always dropped.
    /// </summary>
    private static DateTime ParseMemberSortDate(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text) || text == "-")
        {
            return DateTime.MinValue;
        }

        string[] formats = ["yyyy-MM-dd", "yyyyMMdd", "yyyy.MM.dd", "yyyy/MM/dd"];
        if (DateTime.TryParseExact(text, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var exactDate))
        {
            return exactDate.Date;
        }

        return DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsedDate)
            ? parsedDate.Date
            : DateTime.MinValue;
    }

    /// <summary>
    /// A TimeSpan parse is tried first, invariant culture then current culture. "01:30" gives 90,
    /// and a bare "2" parses as two days, giving 2880. Fractions are floored and negatives clamp to
    /// 0. Otherwise it falls back to the suffix patterns below.
    /// </summary>
    private static int ParseRemainingTimeSortMinutes(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text) || text == "-")
        {
            return 0;
        }

        if (TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var invariantTime) ||
            TimeSpan.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, out invariantTime))
        {
            return Math.Max(0, (int)Math.Floor(invariantTime.TotalMinutes));
        }

        var totalMinutes = 0;
        var hasPart = false;
        // Only the first match is used. The number before the hour suffix is multiplied by 60, and
        // commas are removed, so "1,200" reads as 1200.
        var hourMatch = Regex.Match(text, @"(?<value>[\d,]+)\s*(?:시간|시)");
        if (hourMatch.Success && int.TryParse(hourMatch.Groups["value"].Value.Replace(",", string.Empty, StringComparison.Ordinal), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var hours))
        {
            totalMinutes += Math.Max(0, hours) * 60;
            hasPart = true;
        }

        var minuteMatch = Regex.Match(text, @"(?<value>[\d,]+)\s*분");
        if (minuteMatch.Success && int.TryParse(minuteMatch.Groups["value"].Value.Replace(",", string.Empty, StringComparison.Ordinal), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var minutes))
        {
            totalMinutes += Math.Max(0, minutes);
            hasPart = true;
        }

        // Text matching neither pattern, such as free words, sorts as 0 minutes.
        return hasPart ? totalMinutes : 0;
    }

    /// <summary>
    /// Fetches the latest settlement time for all given members in one grouped query and formats it
    /// as a yyyy-MM-dd date in database-local time. Members without settlements get "-", and input
    /// order is preserved. When no member has a usable ID, the members are returned unchanged,
    /// keeping their existing LastVisitDate.
    /// </summary>
    private List<MemberProfileSnapshot> AttachMemberLastVisitDates(NpgsqlConnection connection, IReadOnlyList<MemberProfileSnapshot> members)
    {
        if (members.Count == 0)
        {
            return new List<MemberProfileSnapshot>();
        }

        var memberIds = members
            .Select(member => InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100, string.Empty))
            .Where(memberId => !string.IsNullOrWhiteSpace(memberId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (memberIds.Count == 0)
        {
            return members.ToList();
        }

        using var command = connection.CreateCommand();
        // The ID list is bound as an array parameter so that ANY(@memberIds) can match all members
        // in one round trip.
        command.Parameters.AddWithValue("memberIds", memberIds.ToArray());
        command.CommandText =
            "SELECT member_id, MAX(settled_at_utc)\r\n" +
            "FROM seat_settlement_details\r\n" +
            "WHERE member_id = ANY(@memberIds)\r\n" +
            "GROUP BY member_id;";

        var lastVisitDates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var memberId = InputSecurity.NormalizeMemberIdentifier(reader.GetString(0), 100, string.Empty);
            // Rows with a blank normalized ID or a null maximum are skipped, so those members end
            // up with "-".
            if (string.IsNullOrWhiteSpace(memberId) || reader.IsDBNull(1))
            {
                continue;
            }

            var lastVisitUtc = reader.GetDateTime(1);
            // Converting before formatting makes the day boundary follow database-local time
            // rather than UTC.
            var lastVisitDate = ConvertUtcToDatabaseLocal(lastVisitUtc).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            lastVisitDates[memberId] = lastVisitDate;
        }

        return members.Select(member =>
        {
            var memberId = InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100, string.Empty);
            return member with { LastVisitDate = lastVisitDates.TryGetValue(memberId, out var lastVisitDate) ? lastVisitDate : "-" };
        }).ToList();
    }

    /// <summary>
    /// The include-only set is checked first, on the normalized member ID. The filter keys are
    /// matched case-sensitively, and unknown keys, including empty, accept every member. "rest"
    /// treats unparseable time as 0, so it rejects such members. "vip" requires a non-blank grade
    /// that differs from the single literal grade, trimmed and case-insensitive. "dormant" uses a
    /// registration age of 365 days.
    /// </summary>
    private static bool MatchesMemberQuickFilter(
        MemberProfileSnapshot member,
        string quickFilter,
        HashSet<string>? includeOnlyMemberIds)
    {
        if (includeOnlyMemberIds is not null && !includeOnlyMemberIds.Contains(InputSecurity.NormalizeMemberIdentifier(member.MemberId, 100, string.Empty)))
        {
            return false;
        }

        return quickFilter switch
        {
            "rest" => (MemberRemainingTime.ParseMinutes(member.RemainingTime) ?? 0) > 0,
            "teen" => MemberIdentityVerificationPolicy.IsYouthMember(member),
            "adult" => !MemberIdentityVerificationPolicy.IsYouthMember(member),
            "car" => !string.IsNullOrWhiteSpace(member.VehicleNumber),
            "vip" => !string.IsNullOrWhiteSpace(member.MembershipGrade) && !string.Equals(member.MembershipGrade.Trim(), "일반", StringComparison.OrdinalIgnoreCase),
            "dormant" => IsDormantCandidateByRegistration(member, 365),
            _ => true
        };
    }

    /// <summary>
    /// A blank or unparseable registration date never counts. Days below 1 are raised to 1. With
    /// days 365, a member registered exactly 365 days before today's local date qualifies, while
    /// one registered 364 days before does not.
    /// </summary>
    public static bool IsDormantCandidateByRegistration(MemberProfileSnapshot member, int days)
    {
        var registered = ParseMemberSortDate(member.RegisteredDate);
        return registered != DateTime.MinValue && registered <= DateTime.Now.Date.AddDays(-Math.Max(1, days));
    }

    /// <summary>
    /// Returns member IDs with any settlement at or after UTC now minus the given days, which is at
    /// least 1. Deduplication happens in SQL on the raw column, before normalization.
    /// </summary>
    public IReadOnlyList<string> LoadRecentlyVisitedMemberIds(int days)
    {
        EnsureCreated();
        var threshold = DateTime.UtcNow.AddDays(-Math.Max(1, days));
        var memberIds = new List<string>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT DISTINCT member_id\r\n" +
            "FROM seat_settlement_details\r\n" +
            "WHERE settled_at_utc >= @thresholdUtc AND member_id IS NOT NULL AND member_id <> '';";
        command.Parameters.AddWithValue("thresholdUtc", threshold);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(0))
            {
                continue;
            }

            var memberId = InputSecurity.NormalizeMemberIdentifier(reader.GetString(0), 100, string.Empty);
            if (!string.IsNullOrWhiteSpace(memberId))
            {
                memberIds.Add(memberId);
            }
        }

        return memberIds;
    }

    /// <summary>
    /// The keyword is normalized once, and a blank keyword matches everyone. Otherwise any of ten
    /// fields containing it is a match. Contact and guardian contact are also checked with the
    /// phone-aware comparison. Memo and history fields are not searched.
    /// </summary>
    private static bool MatchesMemberSearch(MemberProfileSnapshot member, string keyword)
    {
        var normalizedKeyword = NormalizeMemberSearchText(keyword);
        if (string.IsNullOrWhiteSpace(normalizedKeyword))
        {
            return true;
        }

        return ContainsMemberSearchText(member.MemberId, normalizedKeyword) ||
               ContainsMemberSearchText(member.Gender, normalizedKeyword) ||
               ContainsMemberSearchText(member.MemberName, normalizedKeyword) ||
               ContainsMemberSearchText(member.BirthDate, normalizedKeyword) ||
               ContainsMemberSearchText(member.MembershipGrade, normalizedKeyword) ||
               ContainsMemberSearchText(member.AgeCategory, normalizedKeyword) ||
               ContainsMemberSearchText(member.Contact, normalizedKeyword) ||
               ContainsMemberPhoneSearchText(member.Contact, normalizedKeyword) ||
               ContainsMemberSearchText(member.GuardianContact, normalizedKeyword) ||
               ContainsMemberPhoneSearchText(member.GuardianContact, normalizedKeyword) ||
               ContainsMemberSearchText(member.FavoriteGame, normalizedKeyword) ||
               ContainsMemberSearchText(member.VehicleNumber, normalizedKeyword);
    }
}
