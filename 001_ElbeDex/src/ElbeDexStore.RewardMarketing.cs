/*
 * Queues reward-grant chat notices inside a caller's transaction and later delivers them as PC
 * messages to members sitting at connected PCs. Queuing stores one notice per grant id, together
 * with the member's retirement cutoff at that moment. Delivery re-checks every payout against the
 * current payout records, the member's eligibility and that stored cutoff, and drops notices that
 * no longer match. Notices whose member has no connected seat stay queued. Each delivered notice
 * gets a pc_messages row plus operation log entries, and the queue is rewritten only when it
 * shrank.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Runs within the caller's connection and transaction, so the queued notice is committed or
    /// rolled back together with the grant that produced it.
    /// </summary>
    private static void EnqueueRewardGrantChatNotice(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string key,
        string grantId, IReadOnlyList<MarketingRewardPayoutSnapshot> payouts,
        ProductCatalogSnapshot catalog,
        string achievementText = "")
    {
        if (payouts.Count == 0) return;
        // Member, event, game kind and grant time for the whole notice come from the first payout;
        // delivery later requires every payout to belong to the same member.
        MarketingRewardPayoutSnapshot representative = payouts[0];
        string noticeId = RewardGrantChatMessage.CreateNoticeId(grantId);
        List<PendingRewardGrantChatNotice> pending =
            ReadPendingRewardGrantChatNotices(connection, transaction, key);
        // The notice id is derived from the grant id, so enqueuing the same grant again leaves the
        // queue unchanged.
        if (pending.Any(item => item.Notice.NoticeId == noticeId)) return;
        // The member's current retirement cutoff text is stored with the notice. Delivery drops
        // the notice if this value has changed in the meantime.
        string cutoff = RewardMarketingRules.Text(ReadRewardMarketing(
            connection, transaction, key)["retiredMemberCutoffs"],
            representative.MemberId.ToUpperInvariant());
        pending.Add(new PendingRewardGrantChatNotice(new RewardGrantChatNoticeSnapshot(
            noticeId, representative.MemberId, representative.MemberName, representative.GameKind,
            representative.EventTitle, [.. payouts], representative.GrantedAtUtc, achievementText)
        {
            RewardProducts = RewardGrantChatImages.CreateProducts(payouts, catalog)
        }, cutoff));
        WritePendingRewardGrantChatNotices(connection, transaction, key, pending);
    }

    public RewardGrantChatDeliveryResult DeliverPendingRewardGrantChatNotices(
        IReadOnlyList<SeatLayoutSnapshot> seats, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(seats);
        EnsureCreated();
        using var connection = OpenConnection();
        using NpgsqlTransaction transaction = connection.BeginTransaction();
        // The lock is taken before reading the queue, so two concurrent deliveries cannot both
        // send the same notice.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        string key = GetCurrentEncryptionKey();
        List<PendingRewardGrantChatNotice> notices = ReadPendingRewardGrantChatNotices(
            connection, transaction, key);
        // An empty queue still commits, which releases the lock, and returns empty message and PC
        // lists.
        if (notices.Count == 0)
        {
            transaction.Commit();
            return new([], []);
        }
        // Payouts are indexed by id, keeping the first record for any duplicate id.
        Dictionary<string, MarketingRewardPayoutSnapshot> payouts = ReadRewardMarketingPayouts(
            connection, transaction, key)
            .GroupBy(payout => payout.PayoutId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        JsonObject state = ReadRewardMarketing(connection, transaction, key);
        List<PendingRewardGrantChatNotice> retained = [];
        List<PcMessageSnapshot> delivered = [];
        HashSet<string> clearedAccounts = new(StringComparer.OrdinalIgnoreCase);
        DateTime now = GameMissionDefaults.AsUtc(nowUtc);
        foreach (PendingRewardGrantChatNotice pending in notices)
        {
            RewardGrantChatNoticeSnapshot notice = pending.Notice;
            // A notice with a foreign id or no payouts is neither retained nor delivered, so it
            // disappears when the queue is rewritten.
            if (!RewardGrantChatMessage.IsRewardGrantId(notice.NoticeId) || notice.Payouts.Count == 0)
                continue;
            var noticePayouts = new List<MarketingRewardPayoutSnapshot>();
            foreach (MarketingRewardPayoutSnapshot item in notice.Payouts)
            {
                // A payout counts only if its current record still has the same key, game kind,
                // event and grant time, and its status is still "granted".
                if (!payouts.TryGetValue(item.PayoutId, out MarketingRewardPayoutSnapshot? current)
                    || current.PayoutKey != item.PayoutKey || current.GameKind != item.GameKind
                    || current.EventId != item.EventId || current.GrantedAtUtc != item.GrantedAtUtc
                    || !string.Equals(current.Status, "granted", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                noticePayouts.Add(current);
            }
            // If any payout failed the match, the whole notice is dropped rather than sent with
            // fewer payouts.
            if (noticePayouts.Count != notice.Payouts.Count)
                continue;
            string accountId = noticePayouts[0].MemberId;
            // The notice is also dropped if its payouts span several members, the member id is
            // ineligible, the retirement cutoff differs from the one stored at queuing, or the
            // member cannot be loaded or is no longer grant-eligible.
            if (noticePayouts.Any(payout => !SameProductMileageMember(payout.MemberId, accountId))
                || !MarketingParticipationPolicy.IsEligibleMemberId(accountId)
                || RewardMarketingRules.Text(state["retiredMemberCutoffs"], accountId.ToUpperInvariant())
                    != pending.RetirementCutoff
                || !TryLoadMemberForMileageTransactionUpdate(connection, transaction, key, accountId,
                    out MemberProfileSnapshot? member, out _, out _, out _)
                || !SameProductMileageMember(member.MemberId, accountId)
                || !RewardMarketingRules.IsGrantEligible(member))
            {
                continue;
            }
            // The member must be assigned to a seat whose client is connected and which has a PC
            // number; the first such seat in the list is used.
            SeatLayoutSnapshot? seat = seats.FirstOrDefault(seat =>
                seat.IsClientConnected && seat.AssignedMember is not null
                && SameProductMileageMember(seat.AssignedMember.MemberId, accountId)
                && !string.IsNullOrWhiteSpace(seat.PcNumber));
            if (seat is null)
            {
                // With no suitable seat, the notice is kept so that a later call can deliver it.
                retained.Add(pending);
                continue;
            }
            // The current member name and the revalidated payouts replace the values captured at
            // queuing.
            notice = notice with { MemberId = member.MemberId, MemberName = member.MemberName,
                Payouts = noticePayouts };
            PcMessageSnapshot message = NormalizeMessage(RewardGrantChatMessage.CreateMessage(
                notice, seat.PcNumber) with
                { SentAtUtc = now.ToString("O", CultureInfo.InvariantCulture) });
            using (var exists = connection.CreateCommand())
            {
                exists.Transaction = transaction;
                exists.CommandText = "SELECT EXISTS(SELECT 1 FROM pc_messages WHERE row_key=@id);";
                exists.Parameters.AddWithValue("id", message.MessageId);
                // A message with this id already exists, so the notice is dropped instead of being
                // inserted twice.
                if (exists.ExecuteScalar() is true) continue;
            }
            // Earlier messages on this PC that belong to a different member are cleared before the
            // new message is added.
            int cleared = ClearDifferentRewardGrantChatConversation(
                connection, transaction, key, message.PcNumber, member.MemberId);
            if (cleared > 0)
            {
                // This set is case-insensitive and holds PC numbers, not member ids, and it is
                // what the result reports.
                clearedAccounts.Add(message.PcNumber);
                // The "c" suffix on the message id keeps this log entry's id apart from the "s"
                // entry for the send below.
                InsertOperationLog(connection, transaction, key, NormalizeLog(new OperationLogSnapshot(
                    message.MessageId + "c", "message", "server", message.PcNumber, member.MemberId,
                    member.MemberName, "메세지 대화 정리",
                    $"{message.PcNumber} account changed; cleared {cleared:N0} previous messages.",
                    0, message.SentAtUtc)));
            }
            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO pc_messages (row_key, pc_number, payload, created_at_utc)
                    VALUES (@id, @pc, @payload, @created);
                    """;
                insert.Parameters.AddWithValue("id", message.MessageId);
                insert.Parameters.AddWithValue("pc", message.PcNumber);
                insert.Parameters.AddWithValue("payload", EncryptionServices.Encrypt(
                    JsonSerializer.Serialize(message, SerializerOptions), key));
                // created_at_utc uses the same instant that the message's SentAtUtc holds.
                insert.Parameters.AddWithValue("created", now);
                insert.ExecuteNonQuery();
            }
            InsertOperationLog(connection, transaction, key, NormalizeLog(new OperationLogSnapshot(
                message.MessageId + "s", "message", message.SenderKind, message.PcNumber,
                member.MemberId, member.MemberName, "메세지 전송",
                message.SenderName + ": " + message.Body, 0, message.SentAtUtc)));
            delivered.Add(message);
        }
        // The retained list contains only seatless notices, so a difference in count means
        // something was delivered or dropped and the queue must be rewritten.
        if (retained.Count != notices.Count)
            WritePendingRewardGrantChatNotices(connection, transaction, key, retained);
        transaction.Commit();
        return new RewardGrantChatDeliveryResult(delivered, [.. clearedAccounts]);
    }
}
