/*
 * Holds the small helper objects that the store's LINQ queries and reward workflows pass around as
 * delegates. SharedLambdas turns records into ids, lock keys, amounts and validity checks, and the
 * scope classes carry the values those delegates need. RewardLogTransition is the central piece:
 * inside an open Npgsql transaction it moves one reward log in the JSON state through approve,
 * reject or revoke, re-checks eligibility and budgets, applies accounting, and bumps the state
 * revision. BudgetScope, ObservationScope and LogScope supply its campaign, attendance, usage and
 * budget checks, while HistoryQueryScope, RetirementScope and CouponScope filter history rows,
 * retired members and coupons.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private sealed partial class SharedLambdas
    {
        /// <summary>
        /// A tier with null Rewards yields an empty sequence, so callers can flatten tiers without
        /// a null check.
        /// </summary>
        internal IEnumerable<LeagueOfLegendsMarketingRewardSnapshot> TierRewards(GameMissionRewardTierSnapshot tier)
        {
            return tier.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>();
        }

        /// <summary>
        /// Same null-to-empty rule as TierRewards, applied to rank prizes.
        /// </summary>
        internal IEnumerable<LeagueOfLegendsMarketingRewardSnapshot> PrizeRewards(GameMissionRankPrizeSnapshot prize)
        {
            return prize.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>();
        }

        /// <summary>
        /// Exact, case-sensitive match on the snapshot type "service-time". JSON reward nodes use
        /// the type "time" instead; see IsTimeReward.
        /// </summary>
        internal bool IsServiceTimeReward(LeagueOfLegendsMarketingRewardSnapshot reward)
        {
            return reward.RewardType == "service-time";
        }

        /// <summary>
        /// A null node gives "" rather than null, so comparisons on the result never need a null
        /// guard.
        /// </summary>
        internal string NodeText(JsonNode value)
        {
            return value?.ToString() ?? "";
        }

        /// <summary>
        /// IdNode and IdValue have the same body; both wrap the id as a JSON string value.
        /// </summary>
        internal JsonNode IdNode(string id)
        {
            return JsonValue.Create(id);
        }

        internal string ProgressMemberId(GameMissionMemberProgressSnapshot member)
        {
            return member.MemberId;
        }

        internal string ProgressMemberLockKey(string memberId)
        {
            // ProgressMemberLockKey, CandidateMemberLockKey, LegacyMemberLockKey and
            // MemberIdLockKey all pass the same "Member" kind, so one member id gives the same key
            // input whichever is used.
            return CreateFinalSettlementOwnerLockKey("Member", memberId);
        }

        internal string CandidateMemberId(GameMissionGrantCandidateSnapshot candidate)
        {
            return candidate.MemberId;
        }

        internal string CandidateLockMemberId(GameMissionGrantCandidateSnapshot candidate)
        {
            // Returns the same value as CandidateMemberId; this one is the selector for lock
            // ordering.
            return candidate.MemberId;
        }

        internal string CandidateMemberLockKey(string memberId)
        {
            return CreateFinalSettlementOwnerLockKey("Member", memberId);
        }

        internal JsonNode AccountingReward(LeagueOfLegendsMarketingRewardSnapshot reward)
        {
            return ElbeDexStore.ToGameMissionAccountingReward(reward);
        }

        internal bool IsCouponReward(LeagueOfLegendsMarketingRewardSnapshot reward)
        {
            return reward.RewardType == "coupon";
        }

        internal GameMissionRewardTierSnapshot NormalizeTierRewards(GameMissionRewardTierSnapshot tier)
        {
            // The with expression copies the record and leaves the input tier unchanged. Null
            // Rewards becomes an empty list, and ToList makes the normalization run once rather
            // than on every enumeration.
            return tier with
            {
                Rewards = (tier.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>()).Select(ElbeDexStore.NormalizeMarketingReward).ToList()
            };
        }

        internal GameMissionRankPrizeSnapshot NormalizePrizeRewards(GameMissionRankPrizeSnapshot prize)
        {
            // Same copy-and-normalize as NormalizeTierRewards, for rank prizes.
            return prize with
            {
                Rewards = (prize.Rewards ?? Array.Empty<LeagueOfLegendsMarketingRewardSnapshot>()).Select(ElbeDexStore.NormalizeMarketingReward).ToList()
            };
        }

        internal int RewardRank(LeagueOfLegendsMarketingRewardSnapshot reward)
        {
            return reward.Rank;
        }

        internal bool HasSourceDataId(MarketingRewardPayoutSnapshot p)
        {
            // A whitespace-only SourceDataId counts as missing, the same as null or empty.
            return !string.IsNullOrWhiteSpace(p.SourceDataId);
        }

        internal string SourceDataKey(MarketingRewardPayoutSnapshot p)
        {
            // The key pairs the member with the source data id, so the same source id under two
            // members gives two keys.
            return ElbeDexStore.PayoutSourceKey(p.MemberId, p.SourceDataId);
        }

        internal bool HasSourceMatchId(MarketingRewardPayoutSnapshot p)
        {
            return !string.IsNullOrWhiteSpace(p.SourceMatchId);
        }

        internal string SourceMatchKey(MarketingRewardPayoutSnapshot p)
        {
            return ElbeDexStore.PayoutSourceKey(p.MemberId, p.SourceMatchId);
        }

        internal int PayoutRank(MarketingRewardPayoutSnapshot payout)
        {
            // Ranks below 1 are raised to 1. For example, RewardRank 0 or -3 becomes 1, and 2
            // stays 2.
            return Math.Max(1, payout.RewardRank);
        }

        internal string LegacyCandidateMemberId((LegacyGameMissionRewardCandidateSnapshot Candidate, LeagueOfLegendsMarketingRewardSnapshot[] MileageRewards) item)
        {
            return item.Candidate.MemberId;
        }

        internal bool LegacyHasServiceTime((LegacyGameMissionRewardCandidateSnapshot Candidate, LeagueOfLegendsMarketingRewardSnapshot[] MileageRewards) item)
        {
            // True if any mileage reward has type "service-time", using the same test as
            // IsServiceTimeReward. An empty array gives false.
            return item.MileageRewards.Any((LeagueOfLegendsMarketingRewardSnapshot reward) => reward.RewardType == "service-time");
        }

        internal string LegacyMemberLockKey(string memberId)
        {
            return CreateFinalSettlementOwnerLockKey("Member", memberId);
        }

        internal bool IsInvalidGrant(ProductMileageGrantSnapshot g)
        {
            // A grant is invalid when its original amount is not positive, or its remaining amount
            // falls outside 0..original. For example, original 100 with remaining 120 is invalid,
            // and remaining 0 is valid.
            return g.OriginalAmount <= 0 || g.RemainingAmount < 0L || g.RemainingAmount > g.OriginalAmount;
        }

        internal bool IsInvalidPayment(ProductMileagePaymentSnapshot p)
        {
            // A payment passes only if all of these hold: amount is positive, refund lies in
            // 0..amount, deductions exist, every deduction is positive, and they sum exactly to
            // the amount. Amount 500 with deductions 300 and 200 passes; 300 and 150 fails, and
            // null deductions fail. Both delegates are created on first use and kept in fields.
            // LINQ's long Sum throws OverflowException instead of wrapping.
            if (p.Amount > 0 && p.RefundedAmount >= 0 && p.RefundedAmount <= p.Amount && p.Deductions != null && !p.Deductions.Any(nonPositiveDeductionFilter ?? (nonPositiveDeductionFilter = IsNonPositiveDeduction)) && p.Deductions.Sum(deductionAmountSelector ?? (deductionAmountSelector = DeductionAmount)) == p.Amount)
            {
                return false;
            }
            return true;
        }

        internal bool IsNonPositiveDeduction(ProductMileageGrantDeductionSnapshot d)
        {
            return d.Amount <= 0L;
        }

        internal long DeductionAmount(ProductMileageGrantDeductionSnapshot d)
        {
            return d.Amount;
        }

        internal string ProductGrantId(ProductMileageGrantSnapshot g)
        {
            return g.GrantId;
        }

        internal string PaymentOrderId(ProductMileagePaymentSnapshot p)
        {
            return p.OrderId;
        }

        internal long ProductGrantRemaining(ProductMileageGrantSnapshot g)
        {
            return g.RemainingAmount;
        }

        internal JsonNode CloneRow(JsonObject row)
        {
            // Deep clone, so edits to the returned node never reach the source row.
            return row.DeepClone();
        }

        internal bool IsTimeReward(JsonNode r)
        {
            // Tests JSON reward nodes, whose time type is "time". RewardLogTransition uses this to
            // decide whether to take the member lock.
            return RewardMarketingRules.Text(r, "type") == "time";
        }

        internal bool HasRemainingMileage(MemberMileageGrantSnapshot g)
        {
            // Only strictly positive balances count; a zero remainder is treated as spent.
            return g.RemainingAmount > 0L;
        }

        internal string ProfileMemberId(MemberProfileSnapshot m)
        {
            return m.MemberId;
        }

        internal string MileageGrantMemberId(MemberMileageGrantSnapshot g)
        {
            return g.MemberId;
        }

        internal string NodeMemberId(JsonNode n)
        {
            return RewardMarketingRules.Text(n, "memberId");
        }

        internal string MemberIdLockKey(string id)
        {
            return CreateFinalSettlementOwnerLockKey("Member", id);
        }

        internal string PendingMemberKey(KeyValuePair<string, (MemberProfileSnapshot Member, string ExpectedWriteStamp, int Level, string Summary)> p)
        {
            // Only the member id key is used; the tuple value is ignored.
            return p.Key;
        }

        internal (MemberMileageGrantSnapshot Grant, int index) WithIndex(MemberMileageGrantSnapshot g, int index)
        {
            // Pairs a grant with its position so the original order can be read back later with
            // IndexOf.
            return (g, index);
        }

        internal int IndexOf((MemberMileageGrantSnapshot Grant, int index) p)
        {
            return p.index;
        }

        internal long CouponRemainingMinutes(TimeCouponSnapshot c)
        {
            // Negative remaining minutes are treated as 0.
            return Math.Max(0L, c.RemainingMinutes);
        }

        internal bool IsExpiringCoupon(TimeCouponSnapshot c)
        {
            // A coupon counts as expiring only if it is not payment-canceled, has minutes left,
            // and has non-blank expiry text.
            if (!c.IsPaymentCanceled && c.RemainingMinutes > 0L)
            {
                return !string.IsNullOrWhiteSpace(c.ExpiresAtLocal);
            }
            return false;
        }

        internal string GrantExpiryDate(MemberMileageGrantSnapshot g)
        {
            // Converts the stored expiry to UTC, then to Korean local time, and keeps only the
            // date. The invariant culture keeps the yyyy-MM-dd output independent of the thread
            // culture.
            return RewardMarketingRules.Korean(RewardMarketingRules.Utc(g.ExpiresAtUtc)).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal string MileageGrantId(MemberMileageGrantSnapshot g)
        {
            return g.GrantId;
        }

        internal JsonNode IdValue(string id)
        {
            return JsonValue.Create(id);
        }

        internal JsonNode GrantIdValue(MemberMileageGrantSnapshot g)
        {
            return JsonValue.Create(g.GrantId);
        }

        internal long GrantRemainingAmount(MemberMileageGrantSnapshot g)
        {
            // Clamps a negative remainder to 0, as CouponRemainingMinutes does.
            return Math.Max(0L, g.RemainingAmount);
        }

        internal DateTime GrantExpiresAt(MemberMileageGrantSnapshot g)
        {
            return RewardMarketingRules.Utc(g.ExpiresAtUtc);
        }

        internal bool IsInvalidLine(ProductOrderLineSnapshot i)
        {
            // Zero or negative quantity, or a negative unit price, makes a line invalid. A price
            // of 0 is allowed.
            if (i.Quantity <= 0)
            {
                return true;
            }
            return i.UnitPrice < 0;
        }

        internal long LineQuantity(ProductOrderLineSnapshot i)
        {
            return i.Quantity;
        }

        internal string MealPlanOrderId(StaffMealPlan p)
        {
            return p.OrderId;
        }

        internal long OrderTotal(ProductOrderRecordSnapshot o)
        {
            // Negative order totals are treated as 0.
            return Math.Max(0L, o.TotalAmount);
        }

        internal long MealAllowance(StaffMealPlan p)
        {
            return p.AllowanceAmount;
        }

        internal long LineAmount(ProductOrderLineSnapshot i)
        {
            // Both operands are widened to long before multiplying, and checked makes an
            // overflowing product throw OverflowException. For example, quantity 3 at 1500 gives
            // 4500.
            return checked((long)i.Quantity * (long)i.UnitPrice);
        }

        internal long SourceAmount(DranedorPaymentSource s)
        {
            return s.Amount;
        }

        internal bool IsInvalidSource(DranedorPaymentSource s)
        {
            // A source is invalid when its amount is not positive; otherwise only the five listed
            // kinds are accepted.
            bool isInvalid = s.Amount <= 0L;
            if (!isInvalid)
            {
                string kind = s.Kind;
                bool isKnownKind;
                // The match is exact and case-sensitive. A null kind also lands in default and is
                // invalid.
                switch (kind)
                {
                    default:
                        isKnownKind = false;
                        break;
                    case "food":
                    case "topup":
                    case "team-deposit":
                    case "team-fee":
                    case "team-extend":
                        isKnownKind = true;
                        break;
                }
                isInvalid = !isKnownKind;
            }
            return isInvalid;
        }

        internal bool IsTeamSource(DranedorPaymentSource s)
        {
            // Ordinal prefix match. It covers team-deposit, team-fee and team-extend, and any
            // other kind starting with "team-".
            return s.Kind.StartsWith("team-", StringComparison.Ordinal);
        }

        internal bool IsTopupSource(DranedorPaymentSource s)
        {
            return s.Kind == "topup";
        }

        internal string SourceIdOf(DranedorPaymentSource s)
        {
            return s.SourceId;
        }

        internal string OrderLedgerKey(DranedorPaymentSource source)
        {
            // SourceId "A1" gives "order:A1"; CouponLedgerKey gives "coupon:A1-coupon" for the
            // same source, so the two ledger keys never coincide.
            return "order:" + source.SourceId;
        }

        internal bool IsTopupCouponSource(DranedorPaymentSource source)
        {
            // Same test as IsTopupSource; only top-up sources have a coupon ledger entry.
            return source.Kind == "topup";
        }

        internal string CouponLedgerKey(DranedorPaymentSource source)
        {
            return "coupon:" + source.SourceId + "-coupon";
        }
    }

    /// <summary>
    /// Filter settings for one history query. A null memberId means every member, and result is the
    /// object whose array-valued properties are the sections.
    /// </summary>
    private sealed class HistoryQueryScope
    {
        public string memberId;

        public bool pendingOnly;

        public DateTime? expiresAfter;

        public JsonObject result;

        public Func<string, bool> arraySectionFilter;

        internal bool IsArraySection(string s)
        {
            // A missing property reads as null and any non-array value fails the test, so only
            // real arrays count as sections.
            return result[s] is JsonArray;
        }
    }

    private sealed class HistorySectionScope
    {
        public string section;

        public HistoryQueryScope query;

        internal bool Matches(JsonObject row)
        {
            // A row passes only if all three filters pass. The member id comparison is
            // case-insensitive, and the pending test is delegated per section.
            if (query.memberId == null || string.Equals(ElbeDexStore.HistoryText(row, "memberId", "MemberId"), query.memberId, StringComparison.OrdinalIgnoreCase))
            {
                if (!query.pendingOnly || ElbeDexStore.HistoryPending(section, row))
                {
                    if (query.expiresAfter.HasValue)
                    {
                        DateTime? expiresAt = ElbeDexStore.HistoryDate(row, "expiresAtUtc");
                        DateTime? expiresAfter = query.expiresAfter;
                        // The non-short-circuit & needs both dates present. Once an expiry filter
                        // is set, a row with no readable expiresAtUtc is excluded, and its expiry
                        // must be strictly later than the filter.
                        if (!(expiresAt.HasValue & expiresAfter.HasValue))
                        {
                            return false;
                        }
                        return expiresAt.GetValueOrDefault() > expiresAfter.GetValueOrDefault();
                    }
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Carries one reward-log operation ("approve", "reject" or "revoke") for log id. Apply mutates
    /// and returns the given state; catalog and store are used only for accounting.
    /// </summary>
    private sealed class RewardLogTransition
    {
        public string id;

        public string operation;

        public DateTime nowUtc;

        public ElbeDexStore store;

        public ProductCatalogSnapshot catalog;

        public Func<JsonObject, bool> logFilter;

        internal JsonObject Apply(NpgsqlConnection connection, NpgsqlTransaction transaction, string key, JsonObject state)
        {
            LogScope logScope = new LogScope();
            // The filter delegate is cached after first use. A missing log throws
            // ArgumentException before anything changes.
            logScope.log = RewardMarketingRules.Array(state, "logs").OfType<JsonObject>().FirstOrDefault(logFilter ?? (logFilter = IsTargetLog)) ?? throw new ArgumentException("지급 내역을 찾을 수 없습니다.");
            string status = RewardMarketingRules.Text(logScope.log, "status");
            // Called with the current status before any change is made.
            RewardMarketingRules.NextLogStatus(status, operation);
            // Repeating an operation that has already taken effect returns the state untouched,
            // without a timestamp change or revision bump.
            if ((operation == "approve" && status == "done") || (operation == "reject" && status == "rej") || (operation == "revoke" && status == "back"))
            {
                return state;
            }

            // Rejecting a waiting log only sets "rej"; no member load or accounting happens.
            if (operation == "reject" && status == "wait")
            {
                logScope.log["status"] = "rej";
            }
            else if ((operation == "approve" && status == "wait") || (operation == "revoke" && status == "done"))
            {
                MemberScope memberScope = new MemberScope();
                memberScope.memberId = RewardMarketingRules.Text(logScope.log, "memberId");
                // The member settlement lock is taken only when the log includes a "time" reward,
                // and it is taken before the member row is loaded.
                if (RewardMarketingRules.Array(logScope.log, "rw").Any(SharedLambdas.isTimeRewardFilter ?? (SharedLambdas.isTimeRewardFilter = SharedLambdas.Instance.IsTimeReward)))
                {
                    ElbeDexStore.AcquireFinalSettlementCommitLocks(connection, transaction, [CreateFinalSettlementOwnerLockKey("Member", memberScope.memberId)]);
                }

                if (!ElbeDexStore.TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, memberScope.memberId, out var member, out var _, out var _, out var _))
                {
                    throw new ArgumentException("회원을 찾을 수 없습니다.");
                }

                // Guards against the stored member id differing from the id recorded on the log.
                if (!ElbeDexStore.SameProductMileageMember(member.MemberId, memberScope.memberId))
                {
                    throw new RewardMarketingConflictException("저장된 회원 번호와 보상 회원 번호가 일치하지 않습니다.");
                }

                // The eligibility check applies only to approval, so a revoke still runs for an
                // ineligible member.
                if (operation == "approve" && !RewardMarketingRules.IsGrantEligible(member))
                {
                    throw new ArgumentException("탈퇴 대기 또는 로그인 차단 회원의 보상을 승인할 수 없습니다.");
                }

                // Logs with cid "policy" skip the daily limit check.
                if (operation == "approve" && RewardMarketingRules.Text(logScope.log, "cid") != "policy")
                {
                    RewardMarketingRules.ValidateDailyLimits(state, memberScope.memberId, RewardMarketingRules.Array(logScope.log, "rw"), nowUtc, id);
                }

                if (operation == "approve")
                {
                    memberScope.cid = RewardMarketingRules.Text(logScope.log, "cid");
                    // An empty cid or "policy" skips every campaign re-check, including the
                    // budget.
                    if (memberScope.cid.Length > 0 && memberScope.cid != "policy")
                    {
                        // The campaign must still exist in the state; a deleted campaign blocks
                        // approval with a conflict.
                        JsonNode campaign = RewardMarketingRules.Array(state, "campaigns").FirstOrDefault(memberScope.IsCampaign);
                        if (campaign == null)
                        {
                            throw new RewardMarketingConflictException("삭제된 캠페인의 승인 대기 보상입니다. 거절 후 직접 지급 여부를 확인해 주세요.");
                        }

                        // For signup and app_install triggers, certOnly defaults to true when
                        // absent, so an unverified member is blocked unless safety turns it off.
                        if (RewardMarketingRules.Text(campaign["trigger"], "type") is "signup" or "app_install" && RewardMarketingRules.Flag(state["safety"]!, "certOnly", true) && !ElbeDexStore.IsRewardMarketingVerified(member))
                        {
                            throw new RewardMarketingConflictException("본인인증 상태를 다시 확인한 후 가입·앱 연동 보상을 승인해 주세요.");
                        }

                        if (RewardMarketingRules.Text(campaign["trigger"], "type") is "attendance" or "playtime")
                        {
                            ObservationScope observationScope = new ObservationScope();
                            observationScope.member = memberScope;
                            bool isAttendance = RewardMarketingRules.Text(campaign["trigger"], "type") == "attendance";
                            // Attendance uses the stored attendance time. Playtime uses
                            // eligibleAtUtc and falls back to the log's at.
                            observationScope.at = (isAttendance ? ElbeDexStore.RewardMarketingStoredAttendanceAt(state, logScope.log) : RewardMarketingRules.Utc(RewardMarketingRules.Text(logScope.log, "eligibleAtUtc", RewardMarketingRules.Text(logScope.log, "at"))));
                            // MinValue stands for a missing or unreadable time. Times after nowUtc
                            // and invalid campaign numbers are rejected too.
                            if (observationScope.at == DateTime.MinValue || observationScope.at > nowUtc || !RewardMarketingRules.HasValidCampaignNumbers(campaign))
                            {
                                throw new RewardMarketingConflictException("보상 달성 시각과 조건을 다시 확인해 주세요.");
                            }

                            // The retirement cutoff is looked up by the upper-cased member id.
                            // Only observations strictly after it are counted.
                            observationScope.retired = RewardMarketingRules.Utc(state["retiredMemberCutoffs"]?[observationScope.member.memberId.ToUpperInvariant()]?.ToString());
                            // Observations are filtered to this member, then usage rows running
                            // past the achievement time are clipped to it, so later play cannot
                            // satisfy the condition.
                            IEnumerable<JsonNode> observations = RewardMarketingRules.Array(state, "observations").Where(observationScope.IsMemberObservation).Select(observationScope.ClipUsage);
                            if (isAttendance && !RewardMarketingAttendance.IsComplete(campaign, RewardMarketingAttendance.QualifiedDates(campaign, observations, observationScope.at), observationScope.at))
                            {
                                throw new RewardMarketingConflictException("출석 근거가 변경되어 보상을 승인할 수 없습니다. 출석 기록을 확인해 주세요.");
                            }

                            if (!isAttendance)
                            {
                                DateTime achievedLocal = RewardMarketingRules.Korean(observationScope.at);
                                DateTime monthStartLocal = new DateTime(achievedLocal.Year, achievedLocal.Month, 1);
                                // The Korean month start is shifted 9 hours back to get UTC. For a
                                // local achievement on the 15th, the window opens at 15:00 UTC on
                                // the last day of the previous month.
                                DateTime monthStartUtc = DateTime.SpecifyKind(monthStartLocal.AddHours(-9.0), DateTimeKind.Utc);
                                DateTime activatedAt = RewardMarketingRules.Utc(RewardMarketingRules.Text(campaign, "activatedAtUtc"));
                                // The window starts at the later of the month start and campaign
                                // activation. Required minutes are max(1, hours) × 60, so the
                                // default 30 hours needs 1800 minutes.
                                if (RewardMarketingRules.UsageMinutes(observations, (activatedAt > monthStartUtc) ? activatedAt : monthStartUtc, observationScope.at) < Math.Max(1, RewardMarketingRules.Number(campaign["trigger"], "hours", 30)) * 60.0)
                                {
                                    throw new RewardMarketingConflictException("이용시간 근거가 변경되어 보상을 승인할 수 없습니다. 이용 기록을 확인해 주세요.");
                                }
                            }
                        }

                        // The budget is re-checked with no extra rewards, because the log's own
                        // rewards are already in state.
                        ElbeDexStore.ValidateRewardMarketingBudget(state, campaign, new JsonArray(), memberScope.memberId, nowUtc, true, null);
                    }
                }

                // Accounting runs for both approve and revoke; the final argument tells it to
                // reverse the entries on revoke.
                store.ApplyRewardMarketingAccounting(connection, transaction, key, state, logScope.log, member, catalog, nowUtc, operation == "revoke");
                logScope.log["status"] = ((operation == "approve") ? "done" : "back");
                if (operation == "approve")
                {
                    // effectiveAtUtc is set only on approval. The delivery is queued even when no
                    // campaign matches, in which case logCampaign is null.
                    logScope.log["effectiveAtUtc"] = nowUtc.ToString("O");
                    JsonNode logCampaign = RewardMarketingRules.Array(state, "campaigns").FirstOrDefault(logScope.MatchesCampaign);
                    RewardMarketingDelivery.EnqueueGrantedReward(state, logScope.log, logCampaign, nowUtc);
                }
            }
            else
            {
                throw new RewardMarketingConflictException("현재 상태에서 요청한 처리를 할 수 없습니다.");
            }

            // Reject and revoke both cancel queued deliveries for this log, including a reject
            // from wait.
            if (operation is "reject" or "revoke")
            {
                RewardMarketingDelivery.CancelForLog(state, id, nowUtc);
            }

            // Every status change restamps changedAtUtc and clears the recovery markers. The
            // checked increment throws instead of wrapping the revision.
            logScope.log["changedAtUtc"] = nowUtc.ToString("O");
            logScope.log.Remove("recoveryRequired");
            logScope.log.Remove("recoverySourceId");
            state["revision"] = checked(RewardMarketingRules.Number(state, "revision") + 1);
            return state;
        }

        internal bool IsTargetLog(JsonObject log)
        {
            // Exact, case-sensitive match on the log id.
            return RewardMarketingRules.Text(log, "id") == id;
        }
    }

    private sealed class LogScope
    {
        public JsonObject log;

        internal bool MatchesCampaign(JsonNode c)
        {
            // Links a log to its campaign through cid; a log with no cid matches only a campaign
            // with an empty id.
            return RewardMarketingRules.Text(c, "id") == RewardMarketingRules.Text(log, "cid");
        }
    }

    private sealed class MemberScope
    {
        public string cid;

        public string memberId;

        internal bool IsCampaign(JsonNode c)
        {
            // Finds the campaign whose id equals cid, exactly as in LogScope.MatchesCampaign.
            return RewardMarketingRules.Text(c, "id") == cid;
        }
    }

    private sealed class ObservationScope
    {
        /// <summary>
        /// retired is the member's retirement cutoff, and at is the achievement time used to clip
        /// usage.
        /// </summary>
        public DateTime retired;

        public DateTime at;

        public MemberScope member;

        internal bool IsMemberObservation(JsonNode o)
        {
            // Drops rows for other members (compared case-insensitively) and rows not strictly
            // after the cutoff.
            if (!string.Equals(RewardMarketingRules.Text(o, "memberId"), member.memberId, StringComparison.OrdinalIgnoreCase) || !(RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at")) > retired))
            {
                return false;
            }

            if (RewardMarketingRules.Text(o, "type") == "usage")
            {
                // A usage row must also have started after the cutoff, taken from
                // sessionStartedAtUtc or else startedAtUtc. A session begun before retirement does
                // not count even if it ended later.
                return RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "sessionStartedAtUtc", RewardMarketingRules.Text(o, "startedAtUtc"))) > retired;
            }

            return true;
        }

        internal JsonNode ClipUsage(JsonNode o)
        {
            // Non-usage rows and usage at or before the achievement time are returned as they are.
            if (RewardMarketingRules.Text(o, "type") != "usage" || RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "at")) <= at)
            {
                return o;
            }

            // Works on a clone, so the stored observation is never changed. A usage at 18:00
            // against an achievement at 17:00 gets at 17:00 and an end of at most 17:00.
            JsonObject clipped = (JsonObject)o.DeepClone();
            clipped["at"] = at.ToString("O");
            DateTime usageEnd = RewardMarketingRules.Utc(RewardMarketingRules.Text(o, "usageEndedAtUtc", RewardMarketingRules.Text(o, "at")));
            clipped["usageEndedAtUtc"] = ((usageEnd > at) ? at : usageEnd).ToString("O");
            return clipped;
        }
    }

    /// <summary>
    /// Inputs for one campaign budget or per-member limit check. The limit and its bucket key
    /// decide which earlier logs share a limit period.
    /// </summary>
    private sealed class BudgetScope
    {
        public string cid;

        public string memberId;

        public string limit;

        public JsonNode campaign;

        public JsonObject state;

        public string bucket;

        public string unit;

        internal bool IsCampaignLog(JsonNode log)
        {
            if (RewardMarketingRules.Text(log, "cid") == cid)
            {
                // Only done and wait logs use up the budget; rejected and revoked ones do not.
                return RewardMarketingRules.Text(log, "status") is "done" or "wait";
            }

            return false;
        }

        internal bool IsInLimitBucket(JsonNode log)
        {
            // Revoked ("back") logs still count toward the member's limit bucket, unlike the
            // budget. Member ids are compared case-insensitively.
            if (RewardMarketingRules.Text(log, "cid") == cid && RewardMarketingRules.Text(log, "status") is "done" or "wait" or "back" && string.Equals(RewardMarketingRules.Text(log, "memberId"), memberId, StringComparison.OrdinalIgnoreCase))
            {
                // Each log is bucketed by its attendance time for attendance campaigns, or else by
                // eligibleAtUtc falling back to at.
                return RewardMarketingRules.LimitBucket(limit, (RewardMarketingRules.Text(campaign["trigger"], "type") == "attendance") ? ElbeDexStore.RewardMarketingStoredAttendanceAt(state, log) : RewardMarketingRules.Utc(RewardMarketingRules.Text(log, "eligibleAtUtc", RewardMarketingRules.Text(log, "at")))) == bucket;
            }

            return false;
        }

        internal double RewardUnits(JsonArray rewards)
        {
            // "시간" counts time minutes as hours, "P" sums mileage and product-mileage amounts, and
            // "개" sums product amounts plus 1 per coupon. Time rewards of 90 and 30 give 2.0
            // hours. An unknown unit throws only when some reward is evaluated, so an empty array
            // gives 0.
            return rewards.Sum((JsonNode r) => unit switch
            {
                "시간" => (!(RewardMarketingRules.Text(r, "type") == "time")) ? 0.0 : (RewardMarketingRules.Number(r, "amount", 0) / 60.0),
                "P" => (RewardMarketingRules.Text(r, "type") is "mileage" or "product-mileage") ? RewardMarketingRules.Number(r, "amount", 0) : 0,
                "개" => (RewardMarketingRules.Text(r, "type") == "product") ? RewardMarketingRules.Number(r, "amount", 0) : ((RewardMarketingRules.Text(r, "type") == "coupon") ? 1 : 0),
                _ => throw new ArgumentException("지원하는 예산 단위는 시간·P·개입니다."),
            });
        }

        internal double LogUnits(JsonNode log)
        {
            // Applies RewardUnits to the rewards stored in the log's "rw" array.
            return RewardUnits(RewardMarketingRules.Array(log, "rw"));
        }
    }

    private sealed class RetirementScope
    {
        /// <summary>
        /// retainedIds are the ids that stay, removed are the candidates for removal, and
        /// needsRetirement collects the removed ids that still need retirement.
        /// </summary>
        public JsonObject state;

        public HashSet<string> retainedIds;

        public JsonNode cutoffs;

        public HashSet<string> removed;

        public HashSet<string> needsRetirement;

        public Func<string, IEnumerable<JsonNode>> sectionRows;

        internal IEnumerable<JsonNode> SectionRows(string section)
        {
            return RewardMarketingRules.Array(state, section);
        }

        internal bool IsRemovedId(string id)
        {
            // An empty id is never treated as removed.
            if (id.Length > 0)
            {
                return !retainedIds.Contains(id);
            }
            return false;
        }

        internal bool IsOrphanGrant(MemberMileageGrantSnapshot grant)
        {
            // Only grants with a positive balance whose member is no longer retained are orphans.
            if (grant.RemainingAmount > 0)
            {
                return !retainedIds.Contains(grant.MemberId);
            }
            return false;
        }

        internal bool HasNoCutoff(string id)
        {
            // Cutoffs are keyed by the upper-cased id; a MinValue result means no cutoff is
            // recorded.
            return RewardMarketingRules.Utc(RewardMarketingRules.Text(cutoffs, id.ToUpperInvariant())) == DateTime.MinValue;
        }

        internal void MarkForRetirement(string id)
        {
            // Only ids already in removed are added; any other id is ignored.
            if (removed.Contains(id))
            {
                needsRetirement.Add(id);
            }
        }

        internal IEnumerable<JsonNode> SectionRowsAfterRemoval(string section)
        {
            // Has the same body as SectionRows; both read state when called, so they see the
            // arrays as they are at that moment.
            return RewardMarketingRules.Array(state, section);
        }
    }

    private sealed class CouponScope
    {
        public ElbeDexStore store;

        public DateTime nowUtc;

        public Func<TimeCouponSnapshot, bool> activeCouponFilter;

        /// <summary>
        /// Payment-canceled coupons are never active. A coupon with no expiry text stays active,
        /// and any other coupon is active only while its converted expiry is strictly after nowUtc.
        /// </summary>
        internal bool IsActiveCoupon(TimeCouponSnapshot c)
        {
            if (!c.IsPaymentCanceled)
            {
                if (!string.IsNullOrWhiteSpace(c.ExpiresAtLocal))
                {
                    return ElbeDexStore.RewardMileageLocalExpiry(c.ExpiresAtLocal) > nowUtc;
                }
                return true;
            }
            return false;
        }
    }

    private sealed partial class RewardMileagePolicyPass
    {
        public string committedVersion;

        public string committedPolicy;

        public DateTime nextDue;

        public bool watchTimeCouponChanges;

        public CouponScope couponScope;
    }
}
