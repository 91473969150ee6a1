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
    private static class apa
    {
        public static Predicate<string>? you;
        public static Func<char, bool>? yov;
        public static Func<MemberProfileSnapshot, MemberProfileSnapshot>? yow;
        public static Func<char, bool>? yox;
        public static Func<VanPaymentTransactionSnapshot, DateTime>? yoy;
        public static Func<string, string?>? yoz;
        public static Func<ProductOrderRecordSnapshot, ProductOrderRecordSnapshot>? ypa;
        public static Func<SeatLayoutSnapshot, SeatLayoutSnapshot>? ypb;
        public static Func<MemberMileageGrantSnapshot, MemberMileageGrantSnapshot>? ypc;
        public static Func<SeatSettlementDetailSnapshot, SeatSettlementDetailSnapshot>? ypd;
        public static Func<CashVaultEntrySnapshot, bool>? ype;
        public static Func<CashVaultShiftSnapshot, CashVaultShiftSnapshot>? ypf;
        public static Func<CashVaultEntrySnapshot, int>? ypg;
        public static Func<KioskCashEventSnapshot, KioskCashEventSnapshot>? yph;
        public static Func<KioskCashEventSnapshot, bool>? ypi;
        public static Func<CashVaultShiftSnapshot, bool>? ypj;
        public static Func<string, string>? ypk;
        public static Func<ProductOrderRecordSnapshot, DateTime>? ypl;
        public static Func<ProductOrderRecordSnapshot, DateTime>? ypm;
        public static Func<string, string>? ypn;
        public static Func<RiotLeagueGameDataSnapshot, RiotLeagueGameDataSnapshot>? ypo;
        public static Func<RiotValorantGameDataSnapshot, RiotValorantGameDataSnapshot>? ypp;
        public static Func<RiotLeagueGamePhaseSnapshot, RiotLeagueGamePhaseSnapshot>? ypq;
        public static Func<KioskGuestWaitingTicketSnapshot, KioskGuestWaitingTicketSnapshot>? ypr;
        public static Func<char, bool>? yps;
        public static Func<MarketingRewardPayoutSnapshot, MarketingRewardPayoutSnapshot>? ypt;
        public static Func<JsonNode, string>? ypu;
        public static Func<string, string>? ypv;
        public static Func<SeatSettlementDetailSnapshot, bool>? ypw;
        public static Func<SeatSettlementDetailSnapshot, string>? ypx;
        public static Func<JsonObject, RewardDiscountCouponSnapshot>? ypy;
        public static Func<MemberProfileSnapshot, bool>? ypz;
        public static Func<char, bool>? yqa;
        public static Func<char, bool>? yqb;
        public static Func<char, bool>? yqc;
        public static Func<SeatLayoutSnapshot, (string PcCode, string? SeatCode)?>? yqd;
    }

    private sealed partial class arw
    {
        /// <summary>
        /// A staff meal order counts only if it is not canceled, was ordered by this staff name
        /// (ignoring case), and is not already among the known ids, so no order is counted twice.
        /// </summary>
        internal bool zzp(ProductOrderRecordSnapshot o)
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
        /// Orders are grouped by the staff work date from the shifts, not the calendar date, so a
        /// shift that crosses midnight stays on one day.
        /// </summary>
        internal bool zzq(ProductOrderRecordSnapshot o)
        {
            return StaffMealPolicy.WorkDate(
                       DateTime.Parse(o.OrderedAtUtc).ToUniversalTime(),
                       shifts,
                       name)
                   == day;
        }

        internal bool zzr(StaffMealPlan p)
        {
            return string.Equals(
                       p.StaffName,
                       name,
                       StringComparison.OrdinalIgnoreCase)
                   && p.WorkDate == day;
        }
    }

    private sealed class atm
    {
        public BankTransferRefundRequestSnapshot? requested;
        public HashSet<string>? requestedOrders;
        public Func<BankTransferRefundRequestSnapshot, bool>? aach;
        public Func<KeyValuePair<string, int>, bool>? aaci;

        /// <summary>
        /// The request being processed is left out, and only completed refunds with a positive
        /// amount count as earlier refunds.
        /// </summary>
        internal bool aacj(BankTransferRefundRequestSnapshot item)
        {
            return item.RequestId != requested.RequestId
                   && item.Status == "completed"
                   && item.CompletedAmount > 0;
        }

        internal bool aack(KeyValuePair<string, int> pair)
        {
            return requestedOrders.Contains(pair.Key);
        }
    }

    private sealed class atq
    {
        public TimeCouponSnapshot? savedCoupon;

        internal bool aaco(KioskGuestWaitingTicketSnapshot ticket)
        {
            return string.Equals(
                ticket.CouponId,
                savedCoupon.CouponId,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class aty
    {
        public string memberId;
        public Dictionary<DateTime, DateTime>? databaseLocalDateCache;
        public ElbeDexStore? aada;

        /// <summary>
        /// The stored member id is normalized (at most 100 characters) before a case-insensitive
        /// comparison, so differently formatted ids of the same member match.
        /// </summary>
        internal bool aadb(SeatSettlementDetailSnapshot item)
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
        /// Each distinct UTC timestamp is converted to a database-local date only once. Later rows
        /// with the same timestamp reuse the cached date.
        /// </summary>
        internal DateTime aadc(SeatSettlementDetailSnapshot item)
        {
            DateTime a = ParseTimestampUtc(item.SettledAtUtc);
            if (!databaseLocalDateCache.TryGetValue(a, out DateTime b))
            {
                b = aada.ConvertUtcToDatabaseLocal(a).Date;
                databaseLocalDateCache[a] = b;
            }

            return b;
        }
    }

    private sealed class aud
    {
        public string[] searchTerms;

        internal bool aadk(KioskCashEventSnapshot item)
        {
            return ElbeDexStore.MatchesKioskCashEventSearch(
                item,
                searchTerms);
        }
    }

    private sealed class avb
    {
        public CustomerRewardExchangeRequest proof;
        public DateTime nowUtc;
        public CustomerRewardExchangeResponse response;
        public ElbeDexStore aaex;
        public Func<TimeCouponSnapshot, bool>? aaey;

        internal JsonObject aaez(
            NpgsqlConnection connection,
            NpgsqlTransaction transaction,
            string key,
            JsonObject current)
        {
            var state = new avc();
            state.aafb = this;
            state.current = current;
            // The member owner lock is taken before the member row is read, so two exchanges for
            // the same member run one after the other. Each one then sees the other's balance,
            // grants and exchange log.
            AcquireFinalSettlementCommitLocks(
                connection,
                transaction,
                [
                    CreateFinalSettlementOwnerLockKey(
                        "Member",
                        proof.VerifiedMemberId),
                ]);
            // If the member cannot be loaded for update, the exchange stops with a conflict
            // instead of running against a missing or moved record.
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

            ValidateCustomerRewardWriteProof(
                state.member,
                proof.CredentialRevision,
                nowUtc);
            // A matching exchange is an earlier one by the same member with the same app
            // idempotency key. This lookup runs before the policy and limit checks, so a retry
            // still gets its earlier answer after exchange is disabled or a limit is reached.
            JsonNode? existingExchange = RewardMarketingRules.Array(
                              state.current,
                              "mileageExchanges")
                          .FirstOrDefault(state.aafc);
            if (existingExchange is not null)
            {
                // Reusing a key with a different unit count is rejected rather than replayed.
                // Otherwise one key could stand for two different exchanges.
                if (
                    RewardMarketingRules.Number(existingExchange, "units", 0)
                    != proof.Units)
                {
                    throw new RewardMarketingConflictException(
                        "같은 요청 번호로 교환 수량을 바꿀 수 없습니다.");
                }

                // A replay rebuilds the response from the values stored on the first exchange.
                // Nothing is charged again. Stored remaining minutes are multiplied by 60 for the
                // response, so 90 stored gives 5400.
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
                // The document is returned unchanged, so the replay writes nothing new.
                return state.current;
            }

            JsonNode? policy = state.current["policy"];
            // Both the app flag and the general exchange flag must be on. A missing flag counts as
            // off.
            if (
                !RewardMarketingRules.Flag(policy, "appExchange", false)
                || !RewardMarketingRules.Flag(policy, "exchange", false))
            {
                throw new CustomerRewardExchangeDisabledException();
            }

            int units = proof.Units;
            // Units are limited to 1 through 100 per request.
            if (units < 1 || units > 100)
            {
                throw new ArgumentException(
                    "교환 수량은 1~100단위로 선택해 주세요.");
            }

            int exchangePoint = RewardMarketingRules.Number(
                policy,
                "exPoint",
                MaxFirstMemberDirectoryPageExcludedIds);
            int exchangeMinutes = RewardMarketingRules.Number(policy, "exMin", 60);
            // Each unit must cost at least one point and grant 1 to 43200 minutes. At the largest
            // values, 100 units grant 4,320,000 minutes, which is why the products are computed as
            // long.
            if (exchangePoint < 1 || exchangeMinutes is < 1 or > 43200)
            {
                throw new ArgumentException(
                    "매장 교환 설정을 확인해 주세요.");
            }

            // Cost is units times points per unit. For example, 3 units at 1000 points cost 3000.
            long mileageCost = (long)proof.Units * exchangePoint;
            long grantedMinutes = (long)proof.Units * exchangeMinutes;
            // The grant lock is taken before the grants are loaded, so the remaining amounts read
            // here cannot change before they are spent.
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
            // Grants that are past expiry but still hold a remainder are subtracted from the
            // spendable balance. For example, a balance of 5000 with 1200 expired leaves 3800. The
            // floor of zero keeps a balance smaller than its expired part from going negative.
            long expiredMileage = grants.Where(
                    state.aafd)
                .Sum(x => x.RemainingAmount);
            if (
                mileageCost > Math.Max(0L, state.member.MileageBalance - expiredMileage))
            {
                throw new ArgumentException(
                    "일반 마일리지가 부족합니다.");
            }

            // The minimum-use rule is waived when the cost equals the whole balance, so a member
            // can empty a balance that is below the minimum.
            if (
                mileageCost < RewardMarketingRules.Number(policy, "minUse", 0)
                && mileageCost != state.member.MileageBalance)
            {
                throw new ArgumentException(
                    "최소 사용 마일리지를 확인해 주세요.");
            }

            // The minutes granted must fit within what is left of today's exchange allowance for
            // this member.
            if (grantedMinutes
                > CustomerRewardProjection.DailyRemaining(
                    state.current,
                    state.member.MemberId,
                    nowUtc))
            {
                throw new ArgumentException(
                    "오늘 교환할 수 있는 이용시간을 초과합니다.");
            }

            // Only coupons that are not payment-canceled and have no expiry, or expire after now,
            // count toward what the member holds. The predicate is cached in a field the first
            // time it is used.
            long heldMinutes = LoadTimeCouponsForOwnerForSettlementCommit(
                    connection,
                    transaction,
                    key,
                    "Member",
                    state.member.MemberId)
                .Where(
                    aaey ??= aafa)
                .Sum(c => (long)c.RemainingMinutes);
            // Held time plus newly granted minutes must stay within the holding cap. Otherwise
            // nothing is changed.
            if (
                heldMinutes + grantedMinutes
                > 35791393L)
            {
                throw new ArgumentException(
                    "보유 이용시간 한도를 초과합니다.");
            }

            // A copy of the grants is taken before the exchange spends them. Afterwards the two
            // are compared element by element so that only changed grants are saved.
            MemberMileageGrantSnapshot[] before = grants.ToArray();
            (MemberProfileSnapshot Member, bool
                Changed) redeemed = aaex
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
            state.member = redeemed.Member;
            // The grants and their save timestamp are written only when the exchange actually
            // changed a grant.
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

            // A member found under an old row key has that row deleted before it is written back
            // under the stored id. This leaves a single row for the member.
            if (staleRowKey.Length > 0)
            {
                using NpgsqlCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText
                    = "DELETE FROM members WHERE row_key=@id;";
                command.Parameters.AddWithValue("id", staleRowKey);
                command.ExecuteNonQuery();
            }

            // The member is written under the stored id with the revision read at load time.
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
            // This reads the last entry in the exchange list, which relies on the exchange call
            // having appended the new entry there.
            JsonNode exchange = RewardMarketingRules
                .Array(
                    state.current,
                    "mileageExchanges")[^1]!;
            // These fields are stored on the entry so that a later retry can be matched and
            // answered from it.
            exchange["appIdempotencyKey"] = proof.IdempotencyKey;
            exchange["units"] = proof.Units;
            exchange["mileageAfter"] = state.member.MileageBalance;
            exchange["remainingMinutesAfter"] = heldMinutes + grantedMinutes;
            exchange["dailyRemainingMinutes"]
                = CustomerRewardProjection.DailyRemaining(
                    state.current,
                    state.member.MemberId,
                    nowUtc);
            // The revision is incremented in checked arithmetic. An overflow throws, which fails
            // the transaction instead of wrapping to a negative revision.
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
        /// A coupon with a blank expiry never expires. A payment-canceled coupon never counts.
        /// </summary>
        internal bool aafa(TimeCouponSnapshot coupon)
        {
            return !coupon.IsPaymentCanceled
                   && (string.IsNullOrWhiteSpace(
                           coupon.ExpiresAtLocal)
                       || RewardMileageLocalExpiry(coupon.ExpiresAtLocal)
                       > nowUtc);
        }
    }

    private sealed class avc
    {
        public MemberProfileSnapshot? member;
        public JsonObject? current;
        public ElbeDexStore.avb? aafb;

        /// <summary>
        /// Member ids are compared by the product-mileage member rule. The idempotency key must
        /// match exactly, including case.
        /// </summary>
        internal bool aafc(JsonNode e)
        {
            return SameProductMileageMember(
                       RewardMarketingRules.Text(e, "memberId", ""),
                       member.MemberId)
                   && RewardMarketingRules.Text(
                          e,
                          "appIdempotencyKey",
                          "")
                   == aafb.proof.IdempotencyKey;
        }

        /// <summary>
        /// A grant counts as expired only if it belongs to the current member, still has a
        /// remainder, and has a real expiry at or before now. An unparsable or absent expiry
        /// (MinValue) never counts as expired.
        /// </summary>
        internal bool aafd(MemberMileageGrantSnapshot g)
        {
            if (RewardMileageGrantBelongsToCurrentMember(
                    current,
                    g)
                && g.RemainingAmount > 0
                && (RewardMarketingRules.Utc(g.ExpiresAtUtc)
                    is var expiresAtUtc
                    && expiresAtUtc != DateTime.MinValue))
            {
                return expiresAtUtc <= aafb.nowUtc;
            }

            return false;
        }
    }

    private sealed class avh
    {
        public string gameKind;
        public LeagueOfLegendsMarketingEventSnapshot eventItem;
        public bool ranking;
        public LeagueOfLegendsMarketingEventSnapshot current;
        public JsonObject grants;
        public Func<
            KeyValuePair<string, JsonNode>,
            bool>? aafj;

        internal bool aafk(
            (string GameKind,
            LeagueOfLegendsMarketingEventSnapshot Event) pair)
        {
            return pair.GameKind == gameKind
                   && pair.Event.EventId == eventItem.EventId;
        }

        /// <summary>
        /// Without ranking, candidates sort by the target value of their tier. A tier that cannot
        /// be found sorts last through MaxValue. With ranking, candidates sort by prize rank.
        /// </summary>
        internal double aafl(GameMissionGrantCandidateSnapshot candidate)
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
        /// A candidate is still open only when no grant exists yet for its slot, which is built
        /// from game, event, period, member, tier and rank.
        /// </summary>
        internal bool aafm(GameMissionGrantCandidateSnapshot candidate)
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

        internal bool aafn(KeyValuePair<string, JsonNode> pair)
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

    private sealed class avj
    {
        public GameMissionGrantCandidateSnapshot requestedCandidate;

        internal bool aafp(GameMissionMemberProgressSnapshot member)
        {
            return string.Equals(
                member.MemberId,
                requestedCandidate.MemberId,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class avk
    {
        public GameMissionMemberProgressSnapshot? verifiedMember;
        public GameMissionGrantCandidateSnapshot? candidate;
        public ElbeDexStore.avj? aafq;
        public Predicate<GameMissionRewardTierSnapshot>? aafr;

        internal bool aafs(GameMissionRankPrizeSnapshot prize)
        {
            return prize.Rank == verifiedMember.Rank;
        }

        /// <summary>
        /// A tier applies only when it is the requested tier and the verified progress has reached
        /// its target.
        /// </summary>
        internal bool aaft(GameMissionRewardTierSnapshot tier)
        {
            return tier.TierId == aafq.requestedCandidate.TierId
                   && verifiedMember.ProgressValue >= tier.TargetValue;
        }

        internal bool aafu(GameMissionRewardTierSnapshot tier)
        {
            return tier.TierId == candidate.TierId;
        }

        internal bool aafv(GameMissionRewardTierSnapshot tier)
        {
            return tier.TierId == candidate.TierId;
        }
    }

    private sealed class avl
    {
        public string? resourceId;
        public LeagueOfLegendsMarketingRewardSnapshot? reward;

        internal bool aafw(MarketingRewardPayoutSnapshot payout)
        {
            return payout.PayoutId == resourceId;
        }

        internal bool aafx(ProductCatalogItemSnapshot item)
        {
            return item.ProductId == reward.ProductId;
        }
    }

    private sealed class avn
    {
        public string? gameKind;
        public LeagueOfLegendsMarketingEventSnapshot? eventItem;
        public bool repeat;
        public LeagueOfLegendsMarketingEventSnapshot? current;

        internal bool aafz(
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
        /// In a non-repeating event every payout is occurrence 1. In a repeating one, occurrences
        /// below 1 are raised to 1.
        /// </summary>
        internal int aaga(int value)
        {
            if (!repeat)
            {
                return 1;
            }

            return Math.Max(1, value);
        }

        /// <summary>
        /// The key is the normalized, upper-cased member id plus the occurrence. Payouts that
        /// differ only in case or in occurrences at or below 1 therefore collapse to one key.
        /// </summary>
        internal string aagb(
            string memberId,
            int occurrence)
        {
            return InputSecurity.NormalizeMemberIdentifier(
                       memberId,
                       100,
                       "")
                       .ToUpperInvariant()
                   + "|"
                   + aaga(occurrence);
        }

        /// <summary>
        /// Game kind and event id are normalized before a case-insensitive match, so stored
        /// variants of the same event are grouped together.
        /// </summary>
        internal bool aagc(MarketingRewardPayoutSnapshot payout)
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

        internal string aagd(MarketingRewardPayoutSnapshot payout)
        {
            return aagb(
                payout.MemberId,
                payout.RewardOccurrenceIndex);
        }
    }

    private sealed class avo
    {
        public LegacyGameMissionRewardCandidateSnapshot candidate;

        internal bool aage(LeagueOfLegendsMarketingRewardSnapshot reward)
        {
            return reward.Rank == candidate.RewardRank;
        }
    }

    private sealed class avp
    {
        public LeagueOfLegendsMarketingRewardSnapshot? reward;
        public string? resourceId;

        internal bool aagf(ProductCatalogItemSnapshot item)
        {
            return item.ProductId == reward.ProductId;
        }

        internal bool aagg(MarketingRewardPayoutSnapshot payout)
        {
            return payout.PayoutId == resourceId;
        }
    }

    private sealed class avr
    {
        public NpgsqlConnection connection;
        public NpgsqlTransaction transaction;
        public List<string> occupied;
        public string memberId;

        /// <summary>
        /// Any positive count from the query marks the label as occupied for this member. A
        /// non-long result is ignored.
        /// </summary>
        internal void aagi(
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
        /// A link involves the member whether the member is the referred side or the referrer.
        /// </summary>
        internal bool aagj(JsonNode link)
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
        /// Only log entries still in wait status for this member are matched.
        /// </summary>
        internal bool aagk(JsonNode log)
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

    private sealed class awa
    {
        public string memberId;

        internal bool aags(ProductMileageGrantSnapshot g)
        {
            return !ElbeDexStore.SameProductMileageMember(
                g.MemberId,
                memberId);
        }

        internal bool aagt(ProductMileagePaymentSnapshot p)
        {
            return !ElbeDexStore.SameProductMileageMember(
                p.MemberId,
                memberId);
        }

        internal bool aagu(ProductMileageGrantSnapshot g)
        {
            return ElbeDexStore.SameProductMileageMember(
                g.MemberId,
                memberId);
        }

        internal bool aagv(ProductMileagePaymentSnapshot p)
        {
            return ElbeDexStore.SameProductMileageMember(
                p.MemberId,
                memberId);
        }
    }

    private sealed class awb
    {
        public string memberId;

        /// <summary>
        /// Deleted-member and revoked grants are left out, even when they carry the same member id.
        /// </summary>
        internal bool aagw(ProductMileageGrantSnapshot g)
        {
            return !g.IsMemberDeleted
                   && !g.IsRevoked
                   && ElbeDexStore.SameProductMileageMember(
                          g.MemberId,
                          memberId);
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct avs
    {
        public string memberId;
    }
}

/// <summary>
/// Thrown when a member's mileage update conflicts with concurrent changes.
/// </summary>
public sealed class MemberMileageTransactionConflictException(string message)
    : InvalidOperationException(message);

public sealed record GameDetailRetentionResult(
    int Examined,
    int Compacted,
    int Deferred,
    long BytesBefore,
    long BytesAfter);
