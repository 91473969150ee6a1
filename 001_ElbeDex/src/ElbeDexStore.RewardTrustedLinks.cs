/*
 * Builds reward-marketing observations from the trusted-link records in a JSON state, and retires
 * the reward data of deleted members inside a database transaction. Link records are replayed in
 * "at" order against a member snapshot. The first record holding a verified phone identity claims
 * it, and each kept record yields an app-install observation plus a referral observation when both
 * sides qualify. Retirement flags links and member documents, rejects waiting logs, drops
 * observations and records a per-member cutoff from the database clock. Pruning picks unretained
 * ids that still hold live data, and the policy runner serializes its checks under one lock and
 * caches what it committed.
 */
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    // Rebuild the link ledger from the committed canonical member identities so stale
    // client observations never survive a delete/recreate cycle.
    public static System.Text.Json.Nodes.JsonArray CreateRewardMarketingTrustedLinkObservations(
        System.Text.Json.Nodes.JsonObject state,
        IReadOnlyList<MemberProfileSnapshot> memberSnapshot)
    {
        // With no trusted links there is nothing to replay, so an empty array is returned before
        // the snapshot dictionary is built.
        if (RewardMarketingRules.Array(state, "trustedLinks").Count == 0)
        {
            return new System.Text.Json.Nodes.JsonArray();
        }

        // ToDictionary throws if two snapshots share a member id ignoring case, so the snapshot
        // must hold each member once.
        var members = memberSnapshot.ToDictionary(
            member => member.MemberId,
            member => member,
            StringComparer.OrdinalIgnoreCase);
        var observations = new System.Text.Json.Nodes.JsonArray();
        var seenIdentities = new HashSet<string>(StringComparer.Ordinal);
        // Sorting by the ordinal text of "at" makes the earliest record claim an identity. If two
        // records share one identity at "T01" and "T02", the "T01" record is kept and the "T02"
        // record is dropped as a duplicate.
        foreach (var source in RewardMarketingRules
            .Array(state, "trustedLinks")
            .OrderBy(link => RewardMarketingRules.Text(link, "at", ""), StringComparer.Ordinal))
        {
            var memberId = RewardMarketingRules.Text(source, "memberId", "");
            var identity = RewardMarketingRules.Text(source, "identity", "");
            // A record with no stored identity falls back to its member's verified-phone identity.
            // Unverified members or bad phone numbers give an empty identity, which never counts
            // as a duplicate.
            if (identity.Length == 0 && members.TryGetValue(memberId, out var linkedMember))
            {
                identity = RewardLinkIdentity(linkedMember);
            }
            // The identity is claimed before the skip checks below run. A record that is skipped
            // for being deleted or ineligible still blocks later records that carry the same
            // identity.
            var duplicateIdentity = identity.Length > 0 && !seenIdentities.Add(identity);
            // When this condition is false, the TryGetValue in the middle has succeeded, so member
            // is assigned for the code that follows.
            if (RewardMarketingRules.Flag(source, "legacyBaseline", false) ||
                RewardMarketingRules.Flag(source, "memberDeleted", false) ||
                RewardMarketingRules.Flag(source, "identityDuplicate", false) ||
                duplicateIdentity ||
                !members.TryGetValue(memberId, out var member) ||
                !RewardMarketingRules.IsGrantEligible(member))
            {
                continue;
            }
            // The same sourceId feeds both observation ids. Prefixes keep the app-install and
            // referral observations of one link distinct.
            var sourceId = RewardMarketingRules.Text(source, "sourceId", "");
            observations.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = "app-link:" + sourceId,
                ["type"] = "app_install",
                ["memberId"] = memberId,
                ["at"] = RewardMarketingRules.Text(source, "at", ""),
                ["verified"] = IsRewardMarketingVerified(member),
                ["seat"] = "-"
            });
            // A referral is credited to the referrer and names the linked member as referred. It
            // needs a live, eligible referrer and both members verified, so its "verified" field
            // is set to true.
            var referrer = RewardMarketingRules.Text(source, "referrerMemberId", "");
            if (referrer.Length > 0 &&
                !RewardMarketingRules.Flag(source, "referrerDeleted", false) &&
                members.TryGetValue(referrer, out var referrerMember) &&
                RewardMarketingRules.IsGrantEligible(referrerMember) &&
                IsRewardMarketingVerified(member) &&
                IsRewardMarketingVerified(referrerMember))
            {
                observations.Add(new System.Text.Json.Nodes.JsonObject
                {
                    ["id"] = "referral:" + sourceId,
                    ["type"] = "referral",
                    ["memberId"] = referrer,
                    ["referredMemberId"] = memberId,
                    ["at"] = RewardMarketingRules.Text(source, "at", ""),
                    ["verified"] = true,
                    ["seat"] = "-"
                });
            }
        }
        return observations;
    }

    private static bool SameRewardLinkMember(string first, string second)
    {
        // Member ids are compared ignoring case, the same way the member-id sets and dictionaries
        // in this file compare them.
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The identity is derived only from a verified member's contact.
    /// </summary>
    private static string RewardLinkIdentity(MemberProfileSnapshot member)
    {
        if (!IsRewardMarketingVerified(member))
        {
            return "";
        }
        // Only ASCII digits are kept. A contact of "(555) 010-2000" gives the 10 digits
        // "5550102000", which is accepted; fewer than 10 or more than 15 digits gives an empty
        // identity.
        var digits = new string((member.Contact ?? "").Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 10 || digits.Length > 15)
        {
            return "";
        }
        return RewardMarketingRules.Id("verified-phone:" + digits);
    }

    private static DateTime RewardLinkRegistrationUtc(string text)
    {
        // The text is parsed with the invariant culture and may have surrounding whitespace.
        // Unparsable text maps to DateTime.MinValue, so it sorts before every real time.
        if (!DateTime.TryParse(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
            out var timestamp))
        {
            return DateTime.MinValue;
        }
        // A time that carries a zone or offset parses as Utc or Local and is converted directly.
        if (timestamp.Kind is DateTimeKind.Utc or DateTimeKind.Local)
        {
            return timestamp.ToUniversalTime();
        }
        // A time with no zone is shifted back nine hours and marked UTC, so "10:00" becomes 01:00
        // UTC.
        return DateTime.SpecifyKind(timestamp.AddHours(-9), DateTimeKind.Utc);
    }

    private static void RemoveRewardMarketingLinkMember(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string memberId)
    {
        // State is read once and changed in memory by the retirement steps, then written at the
        // end. All database work shares the caller's transaction, so it commits or rolls back
        // together.
        var state = ReadRewardMarketing(connection, transaction, key);
        RetireRewardMarketingMembers(
            connection,
            transaction,
            key,
            state,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { memberId },
            RewardMarketingMemberRetirementUtc(connection, transaction));
        RetireRewardMileageExchangeCoupons(
            connection,
            transaction,
            key,
            state,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { memberId });
        RetireRewardMileageMemberGrants(
            connection,
            transaction,
            key,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { memberId });
        WriteRewardMarketing(connection, transaction, key, state, null);
    }
    private static DateTime RewardMarketingMemberRetirementUtc(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction)
    {
        // Marketing saves arrive as JSON and cannot be trusted as a monotonic clock source.
        // The database clock establishes a valid serialization boundary for this deletion.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // clock_timestamp() gives PostgreSQL's current wall-clock time rather than the transaction
        // start time.
        command.CommandText = "SELECT clock_timestamp();";
        return ((DateTime)command.ExecuteScalar()!).ToUniversalTime();
    }

    private static void RetireRewardMarketingMembers(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        System.Text.Json.Nodes.JsonObject state,
        IEnumerable<string> memberIds,
        DateTime atUtc)
    {
        // Empty ids are dropped and the rest are matched ignoring case. An input holding only
        // empty ids changes nothing, and the revision is not bumped.
        var retired = memberIds
            .Where(id => id.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (retired.Count == 0)
        {
            return;
        }
        // Chat messages tied to the retired members' grants are deleted before the JSON state is
        // changed.
        DeleteRetiredRewardGrantChatMessages(connection, transaction, key, retired);
        // The round-trip "O" format is the one text used for every completion, change and cutoff
        // time written in this call.
        var timestamp = atUtc.ToString("O");
        foreach (var link in RewardMarketingRules.Array(state, "trustedLinks")
            .OfType<System.Text.Json.Nodes.JsonObject>())
        {
            // Member and referrer roles are flagged separately. The observation builder above
            // skips links whose member is deleted and omits referrals whose referrer is deleted.
            if (retired.Contains(RewardMarketingRules.Text(link, "memberId", "")))
            {
                link["memberDeleted"] = true;
            }
            if (retired.Contains(RewardMarketingRules.Text(link, "referrerMemberId", "")))
            {
                link["referrerDeleted"] = true;
            }
        }
        // Every matching document in these four collections is flagged. Coupons are also revoked,
        // and only outbox items still queued or sending are canceled, so finished deliveries keep
        // their status.
        foreach (var name in new[]
        {
            "discountCoupons", "deliveryOutbox", "mileageExchanges", "mileageExpiryNotices"
        })
        {
            foreach (var document in RewardMarketingRules.Array(state, name)
                .OfType<System.Text.Json.Nodes.JsonObject>()
                .Where(document => retired.Contains(
                    RewardMarketingRules.Text(document, "memberId", ""))))
            {
                document["memberDeleted"] = true;
                if (name == "discountCoupons")
                {
                    document["revoked"] = true;
                }
                if (name == "deliveryOutbox" &&
                    RewardMarketingRules.Text(document, "status", "") is "queued" or "sending")
                {
                    document["status"] = "canceled";
                    document["completedAtUtc"] = timestamp;
                }
            }
        }
        // Only pending ("wait") logs are rejected with a fixed note, and their recovery markers
        // are removed. Logs that are already settled stay as they are.
        foreach (var log in RewardMarketingRules
            .Array(state, "logs")
            .OfType<System.Text.Json.Nodes.JsonObject>()
            .Where(log => retired.Contains(RewardMarketingRules.Text(log, "memberId", "")) &&
                RewardMarketingRules.Text(log, "status", "") == "wait"))
        {
            log["status"] = "rej";
            log["changedAtUtc"] = timestamp;
            log["note"] = "기존 회원이 삭제·교체되어 승인 대기 보상을 거절했습니다. 재생성된 회원에게 이전 보상을 지급할 수 없습니다.";
            log.Remove("recoveryRequired");
            log.Remove("recoverySourceId");
        }
        // Observations that reference a retired id in any of the three id fields are removed. The
        // rest are deep-cloned because a JsonNode can have only one parent, and it is still
        // attached to the old array.
        state["observations"] = new System.Text.Json.Nodes.JsonArray(RewardMarketingRules
            .Array(state, "observations")
            .Where(observation =>
                !retired.Contains(RewardMarketingRules.Text(observation, "memberId", "")) &&
                !retired.Contains(RewardMarketingRules.Text(observation, "referredMemberId", "")) &&
                !retired.Contains(RewardMarketingRules.Text(observation, "referrerMemberId", "")))
            .Select(observation => observation?.DeepClone())
            .ToArray());
        // The cutoff map is created when absent and put back into the state, so later reads always
        // find an object.
        var cutoffs = state["retiredMemberCutoffs"] as System.Text.Json.Nodes.JsonObject
            ?? new System.Text.Json.Nodes.JsonObject();
        state["retiredMemberCutoffs"] = cutoffs;
        foreach (var id in retired)
        {
            // Keep existing monotonic cutoffs so older records cannot be replayed with a
            // preserved future-dated timestamp.
            var normalizedId = id.ToUpperInvariant();
            // A cutoff only moves forward. Retiring an id again at an earlier atUtc leaves the
            // later stored cutoff in place.
            if (RewardMarketingRules.Utc(RewardMarketingRules.Text(cutoffs, normalizedId, "")) < atUtc)
            {
                cutoffs[normalizedId] = timestamp;
            }
        }
        // The revision is bumped once per call that retires at least one id.
        state["revision"] = RewardMarketingRules.Number(state, "revision", 0) + 1;
    }

    private static void PruneRewardMarketingLinkMembers(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IReadOnlySet<string> retained)
    {
        var state = ReadRewardMarketing(connection, transaction, key);
        // The retained set is copied into a case-insensitive set, so "abc" retains "ABC".
        var retainedIds = retained.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var mileageGrants = LoadMemberMileageGrants(connection, transaction, key);
        // Every member, referrer and referred id found in links, logs, observations and the four
        // member collections is gathered, except empty and retained ids.
        var removed = RewardMarketingRules
            .Array(state, "trustedLinks")
            .Concat(RewardMarketingRules.Array(state, "logs"))
            .Concat(RewardMarketingRules.Array(state, "observations"))
            .Concat(new[]
            {
                "discountCoupons", "deliveryOutbox", "mileageExchanges", "mileageExpiryNotices"
            }.SelectMany(name => RewardMarketingRules.Array(state, name)))
            .SelectMany(document => new[]
            {
                RewardMarketingRules.Text(document, "memberId", ""),
                RewardMarketingRules.Text(document, "referrerMemberId", ""),
                RewardMarketingRules.Text(document, "referredMemberId", "")
            })
            .Where(id => id.Length > 0 && !retainedIds.Contains(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Unretained owners of grants that still have a remaining amount are added as well. Fully
        // spent grants do not count.
        removed.UnionWith(mileageGrants
            .Where(grant => grant.RemainingAmount > 0 && !retainedIds.Contains(grant.MemberId))
            .Select(grant => grant.MemberId));
        if (removed.Count == 0)
        {
            return;
        }
        // The cutoff map may be missing; lookups on it then yield empty text, so every removed id
        // needs retirement.
        var cutoffs = state["retiredMemberCutoffs"];
        // A removed id with no cutoff has never been retired, so it is always included.
        var needsRetirement = removed.Where(id =>
        {
            var normalizedId = id.ToUpperInvariant();
            return RewardMarketingRules.Text(cutoffs, normalizedId, "").Length == 0;
        }).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only ids already known to be removed can be added, which keeps retained members out of
        // retirement.
        void MarkForRetirement(string memberId)
        {
            if (removed.Contains(memberId))
            {
                needsRetirement.Add(memberId);
            }
        }

        // An already retired id is retired again when it still holds live data: a remaining grant
        // balance, an unflagged link role, a pending or post-cutoff log, a surviving observation,
        // or an unflagged or unretired-coupon document.
        foreach (var grant in mileageGrants.Where(grant => grant.RemainingAmount > 0))
        {
            MarkForRetirement(grant.MemberId);
        }
        foreach (var link in RewardMarketingRules.Array(state, "trustedLinks"))
        {
            if (!RewardMarketingRules.Flag(link, "memberDeleted", false))
            {
                MarkForRetirement(RewardMarketingRules.Text(link, "memberId", ""));
            }
            if (!RewardMarketingRules.Flag(link, "referrerDeleted", false))
            {
                MarkForRetirement(RewardMarketingRules.Text(link, "referrerMemberId", ""));
            }
        }
        // A log dated after the member's cutoff was written after the last retirement and must be
        // rejected again.
        foreach (var log in RewardMarketingRules.Array(state, "logs"))
        {
            var memberId = RewardMarketingRules.Text(log, "memberId", "");
            if (RewardMarketingRules.Text(log, "status", "") == "wait" ||
                RewardMarketingRules.Utc(RewardMarketingRules.Text(log, "at", "")) >
                    RewardMarketingRules.Utc(RewardMarketingRules.Text(cutoffs, memberId.ToUpperInvariant(), "")))
            {
                MarkForRetirement(memberId);
            }
        }
        // Retirement removes all of a member's observations, so any that remain mean the
        // retirement did not cover them.
        foreach (var observation in RewardMarketingRules.Array(state, "observations"))
        {
            foreach (var field in new[] { "memberId", "referrerMemberId", "referredMemberId" })
            {
                MarkForRetirement(RewardMarketingRules.Text(observation, field, ""));
            }
        }
        foreach (var document in new[]
        {
            "discountCoupons", "deliveryOutbox", "mileageExchanges", "mileageExpiryNotices"
        }.SelectMany(name => RewardMarketingRules.Array(state, name)))
        {
            // A document already flagged as deleted still counts as live when it carries a
            // couponId but no couponRetiredAtUtc.
            if (!RewardMarketingRules.Flag(document, "memberDeleted", false) ||
                (RewardMarketingRules.Text(document, "couponId", "").Length > 0 &&
                RewardMarketingRules.Text(document, "couponRetiredAtUtc", "").Length == 0))
            {
                MarkForRetirement(RewardMarketingRules.Text(document, "memberId", ""));
            }
        }
        // When every removed id is already fully retired, the state is not written back.
        if (needsRetirement.Count == 0)
        {
            return;
        }
        RetireRewardMarketingMembers(
            connection,
            transaction,
            key,
            state,
            needsRetirement,
            RewardMarketingMemberRetirementUtc(connection, transaction));
        RetireRewardMileageExchangeCoupons(connection, transaction, key, state, needsRetirement);
        RetireRewardMileageMemberGrants(connection, transaction, key, needsRetirement);
        WriteRewardMarketing(connection, transaction, key, state, null);
    }

    private static MemberMileageGrantSnapshot? LoadRewardMarketingMileageGrantRow(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        string grantId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT payload FROM member_mileage_grants WHERE row_key = @rowKey;";
        command.Parameters.AddWithValue("rowKey", grantId);
        // A missing row makes ExecuteScalar return null and a NULL payload returns DBNull; in both
        // cases no string is received and the result is null.
        if (command.ExecuteScalar() is not string payload)
        {
            return null;
        }
        // The payload is decrypted with the given key before deserializing, so a wrong key fails
        // here.
        var grant = System.Text.Json.JsonSerializer.Deserialize<MemberMileageGrantSnapshot>(
            EncryptionServices.Decrypt(payload, key), SerializerOptions);
        if (grant is null)
        {
            return null;
        }
        var normalized = NormalizeMemberMileageGrant(grant);
        // The normalized grant id must equal the row key. A mismatch throws InvalidDataException
        // instead of returning the grant under another key.
        if (!string.Equals(normalized.GrantId, grantId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("마일리지 지급 행의 번호가 내용과 일치하지 않습니다. 데이터를 확인해 주세요.");
        }
        return normalized;
    }

    // Grant rows are relational so policy work can query owners/expiry directly. Empty grants
    // are deletion tombstones and must be written in the same transaction as the state change.
    private static void SaveRewardMarketingMileageGrantRows(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        IEnumerable<MemberMileageGrantSnapshot> grants)
    {
        // One timestamp is used for every row written in the call.
        var updatedAtUtc = DateTime.UtcNow;
        // Each command is built once and reused; its parameters are cleared before each row.
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            "INSERT INTO member_mileage_grants (row_key, member_id, expires_at_utc, payload, updated_at_utc)\r\n" +
            "VALUES (@rowKey, @memberId, @expiresAtUtc, @payload, @updatedAtUtc)\r\n" +
            "ON CONFLICT (row_key) DO UPDATE\r\n" +
            "SET member_id = EXCLUDED.member_id,\r\n" +
            "    expires_at_utc = EXCLUDED.expires_at_utc,\r\n" +
            "    payload = EXCLUDED.payload,\r\n" +
            "    updated_at_utc = EXCLUDED.updated_at_utc;";
        using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = "DELETE FROM member_mileage_grants WHERE row_key = @rowKey;";
        foreach (var source in grants)
        {
            var grant = NormalizeMemberMileageGrant(source);
            // A normalized grant with no id, no owner or no positive original amount is treated as
            // a tombstone. The row is deleted by the source grant id, or by an empty key when that
            // id is null.
            if (string.IsNullOrWhiteSpace(grant.GrantId) ||
                string.IsNullOrWhiteSpace(grant.MemberId) ||
                grant.OriginalAmount <= 0)
            {
                delete.Parameters.Clear();
                delete.Parameters.AddWithValue("rowKey", source.GrantId ?? string.Empty);
                delete.ExecuteNonQuery();
                continue;
            }
            // An expiry that cannot be parsed is stored as SQL NULL rather than failing the row.
            object expiry = TryParseTimestampUtc(grant.ExpiresAtUtc, out var expiryUtc)
                ? expiryUtc
                : DBNull.Value;
            insert.Parameters.Clear();
            insert.Parameters.AddWithValue("rowKey", grant.GrantId);
            insert.Parameters.AddWithValue("memberId", grant.MemberId);
            insert.Parameters.AddWithValue("expiresAtUtc", expiry);
            // The full normalized grant is stored as encrypted JSON. Only the key, owner and
            // expiry columns are stored in plain form for querying.
            insert.Parameters.AddWithValue(
                "payload",
                EncryptionServices.Encrypt(
                    System.Text.Json.JsonSerializer.Serialize(grant, SerializerOptions),
                    key));
            insert.Parameters.AddWithValue("updatedAtUtc", updatedAtUtc);
            insert.ExecuteNonQuery();
        }
    }

    public bool IsRewardMileagePolicyWorkDue(System.Text.Json.Nodes.JsonObject state, DateTime nowUtc)
    {
        var policy = state["policy"];
        // With both exchange and expiry notices off, there is never policy work to do, and the
        // lock and database are not touched.
        if (!RewardMarketingRules.Flag(policy, "exchange", false) &&
            !RewardMarketingRules.Flag(policy, "notifyExpire", false))
        {
            return false;
        }
        lock (_rewardMileagePolicySync)
        {
            // Work is due when there has been no committed run, when the clock has moved behind
            // the last run, or when the next due time has passed.
            if (_rewardMileagePolicyInputVersion.Length == 0 ||
                nowUtc < _rewardMileagePolicyLastRunUtc ||
                nowUtc >= _rewardMileagePolicyNextDueUtc)
            {
                return true;
            }
            EnsureCreated();
            using var connection = OpenConnection();
            // Otherwise work is due only if the policy inputs now in the database differ from the
            // version committed by the last pass. This needs a fresh connection opened under the
            // lock.
            return _rewardMileagePolicyInputVersion !=
                ReadRewardMileagePolicyInputVersion(connection, null, state);
        }
    }

    public System.Text.Json.Nodes.JsonObject ProcessRewardMileagePolicy(DateTime nowUtc)
    {
        lock (_rewardMileagePolicySync)
        {
            // Reload under the per-store policy gate so scheduled ticks and explicit admin
            // runs never process the policy at the same time.
            var initial = LoadRewardMarketingOperationalState();
            // C# locks are reentrant, so this nested check can take the same gate again. When
            // nothing is due, the loaded state is returned unchanged.
            if (!IsRewardMileagePolicyWorkDue(initial, nowUtc))
            {
                return initial;
            }
            var committedVersion = "";
            var committedPolicy = "";
            var nextDue = DateTime.MaxValue;
            var watchTimeCouponChanges = false;
            // One pass of the policy runs inside the mutation (RewardMileagePolicyPass.Apply); it records the version,
            // policy, next due time and coupon watch it committed in the closure's fields.
            var pass = new RewardMileagePolicyPass
            {
                committedVersion = committedVersion,
                committedPolicy = committedPolicy,
                nextDue = nextDue,
                couponScope = new CouponScope { store = this, nowUtc = nowUtc }
            };
            // The coupon filter is bound to this scope's own method, so it uses the same store and
            // nowUtc as the pass.
            pass.couponScope.activeCouponFilter = pass.couponScope.IsActiveCoupon;
            // Only these three sections are passed to the mutation along with the pass.
            var processedState = MutateRewardMarketing(
                pass.Apply,
                sections: ["deliveryOutbox", "mileageExchanges", "mileageExpiryNotices"]);
            // The values committed by the pass are copied back from its fields. The cached run
            // markers below are updated only after MutateRewardMarketing returns, so a throwing
            // pass leaves the previous cache in place.
            committedVersion = pass.committedVersion;
            committedPolicy = pass.committedPolicy;
            nextDue = pass.nextDue;
            watchTimeCouponChanges = pass.watchTimeCouponChanges;
            _rewardMileagePolicyInputVersion = committedVersion;
            _rewardMileagePolicyConfiguration = committedPolicy;
            _rewardMileageWatchTimeCouponChanges = watchTimeCouponChanges;
            _rewardMileagePolicyLastRunUtc = nowUtc;
            _rewardMileagePolicyNextDueUtc = nextDue;
            return processedState;
        }
    }

    public RewardMileageExpiryNoticeSnapshot? LoadRewardMileageExpiryNotice(string eventId, DateTime nowUtc)
    {
        var state = LoadRewardMarketingOperationalState("mileageExpiryNotices");
        // Notices are served only while expiry notifications are enabled.
        if (!RewardMarketingRules.Flag(state["policy"], "notifyExpire", false))
        {
            return null;
        }
        // The first notice with a matching id that is not member-deleted is used.
        var notice = RewardMarketingRules.Array(state, "mileageExpiryNotices")
            .FirstOrDefault(n => RewardMarketingRules.Text(n, "id", "") == eventId &&
                !RewardMarketingRules.Flag(n, "memberDeleted", false));
        if (notice is null)
        {
            return null;
        }
        var memberId = RewardMarketingRules.Text(notice, "memberId", "");
        // A missing or ineligible member, or one with no positive balance, gets no notice.
        if (LoadMember(memberId) is not { } member ||
            !RewardMarketingRules.IsGrantEligible(member) ||
            member.MileageBalance <= 0)
        {
            return null;
        }
        EnsureCreated();
        var key = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        // Lots are narrowed to grants that belong to the current incarnation of the member and
        // match the notice's bucket at nowUtc, then the notice is built from them.
        var lots = LoadRewardMileageOwnerGrants(connection, key, new[] { memberId })
            .Where(grant => RewardMileageGrantBelongsToCurrentMember(state, grant) &&
                IsRewardMileageNoticeLot(
                    grant, RewardMarketingRules.Text(notice, "bucket", ""), nowUtc))
            .ToList();
        return BuildRewardMileageExpiryNotice(eventId, member, lots);
    }
}
