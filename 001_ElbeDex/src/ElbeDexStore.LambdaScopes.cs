/*
 * Gathers the small helper classes that carry captured values for the predicates, sort keys and
 * key builders that other parts of ElbeDexStore pass to LINQ and list searches, plus the
 * transactional customer mileage-for-time exchange. Each scope holds the values a check needs in
 * fields, such as a member id, an event or the current time, and exposes instance methods that
 * become delegates. CustomerRewardExchangeMutation.Apply runs inside a caller-supplied Npgsql
 * transaction: it takes locks, loads the member and grants, validates policy and limits, writes
 * the member and changed grants, and returns the updated reward JSON document.
 * CustomerRewardExchangeScope links back to its mutation so that its predicates can read the
 * request proof and the clock.
 */
using System.Buffers;
using System.Data;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    private static class UnusedLambdaCache
    {
        public static Predicate<string>? stringPredicate;
        public static Func<char, bool>? charPredicate1;
        public static Func<MemberProfileSnapshot, MemberProfileSnapshot>? memberProfileMap;
        public static Func<char, bool>? charPredicate2;
        public static Func<VanPaymentTransactionSnapshot, DateTime>? vanTransactionTime;
        public static Func<string, string?>? optionalStringMap;
        public static Func<ProductOrderRecordSnapshot, ProductOrderRecordSnapshot>? productOrderMap;
        public static Func<SeatLayoutSnapshot, SeatLayoutSnapshot>? seatLayoutMap;
        public static Func<MemberMileageGrantSnapshot, MemberMileageGrantSnapshot>? mileageGrantMap;
        public static Func<SeatSettlementDetailSnapshot, SeatSettlementDetailSnapshot>? settlementDetailMap;
        public static Func<CashVaultEntrySnapshot, bool>? cashVaultEntryPredicate;
        public static Func<CashVaultShiftSnapshot, CashVaultShiftSnapshot>? cashVaultShiftMap;
        public static Func<CashVaultEntrySnapshot, int>? cashVaultEntryNumber;
        public static Func<KioskCashEventSnapshot, KioskCashEventSnapshot>? kioskCashEventMap;
        public static Func<KioskCashEventSnapshot, bool>? kioskCashEventPredicate;
        public static Func<CashVaultShiftSnapshot, bool>? cashVaultShiftPredicate;
        public static Func<string, string>? stringMap1;
        public static Func<ProductOrderRecordSnapshot, DateTime>? productOrderTime1;
        public static Func<ProductOrderRecordSnapshot, DateTime>? productOrderTime2;
        public static Func<string, string>? stringMap2;
        public static Func<RiotLeagueGameDataSnapshot, RiotLeagueGameDataSnapshot>? leagueGameDataMap;
        public static Func<RiotValorantGameDataSnapshot, RiotValorantGameDataSnapshot>? valorantGameDataMap;
        public static Func<RiotLeagueGamePhaseSnapshot, RiotLeagueGamePhaseSnapshot>? leagueGamePhaseMap;
        public static Func<KioskGuestWaitingTicketSnapshot, KioskGuestWaitingTicketSnapshot>? waitingTicketMap;
        public static Func<char, bool>? charPredicate3;
        public static Func<MarketingRewardPayoutSnapshot, MarketingRewardPayoutSnapshot>? rewardPayoutMap;
        public static Func<JsonNode, string>? jsonNodeText;
        public static Func<string, string>? stringMap3;
        public static Func<SeatSettlementDetailSnapshot, bool>? settlementDetailPredicate;
        public static Func<SeatSettlementDetailSnapshot, string>? settlementDetailText;
        public static Func<JsonObject, RewardDiscountCouponSnapshot>? discountCouponFromJson;
        public static Func<MemberProfileSnapshot, bool>? memberProfilePredicate;
        public static Func<char, bool>? charPredicate4;
        public static Func<char, bool>? charPredicate5;
        public static Func<char, bool>? charPredicate6;
        public static Func<SeatLayoutSnapshot, (string PcCode, string? SeatCode)?>? seatLayoutPcSeatCodes;
    }

    private sealed partial class StaffMealScope
    {
        /// <summary>
        /// Counts an order only when the payment policy classifies it as a staff meal, its status
        /// is not exactly "canceled" (an ordinal, case-sensitive check), the orderer matches name
        /// ignoring case, and its OrderId is not already in knownIds, so already-counted orders are
        /// never counted twice.
        /// </summary>
        internal bool IsUncountedMealOrder(ProductOrderRecordSnapshot o)
        {
            ProductOrderPaymentFacts facts
                = ProductOrderPaymentPolicy.CreateFacts(o);
            return ProductOrderPaymentPolicy.IsStaffMealOrder(in facts)
                   && o.Status != "canceled"
                   && string.Equals(
                          o.OrderedByName,
                          name,
                          StringComparison.OrdinalIgnoreCase)
                   && !knownIds.Contains(o.OrderId);
        }

        /// <summary>
        /// DateTime.Parse throws on malformed text. Parsed text that carries an offset or "Z" comes
        /// back as local time, and ToUniversalTime turns it back into UTC. Text without zone
        /// information is taken as local time before conversion. The resulting instant is mapped to
        /// a work date through the shifts for name.
        /// </summary>
        internal bool IsOnWorkDay(ProductOrderRecordSnapshot o)
        {
            return StaffMealPolicy.WorkDate(
                       DateTime.Parse(o.OrderedAtUtc).ToUniversalTime(),
                       shifts,
                       name)
                   == day;
        }

        /// <summary>
        /// A plan matches when its staff name equals name ignoring case and its work date equals
        /// day exactly.
        /// </summary>
        internal bool IsPlanOnWorkDay(StaffMealPlan p)
        {
            return string.Equals(
                       p.StaffName,
                       name,
                       StringComparison.OrdinalIgnoreCase)
                   && p.WorkDate == day;
        }
    }

    /// <summary>
    /// Holds the refund request being processed, the set of order ids it covers, and delegate slots
    /// so that each filter can be built once and reused.
    /// </summary>
    private sealed class RefundRequestScope
    {
        public BankTransferRefundRequestSnapshot? requested;
        public HashSet<string>? requestedOrders;
        public Func<BankTransferRefundRequestSnapshot, bool>? earlierRefundFilter;
        public Func<KeyValuePair<string, int>, bool>? requestedOrderFilter;

        /// <summary>
        /// Leaves out the request itself by RequestId and keeps only other requests whose status is
        /// exactly "completed" with a positive completed amount. A completed request with a zero
        /// amount is not counted as an earlier refund.
        /// </summary>
        internal bool IsEarlierCompletedRefund(BankTransferRefundRequestSnapshot item)
        {
            return item.RequestId != requested.RequestId
                   && item.Status == "completed"
                   && item.CompletedAmount > 0;
        }

        /// <summary>
        /// Looks up only the pair's key, using whatever comparer the requestedOrders set was
        /// created with. The value in the pair plays no part.
        /// </summary>
        internal bool IsRequestedOrder(KeyValuePair<string, int> pair)
        {
            return requestedOrders.Contains(pair.Key);
        }
    }

    private sealed class SavedCouponScope
    {
        public TimeCouponSnapshot? savedCoupon;

        /// <summary>
        /// Coupon ids are compared ignoring case, so "ab1" and "AB1" select the same waiting
        /// tickets.
        /// </summary>
        internal bool IsTicketForSavedCoupon(KioskGuestWaitingTicketSnapshot ticket)
        {
            return string.Equals(
                ticket.CouponId,
                savedCoupon.CouponId,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Filters settlement details for one member and converts settlement instants to database-local
    /// dates, caching each conversion per instant.
    /// </summary>
    private sealed class SettlementDetailScope
    {
        public string memberId;
        public Dictionary<DateTime, DateTime>? databaseLocalDateCache;
        public ElbeDexStore? store;

        /// <summary>
        /// Only the detail's MemberId is normalized (maximum length 100, "" as the fallback) before
        /// the case-insensitive comparison. The memberId field is compared exactly as stored.
        /// </summary>
        internal bool IsMemberDetail(SeatSettlementDetailSnapshot item)
        {
            return string.Equals(
                InputSecurity.NormalizeMemberIdentifier(
                    item.MemberId,
                    100,
                    ""),
                memberId,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Memoizes the conversion by exact UTC instant. If two details settled at 2024-style
        /// identical timestamps, the first one asks the store for the database-local date and the
        /// second reads the cached date. ParseTimestampUtc runs on every call, even when the
        /// conversion comes from the cache.
        /// </summary>
        internal DateTime DatabaseLocalDate(SeatSettlementDetailSnapshot item)
        {
            DateTime settledAtUtc = ParseTimestampUtc(item.SettledAtUtc);
            if (!databaseLocalDateCache.TryGetValue(settledAtUtc, out DateTime localDate))
            {
                localDate = store.ConvertUtcToDatabaseLocal(settledAtUtc).Date;
                databaseLocalDateCache[settledAtUtc] = localDate;
            }

            return localDate;
        }
    }

    private sealed class KioskCashEventSearchScope
    {
        public string[] searchTerms;

        internal bool Matches(KioskCashEventSnapshot item)
        {
            return ElbeDexStore.MatchesKioskCashEventSearch(
                item,
                searchTerms);
        }
    }

    /// <summary>
    /// Carries one exchange request: the verified proof, the clock value used for every expiry and
    /// daily check, the store to write through, and the response filled in by Apply.
    /// </summary>
    private sealed class CustomerRewardExchangeMutation
    {
        public CustomerRewardExchangeRequest proof;
        public DateTime nowUtc;
        public CustomerRewardExchangeResponse response;
        public ElbeDexStore store;
        public Func<TimeCouponSnapshot, bool>? heldCouponFilter;

        /// <summary>
        /// Returns the reward document to persist. For a replayed request it returns current
        /// unchanged. Otherwise it returns current with a new exchange entry and an incremented
        /// revision. A failing validation throws before any member or grant row is written.
        /// </summary>
        internal JsonObject Apply(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            JsonObject current)
        {
            // The scope points back to this mutation so that IsSameRequest and IsExpiredGrant can
            // read proof and nowUtc.
            var state = new CustomerRewardExchangeScope();
            state.mutation = this;
            state.current = current;
            // Takes the final-settlement commit lock for this member before the member row is
            // read, so the balance checks below work on a row that other lock holders cannot
            // change mid-exchange.
            AcquireFinalSettlementCommitLocks(
                connection,
                transaction,
                [
                    CreateFinalSettlementOwnerLockKey(
                        "Member",
                        proof.VerifiedMemberId),
                ]);
            // Besides the member, this yields the stored id form, its revision for the later
            // upsert, and a stale row key, which is empty when no stale row exists.
            if (!TryLoadMemberForMileageTransactionUpdate(
                    connection,
                    transaction,
                    key,
                    proof.VerifiedMemberId,
                    out state.member,
                    out string storedMemberId,
                    out int storedRevision,
                    out string staleRowKey))
            {
                throw new RewardMarketingConflictException(
                    "매장 회원을 다시 연결해 주세요.");
            }

            // Proof validation runs against the freshly loaded member before any idempotency or
            // balance logic.
            ValidateCustomerRewardWriteProof(
                state.member,
                proof.CredentialRevision,
                nowUtc);
            // Idempotency check: an earlier exchange by the same member with the same app key
            // means this request was already applied.
            JsonNode? existingExchange = RewardMarketingRules.Array(
                              state.current,
                              "mileageExchanges")
                          .FirstOrDefault(state.IsSameRequest);
            if (existingExchange is not null)
            {
                // A replay must ask for the same unit count. A different count under the same key
                // is a conflict, not a new exchange.
                if (
                    RewardMarketingRules.Number(existingExchange, "units", 0)
                    != proof.Units)
                {
                    throw new RewardMarketingConflictException(
                        "같은 요청 번호로 교환 수량을 바꿀 수 없습니다.");
                }

                // A replay answers from stored values without writing. Remaining minutes become
                // seconds, so 90 stored minutes reply as 5400, and the timestamp is the current
                // time, not the original one.
                this.response = new CustomerRewardExchangeResponse(
                    nowUtc.ToString("O"),
                    RewardMarketingRules.Number(existingExchange, "mileageAfter", 0),
                    RewardMarketingRules.Number(
                        existingExchange,
                        "remainingMinutesAfter",
                        0)
                    * 60L,
                    RewardMarketingRules.Number(
                        existingExchange,
                        "dailyRemainingMinutes",
                        0));
                return state.current;
            }

            JsonNode? policy = state.current["policy"];
            // Both policy flags default to false, so a policy missing either flag disables app
            // exchanges.
            if (
                !RewardMarketingRules.Flag(policy, "appExchange", false)
                || !RewardMarketingRules.Flag(policy, "exchange", false))
            {
                throw new CustomerRewardExchangeDisabledException();
            }

            int units = proof.Units;
            if (units < 1 || units > 100)
            {
                throw new ArgumentException(
                    "교환 수량은 1~100단위로 선택해 주세요.");
            }

            // Per-unit rates default to 1000 mileage and 60 minutes. With the defaults, 3 units
            // cost 3000 mileage and grant 180 minutes.
            int exchangePoint = RewardMarketingRules.Number(
                policy,
                "exPoint",
                1000);
            int exchangeMinutes = RewardMarketingRules.Number(policy, "exMin", 60);
            if (exchangePoint < 1 || exchangeMinutes is < 1 or > 43200)
            {
                throw new ArgumentException(
                    "매장 교환 설정을 확인해 주세요.");
            }

            // Multiplying in long keeps 100 units times a large rate from overflowing int.
            long mileageCost = (long)proof.Units * exchangePoint;
            long grantedMinutes = (long)proof.Units * exchangeMinutes;
            // The grant lock is taken before grants are loaded, so the expiry sum and the
            // redemption see the same grant rows.
            AcquireMemberMileageGrantTransactionLock(
                connection,
                transaction);
            List<MemberMileageGrantSnapshot> grants = LoadRewardMileageOwnerGrants(
                    connection,
                    key,
                    new[]
                    {
                        state.member.MemberId,
                    },
                    transaction)
                .ToList();
            // Expired but unconsumed grant amounts still sit in the balance, so they are
            // subtracted. With a balance of 5000 and 3000 expired, only 2000 is spendable, and 3
            // units at 1000 are refused.
            long expiredMileage = grants.Where(
                    state.IsExpiredGrant)
                .Sum(x => x.RemainingAmount);
            if (
                mileageCost > Math.Max(0L, state.member.MileageBalance - expiredMileage))
            {
                throw new ArgumentException(
                    "일반 마일리지가 부족합니다.");
            }

            // A cost below minUse is still allowed when it spends exactly the whole balance. With
            // minUse 2000 and a balance of 1000, an exchange costing 1000 passes.
            if (
                mileageCost < RewardMarketingRules.Number(policy, "minUse", 0)
                && mileageCost != state.member.MileageBalance)
            {
                throw new ArgumentException(
                    "최소 사용 마일리지를 확인해 주세요.");
            }

            // The daily allowance is computed from the exchanges already recorded in current for
            // this member on nowUtc's day.
            if (grantedMinutes
                > CustomerRewardProjection.DailyRemaining(
                    state.current,
                    state.member.MemberId,
                    nowUtc))
            {
                throw new ArgumentException(
                    "오늘 교환할 수 있는 이용시간을 초과합니다.");
            }

            // The filter delegate is created on first use and cached in heldCouponFilter for later
            // calls on this mutation.
            long heldMinutes = LoadTimeCouponsForOwnerForSettlementCommit(
                    connection,
                    transaction,
                    key,
                    "Member",
                    state.member.MemberId)
                .Where(
                    heldCouponFilter ??= IsHeldCoupon)
                .Sum(c => (long)c.RemainingMinutes);
            // Caps the member's total of unexpired, uncanceled coupon minutes plus the new grant
            // at 35791393 minutes.
            if (
                heldMinutes + grantedMinutes
                > 35791393L)
            {
                throw new ArgumentException(
                    "보유 이용시간 한도를 초과합니다.");
            }

            // A copy taken before the exchange, so that grants changed by it can be found by
            // comparing with the list afterwards.
            MemberMileageGrantSnapshot[] before = grants.ToArray();
            (MemberProfileSnapshot Member, bool
                Changed) redeemed = store
                .ApplyRewardMileageExchange(
                    connection,
                    transaction,
                    key,
                    state.current,
                    state.member,
                    grants,
                    proof.Units,
                    exchangePoint,
                    exchangeMinutes,
                    nowUtc,
                    "mx"
                    + RewardMarketingRules.Id(
                        state.member.MemberId.ToUpperInvariant()
                        + "|app|"
                        + proof.IdempotencyKey),
                    "마일리지 앱 시간교환");
            // From here on the redeemed member, with its reduced balance, is the one that gets
            // stored and reported.
            state.member = redeemed.Member;
            // Grant rows and their saved-time meta are written only when the exchange changed the
            // grant list.
            if (
                !before.SequenceEqual(grants))
            {
                SaveRewardMileageChangedGrants(
                    connection,
                    transaction,
                    key,
                    before,
                    grants);
                UpsertMeta(
                    connection,
                    transaction,
                    LastMemberMileageGrantsSavedKey,
                    nowUtc.ToString("O"));
            }

            // When the loader reported a stale duplicate row, it is deleted in the same
            // transaction before the member is upserted under its stored id.
            if (staleRowKey.Length > 0)
            {
                using NpgsqlCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText
                    = "DELETE FROM members WHERE row_key=@id;";
                command.Parameters.AddWithValue("id", staleRowKey);
                command.ExecuteNonQuery();
            }

            // The member is written back under the stored id form and checked against the stored
            // revision, not under the id carried by the proof.
            UpsertMember(
                connection,
                transaction,
                NormalizeMemberForStorage(
                    state.member with
                    {
                        MemberId = storedMemberId
                    }),
                key,
                storedMemberId,
                storedRevision,
                nowUtc);
            UpsertMeta(
                connection,
                transaction,
                LastMembersSavedKey,
                nowUtc.ToString("O"));
            // Reads the last entry of mileageExchanges as the record the exchange just appended.
            // An empty array here would throw.
            JsonNode exchange = RewardMarketingRules
                .Array(
                    state.current,
                    "mileageExchanges")[^1]!;
            // These fields are what the replay branch above reads back for a repeated request.
            exchange["appIdempotencyKey"] = proof.IdempotencyKey;
            exchange["units"] = proof.Units;
            exchange["mileageAfter"] = state.member.MileageBalance;
            exchange["remainingMinutesAfter"] = heldMinutes + grantedMinutes;
            exchange["dailyRemainingMinutes"]
                = CustomerRewardProjection.DailyRemaining(
                    state.current,
                    state.member.MemberId,
                    nowUtc);
            // Checked arithmetic makes a revision overflow throw instead of wrapping to a negative
            // value.
            state.current["revision"]
                = checked(RewardMarketingRules.Number(
                      state.current,
                      "revision",
                      0)
                  + 1);
            this.response = new CustomerRewardExchangeResponse(
                nowUtc.ToString("O"),
                state.member.MileageBalance,
                (heldMinutes + grantedMinutes) * 60L,
                RewardMarketingRules.Number(
                    exchange,
                    "dailyRemainingMinutes",
                    0));
            return state.current;
        }

        /// <summary>
        /// A coupon counts as held unless it was payment-canceled. One with a blank expiry never
        /// expires, and otherwise its local expiry must still be later than nowUtc.
        /// </summary>
        internal bool IsHeldCoupon(TimeCouponSnapshot coupon)
        {
            return !coupon.IsPaymentCanceled
                   && (string.IsNullOrWhiteSpace(
                           coupon.ExpiresAtLocal)
                       || RewardMileageLocalExpiry(coupon.ExpiresAtLocal)
                       > nowUtc);
        }
    }

    private sealed class CustomerRewardExchangeScope
    {
        public MemberProfileSnapshot? member;
        public JsonObject? current;
        public ElbeDexStore.CustomerRewardExchangeMutation? mutation;

        /// <summary>
        /// Matches members through SameProductMileageMember, while the idempotency key must match
        /// exactly, including case.
        /// </summary>
        internal bool IsSameRequest(JsonNode e)
        {
            return SameProductMileageMember(
                       RewardMarketingRules.Text(e, "memberId", ""),
                       member.MemberId)
                   && RewardMarketingRules.Text(
                          e,
                          "appIdempotencyKey",
                          "")
                   == mutation.proof.IdempotencyKey;
        }

        /// <summary>
        /// A grant counts as expired only when it belongs to the current member, still has a
        /// remaining amount, and has a real expiry (DateTime.MinValue means none) at or before
        /// nowUtc. A grant expiring exactly at nowUtc is already expired.
        /// </summary>
        internal bool IsExpiredGrant(MemberMileageGrantSnapshot g)
        {
            if (RewardMileageGrantBelongsToCurrentMember(
                    current,
                    g)
                && g.RemainingAmount > 0
                && (RewardMarketingRules.Utc(g.ExpiresAtUtc)
                    is var expiresAtUtc
                    && expiresAtUtc != DateTime.MinValue))
            {
                return expiresAtUtc <= mutation.nowUtc;
            }

            return false;
        }
    }

    /// <summary>
    /// Holds the event and grant state that game-mission grant processing filters and sorts
    /// against. grants maps slot ids to grants already issued.
    /// </summary>
    private sealed class GameMissionGrantScope
    {
        public string gameKind;
        public LeagueOfLegendsMarketingEventSnapshot eventItem;
        public bool ranking;
        public LeagueOfLegendsMarketingEventSnapshot current;
        public JsonObject grants;
        public Func<
            KeyValuePair<string, JsonNode>,
            bool>? eventGrantFilter;

        /// <summary>
        /// Compares kind and event id ordinally with case, unlike EventPayoutScope.IsSameEvent,
        /// which ignores case in the event id.
        /// </summary>
        internal bool IsSameEvent(
            (string GameKind,
            LeagueOfLegendsMarketingEventSnapshot Event) pair)
        {
            return pair.GameKind == gameKind
                   && pair.Event.EventId == eventItem.EventId;
        }

        /// <summary>
        /// Tier events sort by the candidate tier's target value, and ranking events sort by prize
        /// rank. A missing tier list or an unknown tier yields double.MaxValue, so such candidates
        /// come last in an ascending order.
        /// </summary>
        internal double CandidateOrder(GameMissionGrantCandidateSnapshot candidate)
        {
            if (!ranking)
            {
                return current.GameMission.Tiers?.FirstOrDefault(
                              tier => tier.TierId
                              == candidate.TierId)
                          ?.TargetValue
                      ?? double.MaxValue;
            }

            return candidate.PrizeRank;
        }

        /// <summary>
        /// A candidate is open when no grant exists under its slot id. The id combines game kind,
        /// event, period, member, tier and rank, so changing any of these gives a different slot.
        /// </summary>
        internal bool IsOpenCandidate(GameMissionGrantCandidateSnapshot candidate)
        {
            return grants[
                       GameMissionGrantSlotId(
                           gameKind,
                           current.EventId,
                           candidate.PeriodKey,
                           candidate.MemberId,
                           candidate.TierId,
                           candidate.PrizeRank)]
                   is null;
        }

        /// <summary>
        /// Selects grant entries whose stored gameKind and eventId equal this scope's values
        /// exactly. Entries missing either field read as "" and do not match.
        /// </summary>
        internal bool IsEventGrant(KeyValuePair<string, JsonNode> pair)
        {
            return RewardMarketingRules.Text(
                       pair.Value,
                       "gameKind",
                       "")
                   == gameKind
                   && RewardMarketingRules.Text(
                          pair.Value,
                          "eventId",
                          "")
                   == current.EventId;
        }
    }

    private sealed class RequestedCandidateScope
    {
        public GameMissionGrantCandidateSnapshot requestedCandidate;

        /// <summary>
        /// Member ids are compared ignoring case.
        /// </summary>
        internal bool IsRequestedMember(GameMissionMemberProgressSnapshot member)
        {
            return string.Equals(
                member.MemberId,
                requestedCandidate.MemberId,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Holds the server-side progress found for a requested candidate and checks prizes and tiers
    /// against it.
    /// </summary>
    private sealed class VerifiedCandidateScope
    {
        public GameMissionMemberProgressSnapshot? verifiedMember;
        public GameMissionGrantCandidateSnapshot? candidate;
        public ElbeDexStore.RequestedCandidateScope? requested;
        public Predicate<GameMissionRewardTierSnapshot>? tierFilter;

        /// <summary>
        /// A rank prize applies only when its rank equals the verified member's rank, not the rank
        /// the candidate asked for.
        /// </summary>
        internal bool IsVerifiedRankPrize(GameMissionRankPrizeSnapshot prize)
        {
            return prize.Rank == verifiedMember.Rank;
        }

        /// <summary>
        /// The tier must be the requested one, and the verified progress must meet its target.
        /// Progress of 9 against a target of 10 fails.
        /// </summary>
        internal bool IsReachedRequestedTier(GameMissionRewardTierSnapshot tier)
        {
            return tier.TierId == requested.requestedCandidate.TierId
                   && verifiedMember.ProgressValue >= tier.TargetValue;
        }

        /// <summary>
        /// Compares tier ids with ordinal equality.
        /// </summary>
        internal bool IsCandidateTier(GameMissionRewardTierSnapshot tier)
        {
            return tier.TierId == candidate.TierId;
        }

        /// <summary>
        /// Uses the same comparison as IsCandidateTier.
        /// </summary>
        internal bool MatchesCandidateTier(GameMissionRewardTierSnapshot tier)
        {
            return tier.TierId == candidate.TierId;
        }
    }

    private sealed class RewardPayoutLookup
    {
        public string? resourceId;
        public LeagueOfLegendsMarketingRewardSnapshot? reward;

        /// <summary>
        /// Payout ids are compared ordinally and with case.
        /// </summary>
        internal bool IsResourcePayout(MarketingRewardPayoutSnapshot payout)
        {
            return payout.PayoutId == resourceId;
        }

        internal bool IsRewardProduct(ProductCatalogItemSnapshot item)
        {
            return item.ProductId == reward.ProductId;
        }
    }

    /// <summary>
    /// Scopes payout lookups to one event. repeat decides whether members can earn several
    /// occurrences of a reward.
    /// </summary>
    private sealed class EventPayoutScope
    {
        public string? gameKind;
        public LeagueOfLegendsMarketingEventSnapshot? eventItem;
        public bool repeat;
        public LeagueOfLegendsMarketingEventSnapshot? current;

        /// <summary>
        /// Game kind must match exactly, while the event id ignores case.
        /// </summary>
        internal bool IsSameEvent(
            (string GameKind,
            LeagueOfLegendsMarketingEventSnapshot Event) pair)
        {
            return pair.GameKind == gameKind
                   && string.Equals(
                          pair.Event.EventId,
                          eventItem.EventId,
                          StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A non-repeating event always maps to occurrence 1. A repeating one clamps to at least 1,
        /// so 0 becomes 1 and 3 stays 3.
        /// </summary>
        internal int Occurrence(int value)
        {
            if (!repeat)
            {
                return 1;
            }

            return Math.Max(1, value);
        }

        /// <summary>
        /// Builds the key from the normalized, upper-cased member id, "|" and the occurrence. For a
        /// repeating event, a member "ab12" (left unchanged by normalization) with occurrence 0
        /// becomes "AB12|1".
        /// </summary>
        internal string PayoutKey(
            string memberId,
            int occurrence)
        {
            return InputSecurity.NormalizeMemberIdentifier(
                       memberId,
                       100,
                       "")
                       .ToUpperInvariant()
                   + "|"
                   + Occurrence(occurrence);
        }

        /// <summary>
        /// The payout's game kind and event id are normalized first (event id maximum length 80, ""
        /// as the fallback) and then compared ignoring case.
        /// </summary>
        internal bool IsEventPayout(MarketingRewardPayoutSnapshot payout)
        {
            return string.Equals(
                       MarketingGameKinds.Normalize(payout.GameKind),
                       gameKind,
                       StringComparison.OrdinalIgnoreCase)
                   && string.Equals(
                          InputSecurity.NormalizeIdentifier(
                              payout.EventId,
                              80,
                              ""),
                          current.EventId,
                          StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stored payouts pass through the same key builder, so they line up with keys built for
        /// new candidates.
        /// </summary>
        internal string PayoutKeyOf(MarketingRewardPayoutSnapshot payout)
        {
            return PayoutKey(
                payout.MemberId,
                payout.RewardOccurrenceIndex);
        }
    }

    private sealed class LegacyCandidateScope
    {
        public LegacyGameMissionRewardCandidateSnapshot candidate;

        /// <summary>
        /// Matches a reward by rank alone.
        /// </summary>
        internal bool IsCandidateRankReward(LeagueOfLegendsMarketingRewardSnapshot reward)
        {
            return reward.Rank == candidate.RewardRank;
        }
    }

    private sealed class RewardProductLookup
    {
        public LeagueOfLegendsMarketingRewardSnapshot? reward;
        public string? resourceId;

        /// <summary>
        /// Product ids are compared ordinally and with case.
        /// </summary>
        internal bool IsRewardProduct(ProductCatalogItemSnapshot item)
        {
            return item.ProductId == reward.ProductId;
        }

        internal bool IsResourcePayout(MarketingRewardPayoutSnapshot payout)
        {
            return payout.PayoutId == resourceId;
        }
    }

    /// <summary>
    /// Collects labels for places that still reference a member, running each count query on the
    /// caller's connection and transaction.
    /// </summary>
    private sealed class MemberReferenceScope
    {
        public NpgsqlConnection connection;
        public NpgsqlTransaction transaction;
        public List<string> occupied;
        public string memberId;

        internal void AddIfOccupied(
            string label,
            string sql,
            string parameterValue)
        {
            using NpgsqlCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue(
                "memberId",
                parameterValue);
            if (command.ExecuteScalar() is long count
                && count > 0)
            {
                occupied.Add(label);
            }
        }

        /// <summary>
        /// A link involves the member as either the member or the referrer, compared ignoring case.
        /// </summary>
        internal bool InvolvesMember(JsonNode link)
        {
            return string.Equals(
                       RewardMarketingRules.Text(
                           link,
                           "memberId",
                           ""),
                       memberId,
                       StringComparison.OrdinalIgnoreCase)
                   || string.Equals(
                          RewardMarketingRules.Text(
                              link,
                              "referrerMemberId",
                              ""),
                          memberId,
                          StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Status must be exactly "wait", while the member id ignores case.
        /// </summary>
        internal bool IsWaitingMemberLog(JsonNode log)
        {
            return RewardMarketingRules.Text(
                       log,
                       "status",
                       "")
                   == "wait"
                   && string.Equals(
                          RewardMarketingRules.Text(
                              log,
                              "memberId",
                              ""),
                          memberId,
                          StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ProductMileageMemberScope
    {
        public string memberId;

        /// <summary>
        /// These four checks all compare member ids through SameProductMileageMember, so they agree
        /// on what counts as the same member.
        /// </summary>
        internal bool IsOtherMemberGrant(ProductMileageGrantSnapshot g)
        {
            return !ElbeDexStore.SameProductMileageMember(
                g.MemberId,
                memberId);
        }

        internal bool IsOtherMemberPayment(ProductMileagePaymentSnapshot p)
        {
            return !ElbeDexStore.SameProductMileageMember(
                p.MemberId,
                memberId);
        }

        internal bool IsMemberGrant(ProductMileageGrantSnapshot g)
        {
            return ElbeDexStore.SameProductMileageMember(
                g.MemberId,
                memberId);
        }

        internal bool IsMemberPayment(ProductMileagePaymentSnapshot p)
        {
            return ElbeDexStore.SameProductMileageMember(
                p.MemberId,
                memberId);
        }
    }

    private sealed class ActiveProductMileageGrantScope
    {
        public string memberId;

        /// <summary>
        /// A grant is active when it is neither member-deleted nor revoked and belongs to the
        /// member.
        /// </summary>
        internal bool IsActiveMemberGrant(ProductMileageGrantSnapshot g)
        {
            return !g.IsMemberDeleted
                   && !g.IsRevoked
                   && ElbeDexStore.SameProductMileageMember(
                          g.MemberId,
                          memberId);
        }
    }

    /// <summary>
    /// Auto layout lets the runtime arrange the struct's fields, so it is not meant to be passed to
    /// native code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct MemberIdScope
    {
        public string memberId;
    }
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that base type also catch it.
/// </summary>
public sealed class MemberMileageTransactionConflictException(string message)
    : InvalidOperationException(message);

/// <summary>
/// Reports a retention pass over game detail data: how many items were examined, compacted and
/// deferred, with total sizes in bytes before and after. Being a record, it compares by value.
/// </summary>
public sealed record GameDetailRetentionResult(
    int Examined,
    int Compacted,
    int Deferred,
    long BytesBefore,
    long BytesAfter);
