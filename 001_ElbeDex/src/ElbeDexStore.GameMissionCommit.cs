/*
 * Commits one evaluation of a game mission event inside a single database transaction. It reloads
 * the marketing settings under a lock, checks that the game and event are still enabled, and
 * checks that the event's definition fingerprint matches the caller's. It then updates a JSON
 * ledger that holds event locks, periods and grants. A ranking period is finalized once the
 * evaluation allows it and every ranked member is confirmed, and after that the stored evaluation
 * replaces the caller's. Each grant candidate is checked again against server-side member data and
 * the mission's own rewards, and every new grant writes payouts, accounting, a chat notice and a
 * ledger entry before the encrypted ledger is saved and the transaction commits.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns the number of grants made, the distinct granted member ids and whether the period is
    /// finalized. It throws RewardMarketingConflictException when the definition or member state
    /// has changed, and ArgumentException for unverifiable candidates or an oversized ledger. Any
    /// throw happens before Commit, so the disposed transaction writes nothing.
    /// </summary>
    public GameMissionCommitResult CommitGameMissionEvaluation(
        string gameKind,
        LeagueOfLegendsMarketingEventSnapshot eventItem,
        GameMissionEvaluationSnapshot evaluation,
        ProductCatalogSnapshot catalog,
        DateTime utcNow)
    {
        using var operation = WorkAllocationTelemetry.Measure(MeasuredWork.GameCommit);
        EnsureCreated();
        // The normalized time is used for every timestamp written below, in round-trip "O" format.
        var now = GameMissionDefaults.AsUtc(utcNow);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // The lock is taken before the settings and ledger are read, so every read and the final
        // write happen under it.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var encryptionKey = GetCurrentEncryptionKey();
        var marketing = ReadGameMissionMarketingSettings(connection, transaction, encryptionKey);
        // Provider ids are compared ordinally after mapping both sides, and the event id must also
        // match. When no event matches, current is null, and the check below returns an empty
        // result.
        var current = GameMissionEvents(marketing)
            .FirstOrDefault(item => string.Equals(
                    GameMissionCompatibility.ProviderId(item.GameKind),
                    GameMissionCompatibility.ProviderId(gameKind),
                    StringComparison.Ordinal) &&
                string.Equals(item.Item2.EventId, eventItem.EventId, StringComparison.Ordinal)).Item2;
        // The game-level switch uses the raw gameKind, and any unrecognized kind counts as
        // disabled.
        var enabled = gameKind switch
        {
            "league-of-legends" => marketing.LeagueOfLegends is { IsEnabled: true },
            "valorant" => marketing.Valorant?.IsEnabled == true,
            "pubg-battlegrounds" => marketing.PubgBattlegrounds?.IsEnabled == true,
            _ => false,
        };
        // Nothing has been written yet, so returning here leaves the database untouched.
        if (!enabled || current?.IsEnabled != true || current.GameMission is null)
        {
            return new GameMissionCommitResult(0, Array.Empty<string>(), false);
        }

        // The caller evaluated against eventItem. If its fingerprint differs from the stored
        // event's, the evaluation may rest on old rules and must be redone.
        var definition = GameMissionDefinitionFingerprint(gameKind, current);
        if (definition != GameMissionDefinitionFingerprint(gameKind, eventItem))
        {
            throw new RewardMarketingConflictException("게임 미션 설정이 변경되어 집계를 다시 확인해야 합니다.");
        }

        var ledger = ReadGameMissionLedger(connection, transaction, encryptionKey);
        var consentingMemberIds = ReadGameMissionConsentingMembers(connection, transaction, encryptionKey);
        // This is true when any tier reward or ranking prize reward is mileage or product-mileage.
        // Only then are final-settlement commit locks taken for members.
        var shouldSettlementLockCandidates = (current.GameMission.Tiers ?? [])
            .SelectMany(tier => tier.Rewards ?? [])
            .Concat((current.GameMission.Ranking?.Prizes ?? []).SelectMany(prize => prize.Rewards ?? []))
            .Any(reward => reward.RewardType is "mileage" or "product-mileage");
        var eventId = GameMissionEventId(gameKind, current.EventId);
        // The ledger is expected to already contain the eventLocks, periods and grants objects. An
        // event lock stores the definition hash seen at first participation, and a later mismatch
        // blocks payment.
        var eventLocks = (JsonObject)ledger["eventLocks"]!;
        var existingEventLock = eventLocks[eventId];
        if (existingEventLock is not null &&
            RewardMarketingRules.Text(existingEventLock, "definitionHash") != definition)
        {
            throw new RewardMarketingConflictException("참여 후 변경된 게임 미션은 지급할 수 없습니다.");
        }

        var changed = false;
        // The lock is recorded only once there is participation, meaning members or pending
        // records. After that it is never replaced here.
        if ((evaluation.Members.Count > 0 || evaluation.HasPendingRecords) && eventLocks[eventId] is null)
        {
            eventLocks[eventId] = new JsonObject
            {
                ["gameKind"] = gameKind,
                ["eventId"] = current.EventId,
                ["definitionHash"] = definition,
                ["lockedAtUtc"] = now.ToString("O")
            };
            changed = true;
        }

        var periodId = GameMissionPeriodId(gameKind, current.EventId, evaluation.PeriodKey);
        var periods = (JsonObject)ledger["periods"]!;
        // A new period starts unfinalized with no pending ids. It only enters the ledger through
        // the assignment after this block.
        var period = (periods[periodId] as JsonObject) ?? new JsonObject
        {
            ["gameKind"] = gameKind,
            ["eventId"] = current.EventId,
            ["periodKey"] = evaluation.PeriodKey,
            ["isFinalized"] = false,
            ["pendingDataIds"] = new JsonArray()
        };
        var effectiveEvaluation = evaluation;
        // A finalized period reuses its stored evaluation, so later calls cannot change its
        // ranking or candidates. If the stored evaluation deserializes to null,
        // InvalidDataException is thrown.
        if (RewardMarketingRules.Flag(period, "isFinalized"))
        {
            effectiveEvaluation = JsonSerializer.Deserialize<GameMissionEvaluationSnapshot>(
                    period["evaluation"],
                    SerializerOptions) ??
                throw new InvalidDataException("확정된 순위 기록을 읽을 수 없습니다.");
        }
        else
        {
            // The stored pending ids are merged with the new ones, and then resolved ids are
            // removed. For example, stored {a,b} with pending {c} and resolved {a} gives {b,c}. An
            // id found in both lists ends up removed, because removal runs last.
            var pendingIds = RewardMarketingRules.Array(period, "pendingDataIds")
                .Select(node => node?.ToString() ?? "")
                .ToHashSet(StringComparer.Ordinal);
            foreach (var id in evaluation.PendingDataIds ?? [])
            {
                pendingIds.Add(id);
            }

            foreach (var id in evaluation.ResolvedDataIds ?? [])
            {
                pendingIds.Remove(id);
            }

            effectiveEvaluation = evaluation with
            {
                HasPendingRecords = evaluation.HasPendingRecords || pendingIds.Count > 0
            };

            // The ids are sorted ordinally before comparing JSON text. The same set in a different
            // order then does not count as a change.
            var pendingArray = new JsonArray(pendingIds
                .Order(StringComparer.Ordinal)
                .Select(id => (JsonNode?)id)
                .ToArray());
            if (period["pendingDataIds"]?.ToJsonString() != pendingArray.ToJsonString())
            {
                period["pendingDataIds"] = pendingArray;
                changed = true;
            }

            // Only rank missions whose evaluation allows finalization get here. Member ids are
            // deduplicated and sorted case-insensitively before locks are requested.
            if (current.GameMission.Structure == "rank" &&
                effectiveEvaluation.CanFinalizeRanking)
            {
                var settlementCommitMemberIds = effectiveEvaluation.Members
                    .Select(member => member.MemberId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (shouldSettlementLockCandidates)
                {
                    AcquireFinalSettlementCommitLocks(connection, transaction, settlementCommitMemberIds);
                }

                // Every ranked member must still consent, load and be grant-eligible. A single
                // failure throws and rolls back the whole commit, so the ranking is computed
                // again.
                foreach (var memberId in settlementCommitMemberIds)
                {
                    if (!consentingMemberIds.Contains(memberId) ||
                        !TryLoadMemberForMileageTransactionUpdate(
                            connection,
                            transaction,
                            encryptionKey,
                            memberId,
                            out var currentMember,
                            out _,
                            out _,
                            out _) ||
                        !RewardMarketingRules.IsGrantEligible(currentMember))
                    {
                        throw new RewardMarketingConflictException(
                            "참여 회원의 개인정보 동의 또는 이용 상태가 변경되어 순위를 다시 집계합니다.");
                    }
                }

                period["isFinalized"] = true;
                period["finalizedAtUtc"] = now.ToString("O");
                // The pending and resolved id lists are cleared from the stored copy. Finalized
                // periods do not use them.
                period["evaluation"] = JsonSerializer.SerializeToNode(
                    effectiveEvaluation with
                    {
                        PendingDataIds = Array.Empty<string>(),
                        ResolvedDataIds = Array.Empty<string>()
                    },
                    SerializerOptions);
                changed = true;
            }
        }

        // A new period is also saved when only the event lock changed. A finalized period is
        // always written back.
        if (changed || RewardMarketingRules.Flag(period, "isFinalized"))
        {
            periods[periodId] = period;
        }

        var grants = (JsonObject)ledger["grants"]!;
        var grantedMemberIds = new List<string>();
        var granted = 0;
        var isRanking = current.GameMission.Structure == "rank";
        // A ranking pays nothing until its period is finalized. Tier missions pay whatever
        // candidates the evaluation lists.
        IReadOnlyList<GameMissionGrantCandidateSnapshot> effectiveCandidates =
            isRanking && !RewardMarketingRules.Flag(period, "isFinalized")
            ? Array.Empty<GameMissionGrantCandidateSnapshot>()
            : effectiveEvaluation.GrantCandidates;
        // Candidates are ordered by prize rank or by tier rank, then by member id. This order
        // decides who is paid first if the payout limit stops the loop. First throws if a
        // candidate names a tier that is not in the mission.
        var candidates = effectiveCandidates
            .OrderBy(item => isRanking ? item.PrizeRank : GameMissionMetrics.TierRank(
                (current.GameMission.Tiers ?? [])
                    .First(tier => string.Equals(tier.TierId, item.TierId, StringComparison.Ordinal))))
            .ThenBy(item => item.MemberId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only members whose rewards pass IsGamingProductMileageReward go into this list. A
        // candidate whose member is not in rewardCommitMemberIds is skipped in the grant loop
        // below.
        var settlementCommitCandidateMemberIds = candidates
            .Where(item => GameMissionMarketingService.IsGamingProductMileageReward(
                catalog,
                item.Rewards))
            .Select(item => item.MemberId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (shouldSettlementLockCandidates)
        {
            AcquireFinalSettlementCommitLocks(connection, transaction, settlementCommitCandidateMemberIds);
        }
        var rewardCommitMemberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var memberId in settlementCommitCandidateMemberIds)
        {
            if (TryLoadMemberForMileageTransactionUpdate(
                    connection,
                    transaction,
                    encryptionKey,
                    memberId,
                    out var currentMember,
                    out _,
                    out _,
                    out _) &&
                RewardMarketingRules.IsGrantEligible(currentMember) &&
                consentingMemberIds.Contains(memberId))
            {
                rewardCommitMemberIds.Add(memberId);
            }
        }

        // Each candidate is matched to an evaluated member by ordinal id. A missing member or a
        // different period key throws and aborts the commit.
        foreach (var item in candidates)
        {
            var requestedCandidate = item;
            var verifiedMember = effectiveEvaluation.Members
                .FirstOrDefault(member => member.MemberId == requestedCandidate.MemberId);
            if (verifiedMember is null || requestedCandidate.PeriodKey != effectiveEvaluation.PeriodKey)
            {
                throw new ArgumentException("게임 미션의 지급 대상과 집계 기간을 확인해 주세요.");
            }

            // Rewards come from the mission definition, not from the request. A rank prize needs a
            // rank-eligible member whose rank equals the requested prize rank, and a tier needs
            // the tier among the member's achieved tiers.
            var verifiedRewards = isRanking
                ? verifiedMember.IsRankEligible && verifiedMember.Rank == requestedCandidate.PrizeRank
                    ? (current.GameMission.Ranking?.Prizes ?? [])
                        .FirstOrDefault(prize => prize.Rank == requestedCandidate.PrizeRank)?.Rewards
                    : null
                : verifiedMember.AchievedTierIds.Contains(requestedCandidate.TierId)
                    ? (current.GameMission.Tiers ?? [])
                        .FirstOrDefault(tier => tier.TierId == requestedCandidate.TierId)?.Rewards
                    : null;
            if (verifiedRewards is null)
            {
                throw new ArgumentException("서버에서 확인한 단계 또는 순위 보상만 지급할 수 있습니다.");
            }

            // The server's rewards, last data id and PC number replace whatever the request
            // carried.
            var candidate = requestedCandidate with
            {
                Rewards = verifiedRewards,
                SourceDataId = verifiedMember.LastDataId,
                PcNumber = verifiedMember.PcNumber
            };
            var slotId = GameMissionGrantSlotId(
                gameKind,
                current.EventId,
                candidate.PeriodKey,
                candidate.MemberId,
                candidate.TierId,
                candidate.PrizeRank);
            // An existing slot is skipped, so repeating a commit does not pay the same member,
            // period, tier or rank twice.
            if (grants[slotId] is not null)
            {
                continue;
            }

            // The count is taken again on every pass because grants are added inside this loop.
            // For example, with a limit of 3 and three grants already recorded for this event id,
            // the loop stops and later candidates get nothing.
            var existingGrantCount = grants.Count(kv => kv.Value?["eventId"]?.GetValue<string>() == current.EventId);
            if (current.RewardPayoutLimitCount > 0 && existingGrantCount >= current.RewardPayoutLimitCount)
            {
                break;
            }

            // These failures skip the candidate instead of throwing, so the other candidates can
            // still be paid.
            if (!MarketingParticipationPolicy.IsEligibleMemberId(candidate.MemberId) ||
                !rewardCommitMemberIds.Contains(candidate.MemberId) ||
                !TryLoadMemberForMileageTransactionUpdate(
                    connection,
                    transaction,
                    encryptionKey,
                    candidate.MemberId,
                    out var member,
                    out _,
                    out _,
                    out _) ||
                !SameProductMileageMember(member.MemberId, candidate.MemberId) ||
                !RewardMarketingRules.IsGrantEligible(member))
            {
                continue;
            }

            // This array runs in parallel with candidate.Rewards. The payout loop reads each entry
            // by the same index.
            var rewardsArray = new JsonArray(candidate.Rewards.Select(reward => (JsonNode)new JsonObject
            {
                ["type"] = reward.RewardType,
                ["name"] = reward.RewardName,
                ["amount"] = reward.Amount
            }).ToArray());
            var grant = new JsonObject
            {
                ["id"] = slotId,
                ["memberId"] = member.MemberId,
                ["camp"] = current.MissionTitle,
                ["cid"] = current.EventId,
                ["seat"] = candidate.PcNumber,
                ["rw"] = rewardsArray,
                ["sourceId"] = candidate.SourceDataId
            };
            // Marketing state is read again for each grant. Its revision is raised and the state
            // written back only when a coupon reward is present.
            var marketingState = ReadRewardMarketing(connection, transaction, encryptionKey);
            ApplyRewardMarketingAccounting(
                connection,
                transaction,
                encryptionKey,
                marketingState,
                grant,
                member,
                catalog,
                now);
            if (candidate.Rewards.Any(reward => reward.RewardType == "coupon"))
            {
                // checked makes an overflowing revision throw OverflowException instead of
                // wrapping around.
                marketingState["revision"] = checked(RewardMarketingRules.Number(marketingState, "revision") + 1);
                WriteRewardMarketing(connection, transaction, encryptionKey, marketingState);
            }

            // Any payout with the same derived id is removed before the new one is added, so
            // rewriting a slot replaces its records instead of duplicating them.
            var payouts = ReadRewardMarketingPayouts(connection, transaction, encryptionKey).ToList();
            var granted_items = new List<MarketingRewardPayoutSnapshot>();
            for (var day = 0; day < candidate.Rewards.Count; day++)
            {
                var reward = candidate.Rewards[day];
                var rewardJson = rewardsArray[day];
                // The id is derived from the slot id and the reward's position. Product and
                // mileage ids reuse it, and other ids are built from it with a "g" suffix.
                var resourceId = "rwr" + RewardMarketingRules.Id(slotId + "|" + day);
                payouts.RemoveAll(existing => existing.PayoutId == resourceId);
                var rewardType = RewardMarketingRules.Text(rewardJson, "type");
                var amount = RewardMarketingRules.Number(rewardJson, "amount");
                // A product is looked up only for product rewards. If it is not found, the product
                // id and name stay empty.
                var product = rewardType == "product"
                    ? catalog.Products.FirstOrDefault(item => item.ProductId == reward.ProductId)
                    : null;
                var productId = resourceId;
                var mileageId = resourceId;
                // The rank field uses PrizeRank when it is positive; otherwise it uses the tier's
                // 1-based position. The second tier gives 2, and an unknown tier gives -1 + 1 = 0.
                var payout = new MarketingRewardPayoutSnapshot(
                    productId,
                    mileageId,
                    gameKind,
                    current.EventId,
                    current.MissionTitle,
                    member.MemberId,
                    member.MemberName,
                    candidate.PcNumber,
                    reward.RewardType,
                    reward.RewardName,
                    amount,
                    rewardType == "product" ? amount : 0,
                    product?.ProductId ?? "",
                    product?.ProductName ?? "",
                    rewardType == "time" ? amount : 0,
                    rewardType == "mileage" || rewardType == "product-mileage" ? amount : 0,
                    candidate.PrizeRank > 0
                        ? candidate.PrizeRank
                        : (current.GameMission.Tiers ?? [])
                        .ToList()
                        .FindIndex(tier => string.Equals(tier.TierId, candidate.TierId, StringComparison.Ordinal)) + 1,
                    1,
                    candidate.SourceDataId,
                    now.ToString("O"),
                    "granted",
                    $"게임 미션 {candidate.PeriodKey} / {(isRanking ? $"{candidate.PrizeRank}위" : candidate.TierId)}",
                    RewardGrantChatMessage.CreateNoticeId(slotId),
                    resourceId + "g",
                    rewardType is "product" or "time" or "coupon" ? resourceId : "",
                    rewardType == "mileage" ? mileageId + "g" : "",
                    candidate.PeriodKey,
                    candidate.TierId,
                    candidate.PrizeRank,
                    day + 1);
                payouts.Add(payout);
                granted_items.Add(payout);
            }

            // The full payout list is written back, and the save time is recorded under its meta
            // key.
            WriteRewardMarketingPayouts(connection, transaction, encryptionKey, payouts);
            UpsertMeta(connection, transaction, LastMarketingRewardPayoutsSavedKey, now.ToString("O"));
            // The notice text names the final rank for rankings. For tiers it uses the metric
            // name, the target formatted with the ko-KR culture, so 1500 becomes "1,500", and the
            // metric unit.
            EnqueueRewardGrantChatNotice(
                connection,
                transaction,
                encryptionKey,
                slotId,
                granted_items,
                catalog,
                isRanking
                    ? $"최종 순위 {candidate.PrizeRank}위 달성"
                    : $"{GameMissionMetrics.DisplayName(current.GameMission.ProgressMetric)} {(current.GameMission.Tiers ?? []).First(tier => tier.TierId == candidate.TierId).TargetValue.ToString("#,0.########", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"))}{GameMissionMetrics.Unit(current.GameMission.ProgressMetric)} 달성");
            // The grant entry fills the slot, which the checks above read on later passes and
            // later commits.
            grants[slotId] = new JsonObject
            {
                ["gameKind"] = gameKind,
                ["eventId"] = current.EventId,
                ["periodKey"] = candidate.PeriodKey,
                ["memberId"] = member.MemberId,
                ["tierId"] = candidate.TierId,
                ["prizeRank"] = candidate.PrizeRank,
                ["grantedAtUtc"] = now.ToString("O"),
                ["rewards"] = JsonSerializer.SerializeToNode(candidate.Rewards, SerializerOptions)
            };
            grantedMemberIds.Add(member.MemberId);
            granted++;
            changed = true;
        }

        if (changed)
        {
            var json = ledger.ToJsonString();
            // The limit is 12 * 1024 * 1024 = 12,582,912 characters of JSON. Exceeding it throws
            // and discards every grant made in this call.
            if (json.Length > 12 * 1024 * 1024)
            {
                throw new ArgumentException("게임 미션 지급 원장 보관 한도에 도달했습니다.");
            }

            UpsertMeta(connection, transaction, GameMissionLedgerMetaKey, EncryptionServices.Encrypt(json, encryptionKey));
        }

        // Commit runs only after every write. The finalized flag is returned even when nothing was
        // granted.
        transaction.Commit();
        return new GameMissionCommitResult(
            granted,
            grantedMemberIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            RewardMarketingRules.Flag(period, "isFinalized"));
    }
}
