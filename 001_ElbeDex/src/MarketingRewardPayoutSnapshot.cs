/*
 * Immutable record of one marketing reward payout that links a member and event to the reward's
 * type, amount, quantity, product, service minutes and mileage, and to the message, log, coupon
 * and mission records tied to it. Status defaults to "granted", and the trailing identifiers
 * default to empty or zero.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed record MarketingRewardPayoutSnapshot(
    string PayoutId,
    string PayoutKey,
    string GameKind,
    string EventId,
    string EventTitle,
    string MemberId,
    string MemberName,
    string PcNumber,
    string RewardType,
    string RewardName,
    int Amount,
    int Quantity,
    string ProductId,
    string ProductName,
    int ServiceTimeMinutes,
    int MileageAmount,
    int RewardRank,
    int RewardOccurrenceIndex,
    string SourceDataId,
    string GrantedAtUtc,
    string Status = "granted",
    string Detail = "",
    string MessageId = "",
    string OperationLogId = "",
    string CouponId = "",
    string MileageLogId = "",
    string GameMissionPeriodKey = "",
    string GameMissionTierId = "",
    int GameMissionPrizeRank = 0,
    int GameMissionRewardSlot = 0
)
{
    /// <summary>
    /// Declared outside the positional parameters, so it stays empty unless an object initializer
    /// or with-expression sets it.
    /// </summary>
    public string SourceMatchId { get; init; } = "";
}
