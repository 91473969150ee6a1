/*
 * Serves a member's reward data and performs reward writes. The read methods gather orders,
 * mileage logs, grants and coupons and pass them to projection helpers. The claim and exchange
 * writes run inside MutateRewardMarketing callbacks; each callback gets the connection,
 * transaction, encryption key and current state JSON and returns the state to keep. A claim takes
 * the member lock, re-checks the credential revision and stores idempotency fields on a log entry.
 * Separately, a bounded background pass compacts old game-detail payloads one row at a time,
 * rotating over three tables. Each compacted row gets a retention marker, and markers whose rows
 * are gone are swept in pages.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Orders are loaded for the member with no date filter, but mileage operation logs are limited
    /// to the month window and then filtered here to this member, ignoring case.
    /// </summary>
    public CustomerRewardHistory ProjectCustomerRewardHistory(
        JsonObject state, MemberProfileSnapshot member, DateTime nowUtc,
        string? month, string? kind, string? cursor)
    {
        var start = CustomerRewardProjection.MonthStart(month, nowUtc);
        var orders = QueryProductOrderHistory(orderedByMemberId: member.MemberId).Orders ?? [];
        // Each window bound is shifted back nine hours before being marked UTC, so the month start
        // is read as a UTC+9 wall-clock time. A month that begins at local midnight therefore
        // starts at 15:00 UTC on the previous day.
        var mileageLogs = LoadOperationLogsForRange(
            DateTime.SpecifyKind(start.AddHours(-9), DateTimeKind.Utc),
            DateTime.SpecifyKind(start.AddMonths(1).AddHours(-9), DateTimeKind.Utc), "",
            ["mileage"])
            .Where(l => string.Equals(l.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase)).ToArray();
        return CustomerRewardProjection.History(
            state, member, LoadCustomerRewardMileageGrants(member.MemberId),
            LoadCustomerProductMileageLedger(member.MemberId), nowUtc,
            GetCurrentEncryptionKey(), month, kind, cursor, orders, mileageLogs);
    }
    /// <summary>
    /// Passes true to LoadRewardDiscountCoupons, while the active count below passes false, so the
    /// two sets of discount coupons can differ.
    /// </summary>
    public CustomerRewardCoupons ProjectCustomerRewardCoupons(
        string memberId, DateTime nowUtc, string? state = null, string? cursor = null) =>
        CustomerRewardProjection.Coupons(memberId, LoadCustomerEventCouponPayoutHistory(memberId),
            QueryProductOrderHistory(orderedByMemberId: memberId).Orders ?? [],
            LoadRewardDiscountCoupons(memberId, nowUtc, true),
            nowUtc, GetCurrentEncryptionKey(), state, cursor);
    /// <summary>
    /// The count is the usable coupons built from payout history, with no cap (int.MaxValue), plus
    /// the number of discount coupons loaded with the false flag.
    /// </summary>
    public int CountCustomerRewardActiveCoupons(string memberId, DateTime nowUtc) =>
        ClientMarketingEventEvaluator.BuildProductCouponsFromPayoutHistory(
            memberId, LoadCustomerEventCouponPayoutHistory(memberId),
            QueryProductOrderHistory(orderedByMemberId: memberId).Orders ?? [], int.MaxValue)
                .Count(c => c.IsUsable)
            + LoadRewardDiscountCoupons(memberId, nowUtc, false).Count;
    /// <summary>
    /// Referral progress comes only from the "trustedLinks" operational state plus the encryption
    /// key.
    /// </summary>
    public CustomerRewardReferralProgress ProjectCustomerRewardReferrals(
        string memberId, DateTime nowUtc) =>
        CustomerRewardProjection.Referrals(
            LoadRewardMarketingOperationalState("trustedLinks"), memberId, nowUtc,
            GetCurrentEncryptionKey());

    /// <summary>
    /// The idempotency key must be a hyphenated 36-character GUID ("D" format). Any other form
    /// throws ArgumentException before any database work.
    /// </summary>
    private static void ValidateCustomerRewardWriteKey(string idempotencyKey)
    {
        if (!Guid.TryParseExact(idempotencyKey, "D", out _))
            throw new ArgumentException("요청 번호를 확인해 주세요.");
    }
    /// <summary>
    /// Any failed check throws a conflict: the member is not grant-eligible, must change password,
    /// is due for purge, or the sent revision differs from the current password revision. The
    /// revision is compared in fixed time, so a client holding a revision from before a password
    /// change must reconnect.
    /// </summary>
    private static void ValidateCustomerRewardWriteProof(
        MemberProfileSnapshot member, string revision, DateTime nowUtc)
    {
        if (!RewardMarketingRules.IsGrantEligible(member) ||
            member.RequiresPasswordChange ||
            MemberDeletionPolicy.IsPurgeDue(member, nowUtc) ||
            !SecurityTokenComparer.FixedTimeEquals(
                revision, MobileOwnerMemberPolicy.PasswordRevision(member)))
            throw new RewardMarketingConflictException("매장 회원을 다시 연결해 주세요.");
    }

    /// <summary>
    /// Returns the saved state and an outcome of notEligible, pendingApproval, granted or
    /// alreadyClaimed. A replayed request instead gets the stored appResult. The
    /// resolveAuthoritativeRequest callback builds the grant request from the state, the member and
    /// the matched campaign.
    /// </summary>
    public (
        JsonObject State,
        CustomerRewardClaimOutcome Outcome) ClaimCustomerReward(
        CustomerRewardClaimRequest proof,
        ProductCatalogSnapshot catalog,
        DateTime nowUtc,
        Func<JsonObject, MemberProfileSnapshot, JsonObject, JsonObject> resolveAuthoritativeRequest)
    {
        ValidateCustomerRewardWriteKey(proof.IdempotencyKey);
        // A claim key that is not exactly 64 hex digits returns notEligible and the member's
        // current state without taking a lock or writing anything.
        if (proof.ClaimKey is not { Length: 64 } ||
            !proof.ClaimKey.All(Uri.IsHexDigit))
            return (LoadCustomerRewardState(proof.VerifiedMemberId),
                new("notEligible", ""));
        // The callback overwrites this captured outcome, so after the mutation it holds whatever
        // the last callback run set.
        var outcome = new CustomerRewardClaimOutcome("notEligible", "");
        var result = MutateRewardMarketing(
            (connection, transaction, key, current) =>
        {
            // The member lock is taken before the member row is read, so concurrent claims or
            // exchanges for one member run one after another.
            AcquireFinalSettlementCommitLocks(
                connection, transaction,
                [CreateFinalSettlementOwnerLockKey("Member", proof.VerifiedMemberId)]);
            if (!TryLoadMemberForMileageTransactionUpdate(
                    connection, transaction, key, proof.VerifiedMemberId, out var member,
                    out _, out _, out _))
                throw new RewardMarketingConflictException("매장 회원을 다시 연결해 주세요.");
            ValidateCustomerRewardWriteProof(member, proof.CredentialRevision, nowUtc);
            // Replay check: a log for this member already tagged with this idempotency key.
            var owned = RewardMarketingRules.Array(current, "logs").FirstOrDefault(l =>
                SameProductMileageMember(RewardMarketingRules.Text(l, "memberId"), member.MemberId) &&
                RewardMarketingRules.Text(l, "appIdempotencyKey") == proof.IdempotencyKey);
            if (owned is not null)
            {
                // Reusing an idempotency key with a different claim key is a conflict. A matching
                // pair returns the stored outcome and unchanged state, without bumping the
                // revision.
                if (!SecurityTokenComparer.FixedTimeEquals(
                        RewardMarketingRules.Text(owned, "appClaimKey"), proof.ClaimKey))
                    throw new RewardMarketingConflictException("같은 요청 번호로 다른 보상을 받을 수 없습니다.");
                outcome = new(RewardMarketingRules.Text(owned, "appResult"),
                    RewardMarketingRules.Text(owned, "appRewardText"));
                return current;
            }
            // Any earlier log for this claim key with status done, wait or back counts as a prior
            // claim and blocks a second grant.
            var existing = RewardMarketingRules.Array(current, "logs").FirstOrDefault(l =>
                SameProductMileageMember(RewardMarketingRules.Text(l, "memberId"), member.MemberId) &&
                RewardMarketingRules.Text(l, "appClaimKey") == proof.ClaimKey &&
                RewardMarketingRules.Text(l, "status") is "done" or "wait" or "back");
            // The campaign is found by recomputing the claim key for each app-channel campaign and
            // comparing it in fixed time. The client never names a campaign directly.
            var campaign = RewardMarketingRules.Array(current, "campaigns")
                .OfType<JsonObject>().FirstOrDefault(c =>
                    RewardMarketingRules.Flag(c["channels"], "app") &&
                    SecurityTokenComparer.FixedTimeEquals(
                        CustomerRewardProjection.ClaimKey(key, member.MemberId, c, current, nowUtc),
                        proof.ClaimKey));
            // A grant happens only when there is no prior claim and the matched campaign is open
            // at nowUtc.
            JsonObject? request = existing is null && campaign is not null &&
                RewardMarketingRules.IsCampaignOpen(campaign, nowUtc)
                ? resolveAuthoritativeRequest(current, member, campaign) : null;
            // The reward text joins the campaign's rewards with " + ". When no campaign matches,
            // it falls back to the text stored on the earlier log.
            var rewardText = campaign is null ? RewardMarketingRules.Text(existing, "appRewardText")
                : string.Join(" + ", RewardMarketingRules.Array(campaign, "rewards")
                    .Select(RewardMarketingPublication.DescribeReward));
            if (request is not null)
            {
                // The grant returns new state, and the log it appended is then found by request id
                // and member. First throws if that log is missing.
                current = GrantRewardMarketingUnsafe(connection, transaction, key,
                    current, request, catalog, nowUtc, true);
                var grantedLog = RewardMarketingRules.Array(current, "logs").OfType<JsonObject>().First(l =>
                    RewardMarketingRules.Text(l, "requestId") == RewardMarketingRules.Text(request, "requestId") &&
                    SameProductMileageMember(RewardMarketingRules.Text(l, "memberId"), member.MemberId));
                outcome = new(RewardMarketingRules.Text(grantedLog, "status") == "wait" ? "pendingApproval" : "granted", rewardText);
                existing = grantedLog;
            }
            else
            {
                // With no grant, a receipt log with status "rej" is put at the head of logs. Its
                // id comes from the upper-cased member id and the idempotency key, so a retry
                // finds it through the replay check.
                outcome = new(existing is null ? "notEligible" :
                    RewardMarketingRules.Text(existing, "status") == "wait" ? "pendingApproval" : "alreadyClaimed", rewardText);
                var receipt = new JsonObject
                {
                    ["id"] = "acr" + RewardMarketingRules.Id(member.MemberId.ToUpperInvariant() + "|" + proof.IdempotencyKey),
                    ["memberId"] = member.MemberId,
                    ["at"] = nowUtc.ToString("O"),
                    ["status"] = "rej",
                    ["camp"] = "앱 보상 수령 확인",
                    ["note"] = "보상 수령 자격 확인",
                    ["rw"] = new JsonArray(),
                    ["appReceipt"] = true
                };
                RewardMarketingRules.Array(current, "logs").Insert(0, receipt);
                existing = receipt;
            }
            // The app fields go on whichever log stands for this claim: the new grant, the earlier
            // claim or the receipt. An earlier claim made with another idempotency key has its
            // appIdempotencyKey replaced by this one.
            existing["appClaimKey"] = proof.ClaimKey;
            existing["appIdempotencyKey"] = proof.IdempotencyKey;
            existing["appResult"] = outcome.Result;
            existing["appRewardText"] = outcome.RewardText;
            // A checked increment throws on overflow instead of wrapping the revision.
            current["revision"] = checked(RewardMarketingRules.Number(current, "revision") + 1);
            return current;
        });
        return (result, outcome);
    }

    /// <summary>
    /// Returns the state and the response that the mutation object recorded while it ran.
    /// </summary>
    public (
        JsonObject State,
        CustomerRewardExchangeResponse Response) ExchangeCustomerReward(
        CustomerRewardExchangeRequest proof, DateTime nowUtc)
    {
        ValidateCustomerRewardWriteKey(proof.IdempotencyKey);
        // The exchange runs as one mutation (CustomerRewardExchangeMutation.Apply), which records its response in the closure.
        var exchange = new CustomerRewardExchangeMutation { proof = proof, nowUtc = nowUtc, store = this };
        var result = MutateRewardMarketing(exchange.Apply);
        return (result, exchange.response);
    }

    /// <summary>
    /// Deducts units × points from the member's grants and issues a time coupon of units × minutes.
    /// It also records an exchange entry and an operation log. The grants list is changed in place,
    /// and the returned flag says whether any grant was reduced.
    /// </summary>
    private (MemberProfileSnapshot Member, bool Changed) ApplyRewardMileageExchange(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        JsonObject state, MemberProfileSnapshot member, List<MemberMileageGrantSnapshot> grants,
        long units, int points, int minutes, DateTime nowUtc, string exchangeId, string title)
    {
        // Checked casts throw on overflow. For example, 3 units at 1000 points per 60 minutes
        // deduct 3000 points and grant 180 minutes.
        var grantedMinutes = checked((int)(units * minutes));
        var deductedPoints = checked((int)(units * points));
        var memberId = member.MemberId;
        var at = nowUtc.ToString("O", CultureInfo.InvariantCulture);
        // The coupon id is "mt" plus the exchange id without its first two characters. An exchange
        // id shorter than two characters makes the slice throw.
        var couponId = "mt" + exchangeId[2..];
        var untracked = deductedPoints;
        var changed = false;
        var deductions = new JsonArray();
        // A grant qualifies if it belongs to this member, has a positive remaining amount, and has
        // not expired; MinValue means no expiry. Order is soonest expiry first, then grants with
        // no expiry, with creation time and grant id as ordinal tie-breaks. Indices are kept so
        // list entries can be replaced in place.
        var order = grants.Select((g, index) => (Grant: g, Index: index))
            .Where(p => RewardMileageGrantBelongsToCurrentMember(state, p.Grant) &&
                SameRewardMileageOwner(p.Grant.MemberId, memberId) &&
                p.Grant.RemainingAmount > 0 &&
                (RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc) == DateTime.MinValue ||
                 RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc) > nowUtc))
            .OrderBy(p => RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc) == DateTime.MinValue
                ? DateTime.MaxValue : RewardMarketingRules.Utc(p.Grant.ExpiresAtUtc))
            .ThenBy(p => p.Grant.CreatedAtUtc, StringComparer.Ordinal)
            .ThenBy(p => p.Grant.GrantId, StringComparer.Ordinal)
            .Select(p => p.Index)
            .ToArray();
        foreach (var index in order)
        {
            // Example: 3000 points over grants holding 1200 (soonest expiry) and 5000 takes 1200
            // from the first, then 1800 from the second. The loop stops once nothing is left to
            // take.
            var amount = Math.Min(untracked, grants[index].RemainingAmount);
            if (amount == 0) break;
            grants[index] = grants[index] with { RemainingAmount = grants[index].RemainingAmount - amount };
            deductions.Add(new JsonObject
            {
                ["grantId"] = grants[index].GrantId,
                ["amount"] = amount
            });
            untracked -= amount;
            changed = true;
        }
        // The balance drops by the full deduction even when grants covered less. The uncovered
        // part is saved as untrackedPoints.
        member = member with { MileageBalance = member.MileageBalance - deductedPoints };
        // The coupon starts at RewardMarketingRules.Korean(nowUtc) and expires 180 days later. Its
        // note shows the points spent, the minutes granted and the rate used.
        var coupon = new TimeCouponSnapshot(couponId, "Member", memberId, couponId, "Member", title,
            grantedMinutes, grantedMinutes, 0, "마일리지 교환",
            RewardMarketingRules.Korean(nowUtc).ToString("O"),
            RewardMarketingRules.Korean(nowUtc).AddDays(180).ToString("O"),
            $"{deductedPoints:N0}P → {grantedMinutes:N0}분 / {points:N0}P당 {minutes:N0}분",
            0, 0, 0, 0, "", null, null, false, "", "time-only", "", "", null, 0L, 0);
        // The coupon owner lock is taken before the upsert, and the saved-at meta marker is then
        // set to this exchange's time.
        AcquireTimeCouponOwnerLocks(connection, transaction, [coupon]);
        UpsertTimeCoupon(connection, transaction, coupon, key, false);
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, at);
        RewardMileageArray(state, "mileageExchanges").Add(new JsonObject
        {
            ["id"] = exchangeId,
            ["memberId"] = memberId,
            ["at"] = at,
            ["points"] = deductedPoints,
            ["minutes"] = grantedMinutes,
            ["exPoint"] = points,
            ["exMin"] = minutes,
            ["couponId"] = couponId,
            ["deductions"] = deductions,
            ["untrackedPoints"] = untracked
        });
        // The log stores the deducted points, the granted minutes and the new balance, keyed by
        // the exchange id.
        InsertOperationLog(connection, transaction, key, new OperationLogSnapshot(exchangeId, "mileage", "server", "-",
            memberId, member.MemberName, title,
            $"일반 마일리지 {deductedPoints:N0}P 차감 / 이용시간 {grantedMinutes:N0}분 지급 / 잔액 {member.MileageBalance:N0}P",
            deductedPoints, at));
        return (member, changed);
    }

    /// <summary>
    /// Does not wait: if another run holds the sync object, it returns all zeros at once. Work is
    /// capped by maxRecords clamped to 1–24, by three misses in a row, and by 500 ms.
    /// </summary>
    public GameDetailRetentionResult CompactExpiredGameDetails(
        DateTime utcNow, int maxRecords = 12)
    {
        using var workAllocations = WorkAllocationTelemetry.Measure(
            MeasuredWork.DetailRetention);
        if (!System.Threading.Monitor.TryEnter(_gameDetailRetentionSync))
            return new(0, 0, 0, 0, 0);
        try
        {
        EnsureCreated();
        var timer = Stopwatch.StartNew();
        var key = LoadOrCreateEncryptionKeyCached();
        var scanned = 0;
        var compacted = 0;
        var unverified = 0;
        var misses = 0;
        long before = 0, after = 0;
        using var connection = OpenConnection();
        while (scanned < Math.Clamp(maxRecords, 1, 24) &&
               misses < 3 && timer.ElapsedMilliseconds < 500)
        {
            // The table index is a round-robin counter shared across calls, cycling 0, 1, 2. The
            // modulo on the next line keeps the counter from growing.
            var game = _gameDetailRetentionNextGame++ % 3;
            _gameDetailRetentionNextGame %= 3;
            var table = GameDetailTable(game);
            string rowKey, payloadText; DateTime updatedAt;
            using (var select = connection.CreateCommand())
            {
                select.CommandTimeout = 2;
                // Picks one row that ended more than 40 days ago and whose marker is missing,
                // stale against the row's updated time, or from another summary version. The
                // newest ended row is taken first.
                select.CommandText =
                    "SELECT g.row_key, g.payload, g.updated_at_utc FROM " + table + " g\r\n" +
                    "LEFT JOIN game_detail_retention_state s ON s.game_kind = @game AND s.row_key = g.row_key\r\n" +
                    "WHERE g.ended_at_utc < @cutoff\r\n" +
                    "  AND (s.row_key IS NULL OR s.source_updated_at_utc <> g.updated_at_utc OR s.summary_version <> @version)\r\n" +
                    "ORDER BY g.ended_at_utc DESC, g.row_key DESC LIMIT 1;";
                // game_kind holds the table name, not the numeric index.
                select.Parameters.AddWithValue("game", table);
                select.Parameters.AddWithValue("version", 2);
                select.Parameters.AddWithValue("cutoff", NormalizeTimestampUtc(utcNow).AddDays(-40));
                using var reader = select.ExecuteReader();
                // A table with no candidate counts as a miss, and a found row resets the count.
                // Three misses in a row, one per table, end the loop.
                if (!reader.Read()) { misses++; continue; }
                misses = 0;
                rowKey = reader.GetString(0);
                payloadText = reader.GetString(1);
                updatedAt = reader.GetDateTime(2);
            }
            scanned++;
            // If decryption fails, saved is null and the row counts as unverified. The payload
            // stays as it is, but a marker with verified false is still written, so the row is
            // skipped until it changes.
            var plaintext = TryDecryptPayload(payloadText, key);
            var (saved, localData) = plaintext is null
                ? ((string?)null, false)
                : SummarizeStoredGameDetail(game, plaintext, utcNow);
            var verified = saved is not null;
            // Only a summary that differs from the plaintext is encrypted and written back.
            var changed = verified && saved != plaintext;
            var savedPayload = changed ? EncryptionServices.Encrypt(saved!, key) : payloadText;
            using var transaction = connection.BeginTransaction();
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandTimeout = 2;
            // Short lock and statement timeouts apply only inside this transaction.
            update.CommandText =
                "SET LOCAL lock_timeout = '100ms'; SET LOCAL statement_timeout = '1500ms';";
            update.ExecuteNonQuery();
            // Locks the row only if its payload and updated time are unchanged since the read. If
            // it is locked elsewhere or was modified, the transaction rolls back and the whole run
            // stops rather than moving to the next table.
            update.CommandText =
                "SELECT 1 FROM " + table + " WHERE row_key=@id AND payload=@original AND updated_at_utc=@updated FOR UPDATE SKIP LOCKED;";
            update.Parameters.AddWithValue("id", rowKey);
            update.Parameters.AddWithValue("original", payloadText);
            update.Parameters.AddWithValue("updated", updatedAt);
            if (update.ExecuteScalar() is null) { transaction.Rollback(); break; }
            if (changed)
            {
                // updated_at_utc is left unchanged, so the marker written next still matches the
                // row.
                update.CommandText =
                    "UPDATE " + table + " SET payload=@saved, has_local_game_data=@local WHERE row_key=@id;";
                update.Parameters.AddWithValue("saved", savedPayload);
                update.Parameters.AddWithValue("local", localData);
                update.ExecuteNonQuery();
            }
            // The marker records the source updated time and summary version 2, which excludes
            // this row from the candidate query until either one changes.
            update.CommandText =
                "INSERT INTO game_detail_retention_state(game_kind,row_key,source_updated_at_utc,summary_version,verified)\r\n" +
                "VALUES(@game,@id,@updated,@version,@verified)\r\n" +
                "ON CONFLICT(game_kind,row_key) DO UPDATE SET source_updated_at_utc=EXCLUDED.source_updated_at_utc,\r\n" +
                "    summary_version=EXCLUDED.summary_version,verified=EXCLUDED.verified;";
            update.Parameters.AddWithValue("game", table);
            update.Parameters.AddWithValue("version", 2);
            update.Parameters.AddWithValue("verified", verified);
            update.ExecuteNonQuery();
            transaction.Commit();
            if (changed)
            {
                compacted++;
                // Byte counts compare the UTF-8 size before and after, for compacted rows only.
                before += Encoding.UTF8.GetByteCount(plaintext!);
                after += Encoding.UTF8.GetByteCount(saved!);
            }
            if (!verified) unverified++;
        }
        // The cleanup sweep runs only when the loop ended on three misses.
        if (misses == 3)
        {
            CleanupGameDetailRetentionState(connection);
        }
        return new(scanned, compacted, unverified, before, after);
        }
        finally { System.Threading.Monitor.Exit(_gameDetailRetentionSync); }
    }

    /// <summary>
    /// Maps the rotation index to its table. Any other value throws.
    /// </summary>
    private static string GameDetailTable(int game) => game switch
    {
        0 => "riot_league_game_data",
        1 => "riot_valorant_game_data",
        2 => "pubg_game_data",
        _ => throw new ArgumentOutOfRangeException(nameof(game)),
    };

    /// <summary>
    /// Reads a page of up to 128 markers after a saved (game_kind, row_key) cursor and deletes
    /// those whose source row no longer exists. A full page moves the cursor to its last key; a
    /// shorter page resets the cursor so the next sweep starts over.
    /// </summary>
    private void CleanupGameDetailRetentionState(NpgsqlConnection connection)
    {
        var keys = new List<(string, string)>();
        using (var read = connection.CreateCommand())
        {
            read.CommandTimeout = 2;
            read.CommandText =
                "SELECT game_kind,row_key FROM game_detail_retention_state " +
                "WHERE (game_kind,row_key) > (@game,@row) ORDER BY game_kind,row_key LIMIT 128";
            read.Parameters.AddWithValue("game", _gameDetailCleanupGame);
            read.Parameters.AddWithValue("row", _gameDetailCleanupRow);
            using var reader = read.ExecuteReader();
            while (reader.Read()) keys.Add((reader.GetString(0), reader.GetString(1)));
        }
        // The table names come from this fixed list and are used both as the game_kind filter and
        // as the table checked for the row.
        foreach (var game in new[] { "riot_league_game_data",
                                     "riot_valorant_game_data", "pubg_game_data" })
        {
            var ids = keys.Where(r => r.Item1 == game).Select(r => r.Item2).ToArray();
            if (ids.Length == 0) continue;
            using var delete = connection.CreateCommand();
            delete.CommandTimeout = 2;
            delete.CommandText =
                "DELETE FROM game_detail_retention_state s WHERE game_kind=@game AND " +
                "row_key=ANY(@ids) AND NOT EXISTS (SELECT 1 FROM " + game + " g WHERE g.row_key=s.row_key)";
            delete.Parameters.AddWithValue("game", game);
            delete.Parameters.AddWithValue("ids", ids);
            delete.ExecuteNonQuery();
        }
        if (keys.Count >= 128)
        {
            (_gameDetailCleanupGame, _gameDetailCleanupRow) = keys[^1];
        }
        else
        {
            _gameDetailCleanupGame = "";
            _gameDetailCleanupRow = "";
        }
    }
}
