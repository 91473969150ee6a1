/*
 * Grants marketing rewards to members and records each grant as a log entry in a shared JSON
 * state, changes existing log entries, and saves reward observations. A grant runs inside the
 * caller's connection and transaction. It first returns early on a replayed request id, then
 * validates members and the campaign, locks and loads every member, and checks each one. Only then
 * does it add an entry per member, applying accounting at once unless approval is required. Log
 * changes go through MutateRewardMarketing. The observation saves open their own transaction, take
 * the reward lock, write only when something changed, and cache the committed journal digest for
 * the next comparison.
 */
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Mutates and returns the same state object. If a later member fails a check, entries already
    /// added for earlier members stay in state and their accounting calls have already run on the
    /// transaction. The revision is bumped only when entries are actually added.
    /// </summary>
    private JsonObject GrantRewardMarketingUnsafe(NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        JsonObject state, JsonObject request, ProductCatalogSnapshot catalog, DateTime nowUtc, bool automatic)
    {
        // The request id is the idempotency key, so an empty id after normalization is rejected
        // before anything is compared.
        var requestId = InputSecurity.NormalizeIdentifier(RewardMarketingRules.Text(request, "requestId"), MaxSeatShortTextLength);
        if (requestId.Length == 0)
            throw new ArgumentException("중복 지급 방지를 위한 요청 번호가 필요합니다.");
        // Works on a deep clone so the request is not altered. For direct grants the verification
        // fields are removed before hashing, so the fingerprint covers only the remaining fields.
        // For automatic grants the whole request is hashed.
        var clientFingerprintRequest = (JsonObject)request.DeepClone();
        if (!automatic)
            foreach (var verificationField in new[] { "sourceId", "sourceType", "contributingSourceIds", "attendanceBucket", "attendanceAtUtc" })
                clientFingerprintRequest.Remove(verificationField);
        var fingerprint = RewardMarketingRules.Id(clientFingerprintRequest.ToJsonString());
        // Request ids are matched by exact string comparison. A replay with a matching fingerprint
        // returns the state untouched, with no new entries and no revision bump. Any stored entry
        // with a different fingerprint makes it a conflict instead.
        var duplicateLogs = RewardMarketingRules.Array(state, "logs")
            .Where(log => RewardMarketingRules.Text(log, "requestId") == requestId)
            .ToList();
        if (duplicateLogs.Count > 0)
        {
            if (duplicateLogs.Any(log => RewardMarketingRules.Text(log, "fingerprint") != fingerprint))
                throw new RewardMarketingConflictException("같은 요청 번호가 다른 지급에 이미 사용되었습니다.");
            return state;
        }

        // Normalizes ids, removes duplicates ignoring case and sorts them. For example
        // ["b","A","a"] keeps "b" and "A", then sorts to ["A","b"]. This fixed order is the order
        // in which the time-reward locks and member loads below are taken.
        var memberIds = RewardMarketingRules.Array(request, "memberIds")
            .Select(node => InputSecurity.NormalizeMemberIdentifier(node?.ToString()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Both the range and the eligibility check apply to the deduplicated list, so 101 entries
        // containing a duplicate still pass the count.
        if (memberIds.Count is < 1 or > 100 || memberIds.Any(x => !MarketingParticipationPolicy.IsEligibleMemberId(x)))
            throw new ArgumentException("등록 회원을 1~100명 선택해 주세요.");
        var reason = InputSecurity.NormalizePlainText(RewardMarketingRules.Text(request, "reason"), 300, allowLineBreaks: false);
        if (reason.Length == 0)
            throw new ArgumentException("지급 사유를 입력해 주세요.");
        // A missing or non-array "rewards" value reaches NormalizeRewards as null.
        var rewards = RewardMarketingRules.NormalizeRewards(request["rewards"] as JsonArray);
        var campaignId = InputSecurity.NormalizeIdentifier(RewardMarketingRules.Text(request, "campaignId"), 100);
        var campaign = RewardMarketingRules.Array(state, "campaigns")
            .FirstOrDefault(c => RewardMarketingRules.Text(c, "id") == campaignId);
        // Direct grants must not name a campaign. Automatic grants need either the special id
        // "policy", which leaves campaign null, or a campaign that exists in state.
        if (!automatic && campaignId.Length > 0)
            throw new ArgumentException("직접 지급에는 자동 캠페인 번호를 지정할 수 없습니다.");
        if (automatic && campaignId != "policy" && campaign is null)
            throw new ArgumentException("캠페인을 찾을 수 없습니다.");
        var contributorSource = automatic ? RewardMarketingRules.Array(request, "contributingSourceIds") : null;
        // Only for automatic grants: keeps distinct strings that start with "order:" and are at
        // most 200 characters. For example ["order:7","order:7","x"] becomes ["order:7"]. Direct
        // grants store an empty array.
        var contributors = automatic
            ? new JsonArray(contributorSource!
                .Select(id => id?.ToString() ?? "")
                .Where(id => id.StartsWith("order:", StringComparison.Ordinal) && id.Length <= 200)
                .Distinct(StringComparer.Ordinal)
                .Select(id => JsonValue.Create(id)).ToArray())
            : new JsonArray();
        // Member-owner locks are taken only when some reward has type "time", and they are taken
        // before any member row is loaded.
        if (rewards.Any(r => RewardMarketingRules.Text(r, "type") == "time"))
            AcquireFinalSettlementCommitLocks(connection, transaction,
                memberIds.Select(id => CreateFinalSettlementOwnerLockKey("Member", id)));
        var members = new Dictionary<string, MemberProfileSnapshot>(StringComparer.OrdinalIgnoreCase);
        // Loads and locks every member before any per-member check or write, so an unknown member
        // aborts the grant before the state is touched.
        foreach (var memberId in memberIds)
        {
            if (!TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, memberId, out var lockedMember,
                    out _, out _, out _))
                throw new ArgumentException($"회원 {memberId}을 찾을 수 없습니다.");
            // The stored member id must correspond to the requested id under
            // SameProductMileageMember, or the grant is treated as a conflict.
            if (!SameProductMileageMember(lockedMember.MemberId, memberId))
                throw new RewardMarketingConflictException("저장된 회원 번호와 요청한 회원 번호가 일치하지 않습니다.");
            members.Add(memberId, lockedMember);
        }

        foreach (var memberId in memberIds)
        {
            var member = members[memberId];
            if (!RewardMarketingRules.IsGrantEligible(member))
                throw new ArgumentException("탈퇴 대기 또는 로그인 차단 회원에게 지급할 수 없습니다.");
            // For signup and app_install triggers, the safety flag certOnly (default true)
            // requires a verified member.
            if (automatic && RewardMarketingRules.Text(campaign?["trigger"], "type") is "signup" or "app_install" &&
                RewardMarketingRules.Flag(state["safety"], "certOnly", true) && !IsRewardMarketingVerified(member))
                throw new ArgumentException("가입·앱 최초 연동 보상은 본인인증 회원만 받을 수 있습니다.");
            DateTime? sourceAt = null;
            JsonNode? observation = null, link = null;
            if (automatic)
            {
                // The observation must match both the request sourceId and this exact member id.
                // Its time is used only if it parses to something other than DateTime.MinValue and
                // is not later than now.
                observation = RewardMarketingRules.Array(state, "observations").FirstOrDefault(o =>
                    RewardMarketingRules.Text(o, "id") == RewardMarketingRules.Text(request, "sourceId") &&
                    RewardMarketingRules.Text(o, "memberId") == memberId);
                var observationSourceAt = RewardMarketingRules.Utc(RewardMarketingRules.Text(observation, "at"));
                if (observationSourceAt != DateTime.MinValue && observationSourceAt <= nowUtc)
                    sourceAt = observationSourceAt;
                // App-install and referral campaigns also need a trusted link record, and the
                // link's time then replaces the observation time as sourceAt.
                if (campaign is not null && RewardMarketingRules.Text(campaign["trigger"], "type") is "app_install" or "referral")
                {
                    var linkPrefix = RewardMarketingRules.Text(campaign["trigger"], "type") == "app_install" ? "app-link:" : "referral:";
                    var sourceId = RewardMarketingRules.Text(request, "sourceId");
                    // The link matches when the prefix plus its sourceId equals the request
                    // sourceId. For example, record sourceId "abc" matches request "referral:abc".
                    // The member is compared without case to memberId for app links or to
                    // referrerMemberId for referrals.
                    link = RewardMarketingRules.Array(state, "trustedLinks").FirstOrDefault(record =>
                        $"{linkPrefix}{RewardMarketingRules.Text(record, "sourceId")}" == sourceId &&
                        string.Equals(RewardMarketingRules.Text(record, linkPrefix == "app-link:" ? "memberId" : "referrerMemberId"), memberId,
                            StringComparison.OrdinalIgnoreCase));
                    if (link is null || RewardMarketingRules.Flag(link, "memberDeleted") ||
                        RewardMarketingRules.Flag(link, "identityDuplicate") || RewardMarketingRules.Flag(link, "legacyBaseline") ||
                        (linkPrefix == "referral:" && RewardMarketingRules.Flag(link, "referrerDeleted")))
                        throw new ArgumentException("서버가 확인한 최초 앱 연동·추천 기록이 필요합니다.");
                    sourceAt = RewardMarketingRules.Utc(RewardMarketingRules.Text(link, "at"));
                    // The link time must fall between the campaign's activation time and now, both
                    // ends inclusive.
                    if (sourceAt < RewardMarketingRules.Utc(RewardMarketingRules.Text(campaign, "activatedAtUtc")) || sourceAt > nowUtc)
                        throw new ArgumentException("캠페인 활성화 이후 확인한 앱 연동·추천 기록만 보상할 수 있습니다.");
                }
            }
            if (automatic)
            {
                // Checks the retired-member cutoff for the granted member, the observation's
                // referred member and, for referrals, the link's member. Empty ids are dropped and
                // duplicates are removed ignoring case.
                foreach (var rewardMemberId in new[]
                         {
                             memberId,
                             RewardMarketingRules.Text(observation, "referredMemberId"),
                             RewardMarketingRules.Text(campaign?["trigger"], "type") == "referral"
                                 ? RewardMarketingRules.Text(link, "memberId")
                                 : "",
                         }.Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Cutoffs are keyed by the upper-cased id. A missing or unparsable cutoff
                    // yields DateTime.MinValue and the id is skipped.
                    var cutoff = RewardMarketingRules.Utc(state["retiredMemberCutoffs"]?[rewardMemberId.ToUpperInvariant()]?.ToString());
                    if (cutoff == DateTime.MinValue)
                        continue;
                    // With a cutoff present, the grant needs a source time strictly after it, and
                    // game wins also need a start time after it. The consent check below always
                    // uses the granted member's id.
                    if (sourceAt is not { } sourceOccurred || sourceOccurred <= cutoff ||
                        (RewardMarketingRules.Text(observation, "type") == "game_win" &&
                         RewardMarketingRules.Utc(RewardMarketingRules.Text(observation, "startedAtUtc")) <= cutoff))
                        throw new ArgumentException("삭제된 이전 회원의 기록으로 보상을 지급할 수 없습니다. 새 회원의 활동 기록이 필요합니다.");
                    if (RewardMarketingRules.Text(observation, "type") == "game_win" &&
                        !HasRewardMarketingGameConsentAfterMemberCutoff(connection, transaction, key, memberId, cutoff,
                            RewardMarketingRules.Utc(RewardMarketingRules.Text(observation, "startedAtUtc"))))
                        throw new ArgumentException("새 회원의 게임 이벤트 참여 동의가 필요합니다.");
                }
            }
            DateTime? attendanceAt = null;
            var attendanceBucket = "";
            // Attendance campaigns only. With no cutoff stored, the cutoff is DateTime.MinValue,
            // so any observation with a parseable time passes the time filter.
            if (automatic && RewardMarketingRules.Text(campaign?["trigger"], "type") == "attendance")
            {
                var cutoff = RewardMarketingRules.Utc(state["retiredMemberCutoffs"]?[memberId.ToUpperInvariant()]?.ToString());
                // Collects this member's observations made after the cutoff. Usage observations
                // must also have a session start after it, falling back to startedAtUtc when
                // sessionStartedAtUtc is absent.
                var usage = RewardMarketingRules.Array(state, "observations")
                    .Where(o => string.Equals(RewardMarketingRules.Text(o, "memberId"), memberId, StringComparison.OrdinalIgnoreCase) &&
                                RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at")) > cutoff &&
                                (RewardMarketingRules.Text(o, "type") != "usage" ||
                                 RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "sessionStartedAtUtc",
                                     RewardMarketingRules.Text(o, "startedAtUtc"))) > cutoff))
                    .ToArray();
                // Rejected unless the attendance helpers give a qualifying time other than
                // DateTime.MinValue and report the attendance dates as complete at that time.
                var qualifiedAt = RewardMarketingAttendance.QualifiedSourceAt(campaign, observation, usage, nowUtc);
                if (qualifiedAt == DateTime.MinValue ||
                    !RewardMarketingAttendance.IsComplete(campaign,
                        RewardMarketingAttendance.QualifiedDates(campaign, usage,
                            RewardMarketingRules.Utc(RewardMarketingRules.Text(observation, "at"))), qualifiedAt))
                    throw new ArgumentException("캠페인 활성화 이후 서버가 확인한 최소 이용 출석 기록이 필요합니다.");
                attendanceAt = qualifiedAt;
                attendanceBucket = RewardMarketingRules.AttendanceBucket(campaign, qualifiedAt);
                // Checks the candidate against this member's previous log entries, so streak days
                // already rewarded cannot count again.
                if (RewardMarketingAttendance.ReusesWeeklyStreakDates(campaign,
                        RewardMarketingRules.Array(state, "logs")
                            .Where(log => string.Equals(RewardMarketingRules.Text(log, "memberId"), memberId, StringComparison.OrdinalIgnoreCase)),
                        usage, qualifiedAt))
                    throw new RewardMarketingConflictException("이전 개근 보상 이후 새로운 연속 출석 일수를 채워야 합니다.");
                // One entry per campaign, member and bucket. An entry whose status is done, wait
                // or back blocks another grant for the same bucket.
                if (RewardMarketingRules.Array(state, "logs").Any(log =>
                        RewardMarketingRules.Text(log, "cid") == campaignId &&
                        string.Equals(RewardMarketingRules.Text(log, "memberId"), memberId, StringComparison.OrdinalIgnoreCase) &&
                        RewardMarketingRules.Text(log, "status") is "done" or "wait" or "back" &&
                        RewardMarketingStoredAttendanceBucket(state, campaign, log) == attendanceBucket))
                    throw new RewardMarketingConflictException(RewardMarketingRules.AttendanceMode(campaign) == "monthly"
                        ? "해당 월 개근 보상은 이미 지급·예약·회수 처리되었습니다."
                        : "해당 출석일의 연속 출석 보상은 이미 지급·예약·회수 처리되었습니다.");
            }
            // Identifier-level cutoffs are not a complete proof of distinct physical persons. Keep a
            // daily absolute cap so repeated same-source identifiers cannot create unbounded mileage.
            if (campaignId != "policy")
                RewardMarketingRules.ValidateDailyLimits(state, memberId, rewards, nowUtc);
            // The budget check runs only for automatic grants with a real campaign, and it is
            // given the attendance time when there is one, otherwise the source time.
            if (automatic && campaign is not null)
                ValidateRewardMarketingBudget(state, campaign, rewards, memberId, nowUtc, false,
                    attendanceAt ?? sourceAt);
            // The entry id is derived from the request id and member id, so it is the same for
            // every replay of the same pair.
            var entryId = "rwl" + RewardMarketingRules.Id(requestId + "|" + memberId);
            // Needs approval when the campaign's delivery is "approve", or when bigApprove
            // (default true) is on and the time rewards reach bigMin (default 180). For example,
            // time amounts of 100 and 90 sum to 190 and need approval.
            var needsApproval = RewardMarketingRules.Text(campaign, "delivery") == "approve" ||
                (RewardMarketingRules.Flag(state["safety"], "bigApprove", true) &&
                 rewards.Where(r => RewardMarketingRules.Text(r, "type") == "time").Sum(r => RewardMarketingRules.Number(r, "amount")) >=
                 RewardMarketingRules.Number(state["safety"], "bigMin", 180));
            var seat = RewardMarketingRules.Text(request, "seat", "-");
            // When multiAcc (default true) is on and a seat is given, any done or waiting entry
            // for another member at the same seat within the last hour forces approval. This
            // includes entries added earlier in this same loop.
            var sharedPc = RewardMarketingRules.Flag(state["safety"], "multiAcc", true) && seat != "-" &&
                RewardMarketingRules.Array(state, "logs").Any(log =>
                    RewardMarketingRules.Text(log, "seat") == seat &&
                    RewardMarketingRules.Text(log, "memberId") != memberId &&
                    RewardMarketingRules.Utc(RewardMarketingRules.Text(log, "at")) > nowUtc.AddHours(-1) &&
                    RewardMarketingRules.Text(log, "status") is "done" or "wait");
            needsApproval |= sharedPc;
            // The "mem" array snapshots the member's id, name and grade. "cid" is null for direct
            // grants, and the "camp" label then starts with a direct-grant prefix.
            var item = new JsonObject
            {
                ["id"] = entryId,
                ["at"] = nowUtc.ToString("O"),
                ["memberId"] = memberId,
                ["mem"] = new JsonArray(member.MemberId, member.MemberName, member.MembershipGrade),
                ["seat"] = seat,
                ["cid"] = campaignId.Length == 0 ? null : campaignId,
                ["camp"] = campaignId.Length == 0 ? $"직접 지급 · {reason}" : reason,
                ["rw"] = rewards.DeepClone(),
                ["status"] = needsApproval ? "wait" : "done",
                ["note"] = sharedPc ? "같은 PC에서 최근 여러 회원이 보상 수령: 승인 필요" : reason,
                ["requestId"] = requestId,
                ["fingerprint"] = fingerprint,
                ["sourceId"] = automatic ? RewardMarketingRules.Text(request, "sourceId") : "",
                ["sourceType"] = automatic ? RewardMarketingRules.Text(request, "sourceType") : "",
                ["contributingSourceIds"] = contributors.DeepClone(),
            };
            // The attendance time and bucket are stored so later duplicate-bucket checks can read
            // them from the log.
            if (attendanceAt is { } attendanceLogAt)
            {
                item["attendanceAtUtc"] = attendanceLogAt.ToString("O");
                item["attendanceBucket"] = attendanceBucket;
            }
            if (sourceAt is { } eligibleAt)
                item["eligibleAtUtc"] = eligibleAt.ToString("O");
            // Game details are copied only from verified game-win observations that carry an
            // official match id.
            if (automatic && RewardMarketingRules.Text(observation, "type") == "game_win" &&
                RewardMarketingRules.Flag(observation, "verified") &&
                RewardMarketingRules.Text(observation, "officialMatchId").Length > 0)
            {
                item["game"] = RewardMarketingRules.Text(observation, "game");
                item["officialMatchId"] = RewardMarketingRules.Text(observation, "officialMatchId");
            }
            // Entries that wait for approval get no effective time, no accounting and no delivery
            // here.
            if (!needsApproval)
                item["effectiveAtUtc"] = nowUtc.ToString("O");
            if (!needsApproval)
                ApplyRewardMarketingAccounting(connection, transaction, key, state, item, member, catalog, nowUtc);
            if (!needsApproval)
                RewardMarketingDelivery.EnqueueGrantedReward(state, item, campaign, nowUtc);
            // Inserted at the front, so logs are kept newest first, and later members in this loop
            // already see this entry.
            state["logs"]!.AsArray().Insert(0, item);
        }

        // Bumped once per grant no matter how many members were rewarded.
        state["revision"] = RewardMarketingRules.Number(state, "revision") + 1;
        return state;
    }

    /// <summary>
    /// Applies the operation through ChangeLog and normalizes the result. For a retract that needs
    /// a mileage recall, the log is looked up by id; a missing log leaves mileage and delivery
    /// unchanged.
    /// </summary>
    public JsonObject ChangeRewardMarketingLog(string id, string operation, ProductCatalogSnapshot catalog, DateTime nowUtc) =>
        MutateRewardMarketing((connection, transaction, key, state) =>
        {
            var normalized = RewardMarketingRules.NormalizeLogChangeResult(operation, id,
                RewardMarketingRules.ChangeLog(state, operation, id, nowUtc));
            if (operation == "retract" && normalized["needsMileageRecall"]?.GetValue<bool>() == true)
            {
                var original = RewardMarketingRules.Array(state, "logs")
                    .FirstOrDefault(log => RewardMarketingRules.Text(log, "id") == id);
                if (original is not null)
                {
                    ApplyRewardMarketingRetractionMileage(connection, transaction, key, state, original, catalog, nowUtc);
                    RewardMarketingDelivery.MarkRetracted(state, id, nowUtc);
                }
            }
            // The internal recall flag is removed so it never reaches the returned result.
            normalized.Remove("needsMileageRecall");
            return normalized;
        });

    /// <summary>
    /// Deep-copies the input so the caller's array is never attached to the stored state.
    /// </summary>
    public JsonObject SaveRewardMarketingObservations(JsonArray observations,
        bool establishCanonicalGameSources = false, DateTime? canonicalGameBaselineAtUtc = null) =>
        SaveRewardMarketingObservationsCore(observations, establishCanonicalGameSources,
            canonicalGameBaselineAtUtc, copyInput: true);

    /// <summary>
    /// Commits a detached observer workset without copying it; the workset is not kept in the returned state.
    /// </summary>
    public void SaveRewardMarketingObserverCheckpoint(JsonArray ownedObservations,
        bool establishCanonicalGameSources = false, DateTime? canonicalGameBaselineAtUtc = null)
    {
        // The workset is attached to state directly, and a JsonNode can have only one parent, so
        // an attached array is refused.
        ArgumentNullException.ThrowIfNull(ownedObservations);
        if (ownedObservations.Parent is not null)
            throw new ArgumentException("Observer workset must be detached.", nameof(ownedObservations));
        SaveRewardMarketingObservationsCore(ownedObservations, establishCanonicalGameSources,
            canonicalGameBaselineAtUtc, copyInput: false);
    }

    /// <summary>
    /// Opens its own connection and transaction and takes the reward lock before reading, so the
    /// comparison and the write see the same state.
    /// </summary>
    private JsonObject SaveRewardMarketingObservationsCore(JsonArray observations,
        bool establishCanonicalGameSources, DateTime? canonicalGameBaselineAtUtc, bool copyInput)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var key = GetCurrentEncryptionKey();
        // Whether the row-store meta key exists chooses the comparison method and the list passed
        // to ReadRewardMarketing.
        var rowStore = HasRewardHistoryMeta(connection, transaction, "rewardMarketing.state.v1.rows.v2");
        var state = ReadRewardMarketing(connection, transaction, key,
            rowStore ? Array.Empty<string>() : new[] { "observations" });
        var normalizedObservations = copyInput ? (JsonArray)observations.DeepClone() : observations;
        Dictionary<string, string>? preservedExternalHashes = null;
        Dictionary<string, (string Hash, long CiphertextBytes)>? preservedRowChanges = null;
        var observationDigest = rowStore ? ReadRewardObservationJournalDigest(connection, transaction) : null;
        // The stored hashes are trusted only when the journal digest equals the one this process
        // cached after its last commit. Otherwise the stored rows are compared in full.
        var storedDigestVerified = observationDigest is not null &&
            observationDigest == _rewardObservationVerifiedDigest;
        // Either row comparison also returns hashes that WriteRewardMarketing reuses. Without the
        // row store the whole observation array is compared with DeepEquals.
        var changed = rowStore
            ? !(storedDigestVerified
                ? RewardMarketingObservationsEqualStoredHashes(connection, transaction, key, normalizedObservations,
                    out preservedExternalHashes, out preservedRowChanges)
                : RewardMarketingObservationsEqualStoredRows(connection, transaction, key, normalizedObservations,
                    out preservedExternalHashes))
            : !JsonNode.DeepEquals(state["observations"], normalizedObservations);
        try
        {
            state["observations"] = normalizedObservations;
            // Sets the game source version to 1 once, with an optional baseline, and forces a
            // write even when the observations themselves are unchanged.
            if (establishCanonicalGameSources &&
                RewardMarketingRules.Number(state, "gameObservationSourceVersion") < 1)
            {
                state["gameObservationSourceVersion"] = 1;
                if (canonicalGameBaselineAtUtc is { } baseline)
                    state["gameObservationBaselineAtUtc"] = baseline.ToString("O");
                changed = true;
            }
            // Nothing is written when no change was found, and the existing digest is reused.
            if (changed)
                WriteRewardMarketing(connection, transaction, key, state,
                    preservedExternalHashes, preservedRowChanges);
            // Compute and pin the exact journal snapshot committed by this transaction. A storage
            // failure here aborts the observer checkpoint before anything is committed.
            var committedDigest = rowStore
                ? changed
                    ? ReadRewardObservationJournalDigest(connection, transaction)
                    : observationDigest
                : null;
            transaction.Commit();
            // The cached digest is replaced only after a successful commit, so a failed commit
            // keeps the old value and the next save compares rows in full.
            if (rowStore)
                _rewardObservationVerifiedDigest = committedDigest;
            return state;
        }
        finally
        {
            // The caller still owns the built workset. Never leave a borrowed JsonNode attached
            // to this temporary process-cache container if validation or storage throws.
            if (!copyInput && ReferenceEquals(state["observations"], normalizedObservations))
                state.Remove("observations");
        }
    }
}
