/*
 * Manages a reward-marketing push outbox and app-link records kept as sections of one encrypted
 * JSON state document in PostgreSQL. Enqueue adds claimable-reward rows for eligible members while
 * an open app/push campaign exists. Claim marks at most one due row as sending. The current-check
 * re-reads that row before the push goes out, and Finish records the result. Rows move between
 * "queued", "sending" and the terminal statuses through these calls, so callers are expected to
 * follow that order. Separately, RecordCustomerRewardLink appends verified app-join facts to
 * "trustedLinks", which the last method turns into observations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex
{
    public sealed partial class ElbeDexStore
    {
        /// <summary>
        /// Runs the whole enqueue as one transaction: it reads the state, returns early when no
        /// campaign can send, lets the delivery helper add rows per member, and writes only when
        /// something changed.
        /// </summary>
        public void EnqueueClaimableRewardMarketingDeliveries(
            IReadOnlyList<MemberProfileSnapshot> members,
            DateTime nowUtc,
            IReadOnlyDictionary<string, DateTime> gameConsentCutoffs,
            JsonArray? committedObservations = null)
        {
            EnsureCreated();
            var changed = false;
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // The lock is requested before any state is read, so the read-modify-write below
            // happens after it is held.
            AcquireRewardMarketingTransactionLock(connection, transaction);
            var key = GetCurrentEncryptionKey();
            // Caller-supplied observations are used only when the v2 row metadata exists and the
            // stored journal digest still equals the verified digest. Otherwise they are dropped
            // and observations are read from the store instead.
            if (committedObservations is not null &&
                (!HasRewardHistoryMeta(connection, transaction, "rewardMarketing.state.v1.rows.v2") ||
                 _rewardObservationVerifiedDigest is null ||
                 ReadRewardObservationJournalDigest(connection, transaction) != _rewardObservationVerifiedDigest))
            {
                committedObservations = null;
            }

            // When trusted committed observations remain, the "observations" section is not
            // loaded, because the lookup below uses the caller's array instead.
            var state = ReadRewardMarketing(
                connection,
                transaction,
                key,
                committedObservations is null
                    ? ["observations", "logs", "deliveryOutbox"]
                    : ["logs", "deliveryOutbox"]);
            // The only campaigns that count have both the "app" channel flag and the "push" notify
            // flag true, with missing flags read as false, and are open at nowUtc. Without one,
            // the transaction commits with nothing written.
            if (!RewardMarketingRules.Array(state, "campaigns")
                .OfType<JsonObject>()
                .Any(campaign => RewardMarketingRules.Flag(campaign["channels"], "app", false) &&
                                 RewardMarketingRules.Flag(campaign["notify"], "push", false) &&
                                 RewardMarketingRules.IsCampaignOpen(campaign, nowUtc)))
            {
                transaction.Commit();
                return;
            }

            // A missing outbox starts the run as changed, so the empty array created below is
            // persisted even if no row is added.
            changed = state["deliveryOutbox"] is not JsonArray;
            // Preserve every completed receipt because the sender excludes those
            // event IDs before it drains the oldest sending/queued row. Do not
            // rotate, AsEnumerable(), or replace deliveryOutbox here.
            var additionalObservationsByMember = (committedObservations ??
                RewardMarketingRules.Array(state, "observations"))
                .OfType<JsonObject>()
                .ToLookup(
                observation => RewardMarketingRules.Text(observation, "memberId", ""),
                StringComparer.OrdinalIgnoreCase);
            // Both lookups match member IDs case-insensitively, and indexing a lookup with an
            // unknown key yields an empty sequence, so members without history pass empty
            // collections.
            var existingLogsByMember = RewardMarketingRules.Array(state, "logs")
                .OfType<JsonObject>()
                .ToLookup(
                    log => RewardMarketingRules.Text(log, "memberId", ""),
                    StringComparer.OrdinalIgnoreCase);
            if (state["deliveryOutbox"] is not JsonArray)
                state["deliveryOutbox"] = new JsonArray();
            // Existing event IDs are collected with ordinal comparison and handed to the helper
            // together with the state it appends to.
            var deliveryEventIds = RewardMarketingRules.Array(state, "deliveryOutbox")
                .Select(row => RewardMarketingRules.Text(row, "eventId", ""))
                .ToHashSet(StringComparer.Ordinal);
            foreach (var member in members
                         .Where(RewardMarketingRules.IsGrantEligible))
            {
                // Because `|=` does not short-circuit, every eligible member is processed even
                // after an earlier one caused a change. Members with no consent-cutoff entry pass
                // null.
                changed |= RewardMarketingDelivery.EnqueueClaimableRewardsFromHistories(
                    state,
                    member,
                    nowUtc,
                    key,
                    gameConsentCutoffs.TryGetValue(member.MemberId, out var consentCutoff)
                        ? consentCutoff
                        : null,
                    additionalObservationsByMember[member.MemberId],
                    existingLogsByMember[member.MemberId],
                    deliveryEventIds) > 0;
            }

            if (changed)
            {
                // Observations and logs are removed from the in-memory document before the write,
                // so they are not passed to WriteRewardMarketing as part of this state.
                state.Remove("observations");
                state.Remove("logs");

                WriteRewardMarketing(
                    connection,
                    transaction,
                    key,
                    state);
            }

            transaction.Commit();
        }

        /// <summary>
        /// Returns the single delivery to send now, or null. The same pass also expires or cancels
        /// stale queued and sending rows.
        /// </summary>
        public RewardMarketingPendingDelivery? ClaimRewardMarketingDelivery(DateTime nowUtc)
        {
            // This check lets the method skip the transaction entirely when there is nothing
            // pending.
            if (!HasPendingRewardMarketingDeliveries()) return null;
            RewardMarketingPendingDelivery? result = null;
            MutateRewardMarketing((_, _, _, state) =>
            {
                // Rows are visited in array order, and "sending" rows are included, so a claim
                // that never finished becomes claimable again once its nextAttemptAtUtc passes.
                foreach (var row in RewardMarketingRules.Array(state, "deliveryOutbox")
                             .OfType<JsonObject>()
                             .Where(row => RewardMarketingRules.Text(row, "status", "") == "queued" ||
                                            RewardMarketingRules.Text(row, "status", "") == "sending"))
                {
                    var expires = RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "expiresAtUtc", ""));
                    var related = RewardMarketingRules.Text(row, "relatedLogId", "");
                    var log = related.Length == 0
                        ? null
                        : RewardMarketingRules.Array(state, "logs")
                            .FirstOrDefault(node => RewardMarketingRules.Text(node, "id", "") == related);
                    // A row with no related log is never invalidated. A row with a related log is
                    // canceled unless that log has status "done" and recoveryRequired is not set.
                    var invalidatedGrant = related.Length > 0 &&
                        (RewardMarketingRules.Text(log, "status", "") != "done" ||
                         RewardMarketingRules.Flag(log, "recoveryRequired", false));
                    if (expires <= nowUtc || invalidatedGrant)
                    {
                        // An unclaimed old day's payout is forfeited, not carried
                        // forward; canceled grants likewise must not be announced.
                        row["status"] = expires <= nowUtc ? "expired" : "canceled";
                        continue;
                    }
                    // Only the first due row is claimed, and only during daytime. The loop keeps
                    // running after that so later rows still get their expiry and cancel sweep.
                    if (result is null && RewardMarketingDelivery.IsDaytime(nowUtc) &&
                        RewardMarketingRules.Utc(RewardMarketingRules.Text(row, "nextAttemptAtUtc", "")) <= nowUtc)
                    {
                        var kind = RewardMarketingDelivery.PreparePendingKind(row);
                        // A row whose prepared kind is not recognized is canceled instead of
                        // claimed, so it is never retried.
                        if (!RewardMarketingDelivery.IsKnownKind(kind))
                        {
                            row["status"] = "canceled";
                            continue;
                        }
                        row["status"] = "sending";
                        row["attempts"] = RewardMarketingRules.Number(row, "attempts", 0) + 1;
                        row["lastAttemptAtUtc"] = nowUtc.ToString("O");
                        // This is a three-minute lease. A row claimed at 10:00 with attempts 0
                        // becomes sending with attempts 1, and it can be claimed again from 10:03
                        // if no finish arrives.
                        row["nextAttemptAtUtc"] = nowUtc.AddMinutes(3).ToString("O");
                        result = new RewardMarketingPendingDelivery(
                            RewardMarketingRules.Text(row, "eventId", ""),
                            RewardMarketingRules.Text(row, "requestId", ""),
                            RewardMarketingRules.Text(row, "memberId", ""),
                            RewardMarketingRules.Text(row, "title", ""),
                            RewardMarketingRules.Text(row, "body", ""),
                            related,
                            expires,
                            kind);
                    }
                }
                return state;
            }, skipUnchanged: true, ["deliveryOutbox", "logs"]);
            return result;
        }

        /// <summary>
        /// Records the outcome of a send attempt for one event ID. A missing receipt with neither
        /// canceled nor ambiguous set means retry later. Any other combination ends the row.
        /// </summary>
        public void FinishRewardMarketingDelivery(
            string eventId,
            DateTime nowUtc,
            CustomerPushSendResult? receipt = null,
            bool canceled = false,
            bool ambiguous = false,
            CustomerPushDeliveryReason reason = CustomerPushDeliveryReason.None)
        {
            MutateRewardMarketing((_, _, _, state) =>
            {
                var row = RewardMarketingRules.Array(state, "deliveryOutbox")
                    .OfType<JsonObject>()
                    .FirstOrDefault(item => RewardMarketingRules.Text(item, "eventId", "") == eventId);
                // Rows already in a terminal status are left as they are, so a repeated finish for
                // the same event ID changes nothing.
                if (row == null || (RewardMarketingRules.Text(row, "status", "") is not ("sending" or "queued")))
                    return state;
                // An explicit reason takes precedence. Otherwise the receipt's reason is used, or
                // an empty string when there is no receipt.
                row["lastReason"] = reason == CustomerPushDeliveryReason.None
                    ? receipt?.Reason ?? ""
                    : reason.ToString();
                if (receipt is null && !canceled && !ambiguous)
                {
                    row["status"] = "queued";
                    // The retry time comes from the attempt count stored at claim time, and the
                    // row returns to "queued".
                    row["nextAttemptAtUtc"] = RewardMarketingDelivery.RetryAt(
                            nowUtc,
                            RewardMarketingRules.Number(row, "attempts", 0))
                        .ToString("O");
                    return state;
                }
                // Precedence is canceled, then ambiguous, then any uncertain count, then any
                // accepted, then any failed, then "unavailable". For example, Accepted 2 and
                // Failed 1 with Uncertain 0 gives "sent". The receipt is non-null when this
                // reaches it, because a null receipt with both flags false already returned.
                row["status"] = canceled
                    ? "canceled"
                    : ambiguous
                        ? "uncertain"
                        : receipt!.Uncertain > 0
                            ? "uncertain"
                            : receipt.Accepted > 0
                                ? "sent"
                                : receipt.Failed > 0
                                    ? "failed"
                                    : "unavailable";
                row["completedAtUtc"] = nowUtc.ToString("O");
                if (receipt is not null)
                {
                    row["accepted"] = receipt.Accepted;
                    row["unavailable"] = receipt.Unavailable;
                    row["failed"] = receipt.Failed;
                    row["uncertain"] = receipt.Uncertain;
                }
                return state;
            }, skipUnchanged: true, ["deliveryOutbox"]);
        }

        /// <summary>
        /// Re-checks a claimed delivery just before sending. It answers false when the delivery
        /// expired, the member is gone or ineligible, the row is no longer "sending" for that
        /// member, or the kind differs.
        /// </summary>
        public bool IsRewardMarketingDeliveryCurrent(
            RewardMarketingPendingDelivery delivery,
            DateTime nowUtc)
        {
            if (delivery.ExpiresAtUtc <= nowUtc) return false;
            var member = LoadMember(delivery.MemberId);
            if (member is null || !RewardMarketingRules.IsGrantEligible(member)) return false;
            EnsureCreated();
            var key = GetCurrentEncryptionKey();
            using var connection = OpenConnection();
            // RepeatableRead keeps all of the reads below on one consistent snapshot.
            using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
            // Claim-time readiness needs only this member's compact root, rows,
            // campaigns, and consent metadata. Loading the whole observation/log
            // journal for one poll was O(N^2) across a member's pending outbox.
            var isClaimable = delivery.Kind == "reward-claimable";
            // Only this member's slice is read. The observations and logs sections are added only
            // for reward-claimable deliveries, which need them for the claimable check.
            var state = ReadRewardHistoryDocument(
                connection,
                transaction,
                key,
                RewardMarketingMetaKey,
                "reward",
                RewardMarketingRules.CreateState(),
                RewardHistorySections,
                isClaimable ? ["observations", "logs"] : [],
                member.MemberId);
            VerifyRewardHistorySectionCounts(
                connection,
                transaction,
                key,
                RewardMarketingMetaKey,
                "reward",
                isClaimable ? ["deliveryOutbox", "observations", "logs"] : ["deliveryOutbox", "logs"]);
            // The outbox row is fetched by its event ID rather than by loading the whole outbox.
            var row = ReadRewardHistoryIdentities(
                connection,
                transaction,
                key,
                "deliveryOutbox",
                [delivery.EventId]).FirstOrDefault(node =>
                RewardMarketingRules.Text(node, "eventId", "") == delivery.EventId);
            // The related log is read only for non-claimable deliveries that name one. Claimable
            // deliveries are judged from the loaded state instead.
            var log = isClaimable || delivery.RelatedLogId.Length == 0
                ? null
                : ReadRewardHistoryIdentities(
                    connection,
                    transaction,
                    key,
                    "logs",
                    [delivery.RelatedLogId])
                    .FirstOrDefault(node =>
                        RewardMarketingRules.Text(node, "id", "") == delivery.RelatedLogId);
            // All database reads are finished at this point, so the transaction commits before the
            // checks, which use only the loaded values and the consent history.
            transaction.Commit();
            // The member comparison ignores case, which matches how member IDs are looked up in
            // the enqueue step.
            if (row == null ||
                RewardMarketingRules.Text(row, "status", "") != "sending" ||
                !string.Equals(RewardMarketingRules.Text(row, "memberId", ""),
                    member.MemberId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!RewardMarketingDelivery.IsKnownKind(delivery.Kind) ||
                RewardMarketingRules.Text(row, "kind", "") != delivery.Kind) return false;
            if (isClaimable)
            {
                // The marketing cutoff is the latest ConsentedAtUtc among this member's granted,
                // unrevoked consent records. It is null when there is none, because Max over an
                // empty sequence of nullable values returns null.
                var marketingCutoff = (LoadMarketingPrivacyConsentHistory().Records ??
                        Array.Empty<MarketingPrivacyConsentRecordSnapshot>())
                    .Where(r => string.Equals(r.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) &&
                                r.Status == "granted" &&
                                string.IsNullOrWhiteSpace(r.RevokedAtUtc))
                    .Select(r => (DateTime?)RewardMarketingRules.Utc(r.ConsentedAtUtc))
                    .Max();
                return RewardMarketingDelivery.IsClaimableCurrent(state, row, member, nowUtc, key, marketingCutoff);
            }
            // A non-claimable delivery with no related log has nothing further to verify.
            if (delivery.RelatedLogId.Length == 0) return true;
            return RewardMarketingRules.Text(log, "status", "") == "done" &&
                   !RewardMarketingRules.Flag(log, "recoveryRequired", false);
        }

        /// <summary>
        /// Returns one outbox row by event ID, or null, read under a RepeatableRead snapshot
        /// without loading any extra sections.
        /// </summary>
        public JsonNode? LoadRewardMarketingDeliveryRow(string eventId)
        {
            EnsureCreated();
            var key = GetCurrentEncryptionKey();
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
            ReadRewardHistoryDocument(
                connection,
                transaction,
                key,
                RewardMarketingMetaKey,
                "reward",
                RewardMarketingRules.CreateState(),
                RewardHistorySections,
                []);
            // Only the outbox section's count is checked before the row is fetched by identity.
            VerifyRewardHistorySectionCounts(
                connection,
                transaction,
                key,
                RewardMarketingMetaKey,
                "reward",
                ["deliveryOutbox"]);
            var row = ReadRewardHistoryIdentities(
                connection,
                transaction,
                key,
                "deliveryOutbox",
                [eventId]).FirstOrDefault(node =>
                RewardMarketingRules.Text(node, "eventId", "") == eventId);
            transaction.Commit();
            return row;
        }

        /// <summary>
        /// Persist an account-linked app-join fact. Caller supplies only a verifier digest;
        /// the raw nonce remains in the web origin and never enters durable local candidate data.
        /// </summary>
        public CustomerStoreRewardLinkResult RecordCustomerRewardLink(
            CustomerStoreRewardLinkRequest request,
            DateTime nowUtc)
        {
            // The message below is returned unchanged unless a later branch replaces it.
            ArgumentNullException.ThrowIfNull(request);
            var recorded = false;
            var message = "앱 연동 기록을 확인했습니다. 활성 캠페인 보상은 잠시 후 확인할 수 있습니다.";
            MutateRewardMarketing((connection, transaction, key, state) =>
            {
                // SourceId must be exactly 64 hex characters. CredentialRevision must be 64
                // characters long but its content is not checked here. The other fields must be
                // non-null, and PreviousLinkedAtUtc may still be blank.
                if (request.SourceId is not { Length: 64 } ||
                    request.SourceId.Any(c => !Uri.IsHexDigit(c)) ||
                    request.CredentialRevision is not { Length: 64 } ||
                    request.VerifiedMemberId is null ||
                    request.ReferrerMemberId is null ||
                    request.PreviousLinkedAtUtc is null)
                {
                    throw new ArgumentException("앱 연동 확인 정보가 올바르지 않습니다.");
                }
                // Each ID must already be in normalized form apart from surrounding spaces. For
                // example, " abc " passes only if normalizing it yields "abc". The referrer may be
                // empty, but the member may not.
                var memberId = InputSecurity.NormalizeMemberIdentifier(request.VerifiedMemberId, 100, "");
                var referrerMemberId = InputSecurity.NormalizeMemberIdentifier(request.ReferrerMemberId, 100, "");
                // Reject any mobile-supplied non-canonical spelling instead of
                // partially normalizing it.
                if (memberId.Length == 0 || memberId != request.VerifiedMemberId.Trim() ||
                    referrerMemberId != request.ReferrerMemberId.Trim())
                    throw new ArgumentException("매장 회원 아이디를 확인해 주세요.");
                // Reload the member and referrer profiles inside this transaction
                // so a concurrent update cannot leave a stale snapshot.
                var referralMembers = new Dictionary<string, MemberProfileSnapshot>(StringComparer.OrdinalIgnoreCase);
                // Empty IDs are skipped, duplicates are removed ignoring case, and the IDs are
                // sorted, so two requests for the same pair load the members in the same order.
                foreach (var candidateId in new[] { memberId, referrerMemberId }.Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase))
                {
                    if (!TryLoadMemberForMileageTransactionUpdate(
                            connection,
                            transaction,
                            key,
                            candidateId,
                            out var candidate,
                            out _,
                            out _,
                            out _))
                    {
                        throw new ArgumentException(candidateId == memberId ? "매장 회원을 다시 연결해 주세요." : "추천인 매장 아이디를 확인해 주세요.");
                    }

                    referralMembers[candidateId] = candidate;
                }

                // memberId is always a key here, because it is non-empty and the loop either
                // loaded it or threw.
                var member = referralMembers[memberId];
                // The supplied credential revision must still match the member's
                // current password revision.
                if (!RewardMarketingRules.IsGrantEligible(member) || member.RequiresPasswordChange ||
                    !SecurityTokenComparer.FixedTimeEquals(
                        request.CredentialRevision,
                        MobileOwnerMemberPolicy.PasswordRevision(member)))
                {
                    throw new RewardMarketingConflictException("회원 인증 정보가 변경되었습니다. 매장 회원을 다시 연결해 주세요.");
                }
                // The links array is created on first use and stored back into the state.
                var links = state["trustedLinks"] as JsonArray ?? new JsonArray();
                state["trustedLinks"] = links;
                // Source IDs are stored in lower case, so a source ID already tied to a different
                // member is rejected whatever case is supplied.
                if (links.Any(node =>
                        RewardMarketingRules.Text(node, "sourceId", "") == request.SourceId.ToLowerInvariant() &&
                        !SameRewardLinkMember(RewardMarketingRules.Text(node, "memberId", ""), memberId)))
                    throw new RewardMarketingConflictException("다른 매장 회원에게 사용된 앱 연동 확인 번호입니다.");
                var existing = links.FirstOrDefault(node =>
                    SameRewardLinkMember(RewardMarketingRules.Text(node, "memberId", ""), memberId));
                // A member who already has a link makes the call idempotent: nothing is added and
                // no reward is recorded. Supplying a different non-empty referrer is still a
                // conflict.
                if (existing is not null)
                {
                    if (referrerMemberId.Length > 0 &&
                        !SameRewardLinkMember(RewardMarketingRules.Text(existing, "referrerMemberId", ""), referrerMemberId))
                        throw new RewardMarketingConflictException("최초 앱 연동의 추천인은 추가하거나 변경할 수 없습니다.");
                    message = "이미 기록된 앱 연동입니다. 재연결로 보상을 중복 지급하지 않습니다.";
                    return state;
                }

                var identity = RewardLinkIdentity(member);
                // Another link with the same identity still gets stored, but it is flagged as a
                // duplicate and recorded stays false.
                var duplicate = identity.Length > 0 && links.Any(node =>
                    RewardMarketingRules.Text(node, "identity", "") == identity);
                // A blank previous time means this is the first link now. A value that parses to
                // DateTime.MinValue or lies in the future is rejected below.
                var firstLinkedAtUtc = string.IsNullOrWhiteSpace(request.PreviousLinkedAtUtc)
                    ? nowUtc
                    : RewardMarketingRules.Utc(request.PreviousLinkedAtUtc);
                if (firstLinkedAtUtc == DateTime.MinValue || firstLinkedAtUtc > nowUtc)
                    throw new ArgumentException("최초 앱 연동 확인 시각이 올바르지 않습니다.");
                if (referrerMemberId.Length > 0)
                {
                    var referrer = referralMembers[referrerMemberId];
                    var memberRegistered = RewardLinkRegistrationUtc(member.RegisteredDate);
                    // A referral needs a fresh link whose first time equals nowUtc, a distinct
                    // non-empty identity, two verified and eligible members, and a referrer who is
                    // not the member and does not share the member's identity.
                    if (request.WasLinkedBeforeTracking || firstLinkedAtUtc != nowUtc ||
                        duplicate || identity.Length == 0 || !IsRewardMarketingVerified(member) ||
                        !IsRewardMarketingVerified(referrer) ||
                        !RewardMarketingRules.IsGrantEligible(referrer) ||
                        RewardLinkIdentity(referrer).Length == 0 ||
                        SameRewardLinkMember(memberId, referrerMemberId) ||
                        identity == RewardLinkIdentity(referrer))
                        throw new ArgumentException("본인인증된 서로 다른 신규 회원과 추천인만 참여할 수 있습니다. 본인·동일 연락처·반복 참여는 허용되지 않습니다.");
                    // A referrer who completed another app link earlier can join
                    // multiple friend campaigns. Business policy is per referrer,
                    // while identity/member idempotency above prevents duplicates.
                    if (memberRegistered == DateTime.MinValue || memberRegistered > nowUtc || nowUtc - memberRegistered > TimeSpan.FromDays(7))
                        throw new ArgumentException("친구 추천은 매장 가입 후 7일 이내 첫 앱 연동에서만 등록할 수 있습니다.");
                }
                // Both deletion flags start false, and legacyBaseline keeps whether the member was
                // linked before tracking began.
                links.Add(new JsonObject
                {
                    ["sourceId"] = request.SourceId.ToLowerInvariant(),
                    ["memberId"] = member.MemberId,
                    ["identity"] = identity,
                    ["at"] = firstLinkedAtUtc.ToString("O"),
                    ["referrerMemberId"] = referrerMemberId,
                    ["identityDuplicate"] = duplicate,
                    ["legacyBaseline"] = request.WasLinkedBeforeTracking,
                    ["memberDeleted"] = false,
                    ["referrerDeleted"] = false
                });
                state["revision"] = RewardMarketingRules.Number(state, "revision", 0) + 1;
                // A reward-eligible link is reported only when it is neither a duplicate identity
                // nor a pre-tracking link. Those two cases get their own messages.
                recorded = !duplicate && !request.WasLinkedBeforeTracking;
                if (duplicate)
                    message = "동일한 본인인증 정보의 앱 연동 보상은 이미 확인되었습니다.";
                else if (request.WasLinkedBeforeTracking)
                    message = "기존 앱 연동 회원으로 확인했습니다. 최초 연동 보상은 소급 지급하지 않습니다.";
                return state;
            }, skipUnchanged: false);
            return new CustomerStoreRewardLinkResult(recorded, message);
        }

        /// <summary>
        /// Builds observations from the trusted links. It returns an empty array without loading
        /// members when there are no links, and uses the caller's member snapshot when one is
        /// given.
        /// </summary>
        public JsonArray LoadRewardMarketingTrustedLinkObservations(
            IReadOnlyList<MemberProfileSnapshot>? memberSnapshot = null)
        {
            var state = LoadRewardMarketing();
            return RewardMarketingRules.Array(state, "trustedLinks").Count == 0
                ? []
                : CreateRewardMarketingTrustedLinkObservations(
                    state,
                    memberSnapshot ?? LoadMemberSummariesSnapshot());
        }
    }
}
