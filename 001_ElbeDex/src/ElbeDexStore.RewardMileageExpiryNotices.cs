/*
 * Builds, tracks and clears reward-mileage expiry notices kept in a JSON state object under
 * "mileageExpiryNotices". The enqueue step groups a member's lots by the Korean calendar date they
 * expire on, for lots that expire within the next 30 days. For each such date it creates or
 * refreshes one notice and queues an outbox delivery for it. Suppression is switched as
 * eligibility, balance or lots change. Client-facing loads rebuild snapshots from stored members
 * and grants. Marking a notice records when the client was notified and removes the matching
 * "mexp" row from pc_messages in the same transaction.
 */
using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed record RewardMileageExpiryNoticeSnapshot(
    string EventId,
    string MemberId,
    string Title,
    string Body,
    int Amount,
    DateTime ExpiresAtUtc);

public sealed partial class ElbeDexStore
{
    public IReadOnlyDictionary<string, RewardMileageExpiryNoticeSnapshot> LoadRewardMileageClientExpiryNotices(
        JsonObject state, IEnumerable<string> activeMemberIds, DateTime nowUtc)
    {
        var notices = new Dictionary<string, RewardMileageExpiryNoticeSnapshot>(StringComparer.Ordinal);
        // When the policy has no "notifyExpire" flag it counts as false, so an empty dictionary is
        // returned before any database work.
        if (!RewardMarketingRules.Flag(state["policy"], "notifyExpire", false)) return notices;
        var active = activeMemberIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A candidate must exist, must not be deleted or suppressed, must not be client-notified
        // yet, and must belong to an active member. Member ids are compared without regard to
        // case.
        var candidates = RewardMarketingRules.Array(state, "mileageExpiryNotices")
            .Where(n => n is not null
                && !RewardMarketingRules.Flag(n, "memberDeleted", false)
                && !RewardMarketingRules.Flag(n, "suppressed", false)
                && RewardMarketingRules.Text(n, "clientNotifiedAtUtc").Length == 0
                && active.Contains(RewardMarketingRules.Text(n, "memberId")))
            .Select(static n => n!).ToArray();
        if (candidates.Length == 0) return notices;
        // Owner ids are deduplicated without regard to case, so "AB1" and "ab1" are queried once.
        var owners = candidates.Select(n => RewardMarketingRules.Text(n, "memberId"))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        var members = new Dictionary<string, MemberProfileSnapshot>(StringComparer.OrdinalIgnoreCase);
        using (var command = connection.CreateCommand())
        {
            // Both sides are lowercased, so the row-key match ignores case just like the in-memory
            // dictionaries.
            command.CommandText = "SELECT payload FROM members WHERE lower(row_key) = ANY(@owners);";
            command.Parameters.AddWithValue("owners", owners.Select(static id => id.ToLowerInvariant()).ToArray());
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var member = DeserializeMemberProfile(
                    EncryptionServices.Decrypt(reader.GetString(0), encryptionKey));
                // Profiles that fail to deserialize are dropped. The entry is keyed by the
                // profile's own MemberId.
                if (member is not null) members[member.MemberId] = member;
            }
        }
        // Owners whose row key did not match a stored member. They are resolved through alias row
        // keys below.
        var missing = owners.Where(id => !members.ContainsKey(id)).ToArray();
        if (missing.Length != 0)
        {
            // If no alias keys are found, the whole member snapshot is loaded instead. Only active
            // members from that load are merged in.
            var aliasKeys = TryFindMemberPayloadAliasRowKeys(connection, null, encryptionKey, missing);
            var loaded = aliasKeys is null
                ? LoadRewardMileageMemberSnapshot(connection, null, encryptionKey)
                : LoadRewardMileageMembersByRowKeys(connection, encryptionKey, aliasKeys);
            foreach (var member in loaded.Where(m => active.Contains(m.MemberId))) members[member.MemberId] = member;
        }
        // Grants are kept only if they belong to the member's current identity. They are then
        // bucketed per owner, ignoring case.
        var grantsByOwner = LoadRewardMileageOwnerGrants(connection, encryptionKey, owners)
            .Where(g => RewardMileageGrantBelongsToCurrentMember(state, g))
            .GroupBy(g => g.MemberId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var memberId = RewardMarketingRules.Text(candidate, "memberId");
            // A candidate is skipped if its member is missing, not grant-eligible, has a zero or
            // negative balance, or has no grants.
            if (!members.TryGetValue(memberId, out var member)
                || !RewardMarketingRules.IsGrantEligible(member) || member.MileageBalance <= 0
                || !grantsByOwner.TryGetValue(memberId, out var grants)) continue;
            var bucket = RewardMarketingRules.Text(candidate, "bucket");
            var notice = BuildRewardMileageExpiryNotice(
                RewardMarketingRules.Text(candidate, "id"),
                member,
                grants.Where(g => IsRewardMileageNoticeLot(g, bucket, nowUtc)).ToList());
            // Results are keyed by event id, so a later candidate with the same id replaces an
            // earlier one.
            if (notice is not null) notices[notice.EventId] = notice;
        }
        return notices;
    }

    public void MarkRewardMileageClientExpiryNotice(
        string eventId, DateTime nowUtc, string messageId = "", string pcNumber = "") =>
        MutateRewardMarketing((connection, transaction, _, state) =>
        {
            // Looks up the first non-deleted notice whose id equals eventId exactly, comparing
            // case-sensitively.
            var notice = RewardMarketingRules.Array(state, "mileageExpiryNotices")
                .OfType<JsonObject>()
                .FirstOrDefault(n => RewardMarketingRules.Text(n, "id") == eventId
                    && !RewardMarketingRules.Flag(n, "memberDeleted", false));
            // The first notification time is kept, so repeated calls do not move it.
            if (notice is not null && RewardMarketingRules.Text(notice, "clientNotifiedAtUtc").Length == 0)
                notice["clientNotifiedAtUtc"] = nowUtc.ToString("O");
            // The pc_messages row is deleted only if messageId equals the key derived from eventId
            // and a PC number is given. The delete runs inside the mutation's transaction.
            if (notice is not null
                && messageId == "mexp" + RewardMarketingRules.Id(eventId)
                && pcNumber.Length > 0)
            {
                using var delete = connection.CreateCommand();
                delete.Transaction = transaction;
                delete.CommandText = "DELETE FROM pc_messages WHERE row_key=@id AND pc_number=@pc;";
                delete.Parameters.AddWithValue("id", messageId);
                delete.Parameters.AddWithValue("pc", pcNumber);
                delete.ExecuteNonQuery();
            }
            return state;
        }, false, ["mileageExpiryNotices"]);

    public IReadOnlyList<PcMessageSnapshot> LoadRewardMileageClientExpiryMessages()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT payload FROM pc_messages WHERE row_key LIKE 'mexp%';";
        var result = new List<PcMessageSnapshot>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Rows whose payload cannot be decrypted are skipped instead of failing the whole
            // load.
            var payload = TryDecryptPayload(reader.GetString(0), encryptionKey);
            if (payload is null) continue;
            try
            {
                var message = System.Text.Json.JsonSerializer.Deserialize<PcMessageSnapshot>(payload, SerializerOptions);
                if (message is not null) result.Add(message);
            }
            catch (System.Text.Json.JsonException) { }
        }
        return result;
    }

    public int DeleteRewardMileageClientExpiryMessages(IEnumerable<string> messageIds)
    {
        // Accepts only 36-character ids made of "mexp" followed by 32 ASCII hex digits. Duplicates
        // are removed before the delete.
        var ids = messageIds.Where(static id => id.Length == 36 && id.StartsWith("mexp", StringComparison.Ordinal)
            && id[4..].All(char.IsAsciiHexDigit)).Distinct(StringComparer.Ordinal).ToArray();
        // With nothing valid to delete, it returns 0 without opening a connection.
        if (ids.Length == 0) return 0;
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pc_messages WHERE row_key = ANY(@ids);";
        command.Parameters.AddWithValue("ids", ids);
        // Returns the number of rows actually removed, which can be lower than ids.Length.
        return command.ExecuteNonQuery();
    }

    public bool DeleteRewardMileageClientExpiryMessage(string eventId)
    {
        // Rejects ids without the "expiry:" prefix or longer than 220 characters. The row key is
        // then derived the same way as in MarkRewardMileageClientExpiryNotice.
        if (!eventId.StartsWith("expiry:", StringComparison.Ordinal) || eventId.Length > 220) return false;
        EnsureCreated();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pc_messages WHERE row_key=@id;";
        command.Parameters.AddWithValue("id", "mexp" + RewardMarketingRules.Id(eventId));
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns true when any notice or outbox entry in state changed, so the caller knows whether
    /// to persist.
    /// </summary>
    private static bool EnqueueRewardMileageExpiryNotices(
        JsonObject state,
        MemberProfileSnapshot member,
        IReadOnlyList<MemberMileageGrantSnapshot> grants,
        DateTime nowUtc)
    {
        var changed = false;
        var notices = RewardMileageArray(state, "mileageExpiryNotices");
        // Each bucket of lots expiring within 30 days, keyed by Korean expiry date, maps to at
        // most one notice per member.
        foreach (var group in grants.Where(g => IsRewardMileageNoticeLot(g, RewardMileageNoticeBucket(g), nowUtc))
            .GroupBy(RewardMileageNoticeBucket, StringComparer.OrdinalIgnoreCase))
        {
            var existing = notices.OfType<JsonObject>().FirstOrDefault(n =>
                SameRewardMileageOwner(RewardMarketingRules.Text(n, "memberId"), member.MemberId)
                && RewardMarketingRules.Text(n, "bucket") == group.Key
                && !RewardMarketingRules.Flag(n, "memberDeleted", false));
            if (existing is not null)
            {
                // A notice the client has already seen is left frozen, even if its lots have
                // changed.
                if (RewardMarketingRules.Text(existing, "clientNotifiedAtUtc").Length > 0) continue;
                var existingId = RewardMarketingRules.Text(existing, "id");
                var existingGrants = group.ToList();
                var refreshed = BuildRewardMileageExpiryNotice(existingId, member, existingGrants);
                if (refreshed is null) continue;
                // Grant ids are sorted ordinally, so the comparison below ignores grant order.
                var grantIds = new JsonArray(existingGrants.Select(g => g.GrantId).Order(StringComparer.Ordinal)
                    .Select(grantId => (JsonNode)grantId).ToArray());
                // If amount, expiry and grant set all match, nothing is written and changed stays
                // false.
                if (RewardMarketingRules.Number(existing, "amount", 0) == refreshed.Amount
                    && RewardMarketingRules.Text(existing, "expiresAtUtc") == refreshed.ExpiresAtUtc.ToString("O")
                    && JsonNode.DeepEquals(existing["grantIds"], grantIds)) continue;
                existing["amount"] = refreshed.Amount;
                existing["expiresAtUtc"] = refreshed.ExpiresAtUtc.ToString("O");
                existing["grantIds"] = grantIds;
                // The linked outbox message is rewritten only while it is still "queued" or
                // "sending". Entries already delivered keep their text.
                var linked = RewardMarketingRules.Array(state, "deliveryOutbox")
                    .FirstOrDefault(o => RewardMarketingRules.Text(o, "eventId") == existingId) as JsonObject;
                if (linked is not null
                    && RewardMarketingRules.Text(linked, "status") is "queued" or "sending")
                {
                    linked["title"] = refreshed.Title;
                    linked["body"] = refreshed.Body;
                    linked["expiresAtUtc"] = refreshed.ExpiresAtUtc.ToString("O");
                }
                changed = true;
                continue;
            }
            // The member's retired cutoff, or an empty string if there is none, becomes part of
            // the hashed event id. The member id is uppercased, so casing does not change the id.
            var retiredCutoff = state["retiredMemberCutoffs"]?[member.MemberId.ToUpperInvariant()]?.ToString() ?? "";
            var eventId = "expiry:" + RewardMarketingRules.Id(
                member.MemberId.ToUpperInvariant() + "|" + group.Key + "|" + retiredCutoff);
            var current = group.ToList();
            var notice = BuildRewardMileageExpiryNotice(eventId, member, current);
            // If the outbox enqueue refuses the event, no notice is recorded, and a later run will
            // try again.
            if (notice is null
                || !RewardMarketingDelivery.Enqueue(state, eventId, member.MemberId,
                    notice.Title, notice.Body, nowUtc, notice.ExpiresAtUtc, "mileage-expiring")) continue;
            notices.Add(new JsonObject
            {
                ["id"] = eventId,
                ["memberId"] = member.MemberId,
                ["at"] = nowUtc.ToString("O"),
                ["bucket"] = group.Key,
                ["expiresAtUtc"] = notice.ExpiresAtUtc.ToString("O"),
                ["amount"] = notice.Amount,
                ["grantIds"] = new JsonArray(current.Select(g => (JsonNode)g.GrantId).ToArray()),
            });
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Suppression is recalculated for each of the member's notices. A flag is written only when
    /// its value actually changes.
    /// </summary>
    private static bool ReconcileRewardMileageNoticeSuppression(
        JsonObject state,
        MemberProfileSnapshot member,
        IReadOnlyList<MemberMileageGrantSnapshot> grants,
        DateTime nowUtc)
    {
        var changed = false;
        foreach (var notice in RewardMarketingRules.Array(state, "mileageExpiryNotices").OfType<JsonObject>()
            .Where(n => SameRewardMileageOwner(RewardMarketingRules.Text(n, "memberId"), member.MemberId)))
        {
            // Example: a notice for a date bucket where every lot has been spent has no matching
            // lot left. That notice becomes suppressed.
            var shouldSuppress = !RewardMarketingRules.IsGrantEligible(member) || member.MileageBalance <= 0
                || !grants.Any(grant => IsRewardMileageNoticeLot(grant, RewardMarketingRules.Text(notice, "bucket"), nowUtc));
            if (RewardMarketingRules.Flag(notice, "suppressed", false) == shouldSuppress) continue;
            notice["suppressed"] = shouldSuppress;
            // A suppressed notice has its amount set to 0.
            if (shouldSuppress) notice["amount"] = 0;
            changed = true;
        }
        return changed;
    }

    private static RewardMileageExpiryNoticeSnapshot? BuildRewardMileageExpiryNotice(
        string eventId, MemberProfileSnapshot member, IReadOnlyList<MemberMileageGrantSnapshot> grants)
    {
        // Returns null when there are no lots, or when the capped amount is zero or less. No
        // notice is built in either case.
        if (grants.Count == 0) return null;
        var raw = grants.Sum(g => g.RemainingAmount);
        // The amount is the lots' remaining total capped by the balance. For example, lots of 300
        // and 200 with a balance of 400 give min(400, 500) = 400. A balance of -50 gives 0, which
        // returns null.
        var amount = (int)Math.Min(Math.Max(0, member.MileageBalance), raw);
        if (amount <= 0) return null;
        // The notice shows the earliest expiry among the lots.
        var expires = grants.Min(g => RewardMarketingRules.Utc(g.ExpiresAtUtc));
        return new RewardMileageExpiryNoticeSnapshot(
            eventId,
            member.MemberId,
            "마일리지 소멸 예정 안내",
            $"일반 마일리지 {amount:N0}P가 {RewardMarketingRules.Korean(expires):yyyy.MM.dd}에 소멸 예정입니다. 유효기간 전에 사용해 주세요.",
            amount,
            expires);
    }
    private static JsonArray RewardMileageArray(JsonObject state, string name)
    {
        // A missing or non-array value is replaced by an empty array attached to state. Items
        // added to the returned array therefore land in state.
        if (state[name] is not JsonArray) state[name] = new JsonArray();
        return (JsonArray)state[name]!;
    }

    private static bool SameRewardMileageOwner(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    // The Korean calendar date of the lot's expiry, the key notices are grouped by.
    private static string RewardMileageNoticeBucket(MemberMileageGrantSnapshot grant) =>
        RewardMarketingRules.Korean(RewardMarketingRules.Utc(grant.ExpiresAtUtc)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static bool IsRewardMileageNoticeLot(
        MemberMileageGrantSnapshot grant, string bucket, DateTime nowUtc)
    {
        // Lots with no remaining amount never qualify.
        if (grant.RemainingAmount <= 0) return false;
        var expires = RewardMarketingRules.Utc(grant.ExpiresAtUtc);
        // The window is exclusive at now and inclusive at 30 days. A lot expiring exactly 30 days
        // from now counts; one expiring at now does not.
        return expires > nowUtc && expires <= nowUtc.AddDays(30)
            && RewardMarketingRules.Korean(expires).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == bucket;
    }

    /// <summary>
    /// Builds a fingerprint of the inputs that drive mileage policy. It covers the policy JSON, the
    /// retired cutoffs and the last-saved meta stamps, hashed through RewardMarketingRules.Id.
    /// </summary>
    private string ReadRewardMileagePolicyInputVersion(
        NpgsqlConnection connection, NpgsqlTransaction transaction, JsonObject state)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT meta_key, meta_value FROM meta WHERE meta_key = ANY(@keys) ORDER BY meta_key;";
        // The time-coupon stamp is included only when _rewardMileageWatchTimeCouponChanges is set.
        command.Parameters.AddWithValue("keys", _rewardMileageWatchTimeCouponChanges
            ? new[]
            {
                LastMembersSavedKey, LastMemberMileageGrantsSavedKey,
                LastTimeCouponsSavedKey,
            }
            : new[] { LastMembersSavedKey, LastMemberMileageGrantsSavedKey });
        // Absent policy or cutoff nodes add empty strings, which keeps the positions of the later
        // meta values stable.
        var values = new List<string>(2)
        {
            state["policy"]?.ToJsonString() ?? "",
            state["retiredMemberCutoffs"]?.ToJsonString() ?? "",
        };
        using var reader = command.ExecuteReader();
        // Rows come back ordered by meta_key, so the joined string and its hash do not depend on
        // query order. A missing meta row is simply left out.
        while (reader.Read())
            values.Add(reader.GetString(0) + "=" + reader.GetString(1));
        return RewardMarketingRules.Id(string.Join("|", values));
    }
}
