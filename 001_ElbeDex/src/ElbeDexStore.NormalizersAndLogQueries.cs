/*
 * Converts chat messages, mileage grants, operation logs, kiosk waiting tickets and League,
 * Valorant and PUBG game-data snapshots into bounded, canonical copies, and builds and runs the
 * paged operation-log query. The normalizers rebuild each record with a `with` expression or a
 * constructor call. They fill blank IDs with fresh GUIDs and blank timestamps with the current
 * time, and write parsed times as round-trip "O" text. NormalizeOperationLogQuery runs first;
 * CountOperationLogs and LoadOperationLogPage then bind the same filter parameters through
 * ApplyOperationLogQueryCommand, so the count and the pages cover the same rows. The payload
 * readers decrypt, deserialize and renormalize stored records.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Parses the stored text with RoundtripKind, so a value written in "O" form keeps its
    /// DateTimeKind. A missing row, a non-string value or unparsable text gives null instead of
    /// throwing.
    /// </summary>
    private static DateTime? ReadMetaDate(NpgsqlConnection connection, string metaKey)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", metaKey);
        var value = command.ExecuteScalar() as string;
        return value is not null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Blank IDs become a 32-character GUID ("N" format) and a blank send time becomes now. Names
    /// are cut to 80 characters, the PC number to 64 and the body to 2,000. RewardProducts survives
    /// only when RewardGrantChatMessage.IsRewardGrant accepts the message; otherwise it is set to
    /// null.
    /// </summary>
    private static PcMessageSnapshot NormalizeMessage(PcMessageSnapshot message)
    {
        var messageId = string.IsNullOrWhiteSpace(message.MessageId) ? Guid.NewGuid().ToString("N") : message.MessageId.Trim();
        // A supplied send time is reparsed and re-rendered, so every stored value shares the "O"
        // format whatever text the client sent.
        var sentAtUtc = string.IsNullOrWhiteSpace(message.SentAtUtc)
            ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            : ParseTimestampUtc(message.SentAtUtc).ToString("O", CultureInfo.InvariantCulture);
        // SenderName is settled in its own step because the initializer below reads
        // message.SenderName again. The Korean fallback there applies only if this step yields
        // blank text.
        message = message with { SenderName = string.IsNullOrWhiteSpace(message.SenderName) ? "unknown" : InputSecurity.NormalizePlainText(message.SenderName, 80, false) };
        return message with
        {
            MessageId = InputSecurity.NormalizeIdentifier(messageId, 80, Guid.NewGuid().ToString("N")),
            PcNumber = InputSecurity.NormalizeIdentifier(message.PcNumber, 64, "-"),
            SenderKind = NormalizeMessageSenderKind(message.SenderKind),
            SenderName = string.IsNullOrWhiteSpace(message.SenderName) ? "알 수 없음" : message.SenderName.Trim(),
            Body = InputSecurity.NormalizePlainText(message.Body, 2_000, true),
            SentAtUtc = sentAtUtc,
            MemberId = InputSecurity.NormalizeMemberIdentifier(message.MemberId, 80, string.Empty),
            MemberName = InputSecurity.NormalizePlainText(message.MemberName, 80, false),
            BroadcastId = InputSecurity.NormalizeIdentifier(message.BroadcastId, 80, string.Empty),
            RewardProducts = RewardGrantChatMessage.IsRewardGrant(message)
                ? RewardGrantChatImages.NormalizeProducts(message.RewardProducts)
                : null
        };
    }

    /// <summary>
    /// Blank grant IDs get a GUID and a blank creation time becomes now. Text fields are capped: 80
    /// for identifiers, 120 for the title, 1,600 for the detail.
    /// </summary>
    private static MemberMileageGrantSnapshot NormalizeMemberMileageGrant(MemberMileageGrantSnapshot grant)
    {
        var grantId = string.IsNullOrWhiteSpace(grant.GrantId) ? Guid.NewGuid().ToString("N") : grant.GrantId.Trim();
        var createdAtUtc = string.IsNullOrWhiteSpace(grant.CreatedAtUtc)
            ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            : ParseTimestampUtc(grant.CreatedAtUtc).ToString("O", CultureInfo.InvariantCulture);
        // The Try form stores a missing or unreadable expiry as an empty string rather than
        // substituting a time.
        var expiresAtUtc = TryParseTimestampUtc(grant.ExpiresAtUtc, out var parsedExpiresAtUtc)
            ? parsedExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture)
            : string.Empty;
        // OriginalAmount is floored first so that Math.Clamp's maximum is never below its minimum
        // of zero; a negative maximum would make Clamp throw. For example, original -5 with
        // remaining 10 gives 0 and 0, and original 100 with remaining 130 gives 100 and 100.
        var originalAmount = Math.Max(0, grant.OriginalAmount);
        var remainingAmount = Math.Clamp(grant.RemainingAmount, 0, originalAmount);
        return grant with
        {
            GrantId = InputSecurity.NormalizeIdentifier(grantId, 80, Guid.NewGuid().ToString("N")),
            MemberId = InputSecurity.NormalizeMemberIdentifier(grant.MemberId, 80, string.Empty),
            SourceLogId = InputSecurity.NormalizeIdentifier(grant.SourceLogId, 80, string.Empty),
            OriginalAmount = originalAmount,
            RemainingAmount = remainingAmount,
            ExpiresAtUtc = expiresAtUtc,
            CreatedAtUtc = createdAtUtc,
            Source = NormalizeOperationLogSource(grant.Source),
            Title = InputSecurity.NormalizePlainText(grant.Title, 120, false),
            Detail = InputSecurity.NormalizePlainText(grant.Detail, 1_600, true),
            ConsumedByLedger = (grant.ConsumedByLedger ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Besides the shared ID, time and length rules, any log whose normalized kind equals "message"
    /// (ignoring case) gets a fixed Korean title whatever title was sent. Amount is floored at
    /// zero, and "system" is passed as the fallback argument for the kind.
    /// </summary>
    private static OperationLogSnapshot NormalizeLog(OperationLogSnapshot log)
    {
        var logId = string.IsNullOrWhiteSpace(log.LogId) ? Guid.NewGuid().ToString("N") : log.LogId.Trim();
        var createdAtUtc = string.IsNullOrWhiteSpace(log.CreatedAtUtc)
            ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            : ParseTimestampUtc(log.CreatedAtUtc).ToString("O", CultureInfo.InvariantCulture);
        var logKind = InputSecurity.NormalizeIdentifier(log.LogKind, 80, "system");
        // The title is normalized before the override is chosen, so logs of other kinds keep this
        // defaulted, length-capped title.
        log = log with { Title = string.IsNullOrWhiteSpace(log.Title) ? "log" : InputSecurity.NormalizePlainText(log.Title, 120, false) };
        var normalizedTitle = string.Equals(logKind, "message", StringComparison.OrdinalIgnoreCase) ? "메세지 전송" : log.Title;
        return log with
        {
            LogId = InputSecurity.NormalizeIdentifier(logId, 80, Guid.NewGuid().ToString("N")),
            LogKind = logKind,
            Source = NormalizeOperationLogSource(log.Source),
            PcNumber = InputSecurity.NormalizeIdentifier(log.PcNumber, 64, "-"),
            MemberId = InputSecurity.NormalizeMemberIdentifier(log.MemberId, 80, string.Empty),
            MemberName = InputSecurity.NormalizePlainText(log.MemberName, 80, false),
            Title = string.IsNullOrWhiteSpace(normalizedTitle) ? "로그" : normalizedTitle.Trim(),
            Detail = InputSecurity.NormalizePlainText(log.Detail, 2_000, true),
            Amount = Math.Max(0, log.Amount),
            CreatedAtUtc = createdAtUtc
        };
    }

    /// <summary>
    /// The positional constructor is filled field by field, so the argument order must match the
    /// record's parameter order exactly. The data ID falls back to the session ID, then to a GUID.
    /// Phases are normalized, entries with a blank name are dropped and at most 80 are kept. Start,
    /// end and submit times default to now; processed and attempt times stay empty when absent.
    /// Replay size is clamped to 0..134,217,728 bytes (128 MiB) and the attempt count to
    /// 0..1,000,000.
    /// </summary>
    private static RiotLeagueGameDataSnapshot NormalizeRiotLeagueGameDataForStorage(RiotLeagueGameDataSnapshot snapshot)
    {
        var sessionId = InputSecurity.NormalizeIdentifier(snapshot.SessionId, 120, string.Empty);
        var dataId = InputSecurity.NormalizeIdentifier(snapshot.DataId, 120, string.Empty);
        if (string.IsNullOrWhiteSpace(dataId))
        {
            dataId = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString("N") : sessionId;
        }
        return new RiotLeagueGameDataSnapshot(
            dataId,
            sessionId,
            InputSecurity.NormalizeIdentifier(snapshot.StoreId, 80, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.StoreName, 120, false).Trim(),
            NormalizeRiotEndpoint(snapshot.CounterServerEndpoint),
            InputSecurity.NormalizeIdentifier(snapshot.PcNumber, 64, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.MachineName, 120, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.UserName, 120, false).Trim(),
            InputSecurity.NormalizeIdentifier(snapshot.SummonerPuuid, 100, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.SummonerGameName, 80, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.SummonerTagLine, 20, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.SummonerDisplayName, 120, false).Trim(),
            (snapshot.Phases ?? Array.Empty<RiotLeagueGamePhaseSnapshot>())
                .Select(NormalizeRiotLeagueGamePhaseForStorage)
                .Where(phase => !string.IsNullOrWhiteSpace(phase.Phase))
                .Take(80)
                .ToList(),
            NormalizeRiotTimestampText(snapshot.StartedAtUtc, DateTime.UtcNow),
            NormalizeRiotTimestampText(snapshot.EndedAtUtc, DateTime.UtcNow),
            snapshot.CompletedNormally,
            InputSecurity.NormalizePlainText(snapshot.LocalGameDataJson, MaxRiotLeagueLocalGameDataJsonLength, false),
            InputSecurity.NormalizeIdentifier(snapshot.RiotMatchId, 80, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.RiotMatchDataJson, MaxRiotLeagueMatchDataJsonLength, false),
            CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus),
            InputSecurity.NormalizePlainText(snapshot.ProcessingMessage, 300, false).Trim(),
            NormalizeRiotTimestampText(snapshot.SubmittedAtUtc, DateTime.UtcNow),
            NormalizeRiotTimestampText(snapshot.ProcessedAtUtc, null),
            NormalizeRiotTimestampText(snapshot.LastProcessingAttemptAtUtc, null),
            NormalizeRiotTimestampText(snapshot.NextProcessingAttemptAtUtc, null),
            Math.Clamp(snapshot.ProcessingAttemptCount, 0, 1_000_000),
            InputSecurity.NormalizePlainText(snapshot.ReplayPath, 600, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.ReplayFileName, 180, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.ReplayMetadataJson, MaxRiotLeagueLocalGameDataJsonLength, false),
            InputSecurity.NormalizePlainText(snapshot.ReplayStoragePath, 600, false).Trim(),
            InputSecurity.NormalizeIdentifier(snapshot.ReplayContentHash, 128, string.Empty),
            Math.Clamp(snapshot.ReplaySizeBytes, 0, 128L * 1024 * 1024))
        {
            // DetailSummary is not a constructor parameter, so it is copied unchanged here.
            // Without this line it would revert to the property's default on every save and every
            // read.
            DetailSummary = snapshot.DetailSummary
        };
    }

    /// <summary>
    /// Caps the phase name at 40 characters and turns a missing or unparsable observation time into
    /// now. Callers then discard entries whose name comes back blank.
    /// </summary>
    private static RiotLeagueGamePhaseSnapshot NormalizeRiotLeagueGamePhaseForStorage(RiotLeagueGamePhaseSnapshot phase)
    {
        return new RiotLeagueGamePhaseSnapshot(
            InputSecurity.NormalizeIdentifier(phase.Phase, 40, string.Empty),
            NormalizeRiotTimestampText(phase.ObservedAtUtc, DateTime.UtcNow));
    }

    /// <summary>
    /// Follows the same shape as the League normalizer, with player fields in place of summoner
    /// fields and the League phase type reused. It allows a 100-character match ID instead of 80,
    /// has no replay fields, and applies the League JSON length constants.
    /// </summary>
    private static RiotValorantGameDataSnapshot NormalizeRiotValorantGameDataForStorage(RiotValorantGameDataSnapshot snapshot)
    {
        var sessionId = InputSecurity.NormalizeIdentifier(snapshot.SessionId, 120, string.Empty);
        var dataId = InputSecurity.NormalizeIdentifier(snapshot.DataId, 120, string.Empty);
        if (string.IsNullOrWhiteSpace(dataId))
        {
            dataId = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString("N") : sessionId;
        }
        return new RiotValorantGameDataSnapshot(
            dataId,
            sessionId,
            InputSecurity.NormalizeIdentifier(snapshot.StoreId, 80, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.StoreName, 120, false).Trim(),
            NormalizeRiotEndpoint(snapshot.CounterServerEndpoint),
            InputSecurity.NormalizeIdentifier(snapshot.PcNumber, 64, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.MachineName, 120, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.UserName, 120, false).Trim(),
            InputSecurity.NormalizeIdentifier(snapshot.PlayerPuuid, 100, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.PlayerGameName, 80, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.PlayerTagLine, 20, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.PlayerDisplayName, 120, false).Trim(),
            (snapshot.Phases ?? Array.Empty<RiotLeagueGamePhaseSnapshot>())
                .Select(NormalizeRiotLeagueGamePhaseForStorage)
                .Where(phase => !string.IsNullOrWhiteSpace(phase.Phase))
                .Take(80)
                .ToList(),
            NormalizeRiotTimestampText(snapshot.StartedAtUtc, DateTime.UtcNow),
            NormalizeRiotTimestampText(snapshot.EndedAtUtc, DateTime.UtcNow),
            snapshot.CompletedNormally,
            InputSecurity.NormalizePlainText(snapshot.LocalGameDataJson, MaxRiotLeagueLocalGameDataJsonLength, false),
            InputSecurity.NormalizeIdentifier(snapshot.RiotMatchId, 100, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.RiotMatchDataJson, MaxRiotLeagueMatchDataJsonLength, false),
            CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus),
            InputSecurity.NormalizePlainText(snapshot.ProcessingMessage, 300, false).Trim(),
            NormalizeRiotTimestampText(snapshot.SubmittedAtUtc, DateTime.UtcNow),
            NormalizeRiotTimestampText(snapshot.ProcessedAtUtc, null),
            NormalizeRiotTimestampText(snapshot.LastProcessingAttemptAtUtc, null),
            NormalizeRiotTimestampText(snapshot.NextProcessingAttemptAtUtc, null),
            Math.Clamp(snapshot.ProcessingAttemptCount, 0, 1_000_000))
        {
            DetailSummary = snapshot.DetailSummary
        };
    }

    /// <summary>
    /// The PUBG variant routes the shard through PubgShardDefaults and caps the replay metadata and
    /// JSON payloads with the PUBG length constants. Timestamps, processing fields and the endpoint
    /// follow the Riot rules, including the League processing-status set.
    /// </summary>
    private static PubgGameDataSnapshot NormalizePubgGameDataForStorage(PubgGameDataSnapshot snapshot)
    {
        var sessionId = InputSecurity.NormalizeIdentifier(snapshot.SessionId, 120, string.Empty);
        var dataId = InputSecurity.NormalizeIdentifier(snapshot.DataId, 120, string.Empty);
        if (string.IsNullOrWhiteSpace(dataId))
        {
            dataId = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString("N") : sessionId;
        }
        return new PubgGameDataSnapshot(
            dataId,
            sessionId,
            InputSecurity.NormalizeIdentifier(snapshot.StoreId, 80, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.StoreName, 120, false).Trim(),
            NormalizeRiotEndpoint(snapshot.CounterServerEndpoint),
            InputSecurity.NormalizeIdentifier(snapshot.PcNumber, 64, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.MachineName, 120, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.UserName, 120, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.PlayerName, 80, false).Trim(),
            NormalizePubgShard(snapshot.Shard),
            InputSecurity.NormalizeIdentifier(snapshot.AccountId, 100, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.ReplayPath, 600, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.ReplayFileName, 180, false).Trim(),
            InputSecurity.NormalizePlainText(snapshot.ReplayMetadataJson, MaxPubgLocalGameDataJsonLength, false),
            NormalizeRiotTimestampText(snapshot.StartedAtUtc, DateTime.UtcNow),
            NormalizeRiotTimestampText(snapshot.EndedAtUtc, DateTime.UtcNow),
            snapshot.CompletedNormally,
            InputSecurity.NormalizePlainText(snapshot.LocalGameDataJson, MaxPubgLocalGameDataJsonLength, false),
            InputSecurity.NormalizeIdentifier(snapshot.PubgMatchId, 120, string.Empty),
            InputSecurity.NormalizePlainText(snapshot.PubgMatchDataJson, MaxPubgMatchDataJsonLength, false),
            CentralRiotLeagueGameProcessingStatuses.Normalize(snapshot.ProcessingStatus),
            InputSecurity.NormalizePlainText(snapshot.ProcessingMessage, 300, false).Trim(),
            NormalizeRiotTimestampText(snapshot.SubmittedAtUtc, DateTime.UtcNow),
            NormalizeRiotTimestampText(snapshot.ProcessedAtUtc, null),
            NormalizeRiotTimestampText(snapshot.LastProcessingAttemptAtUtc, null),
            NormalizeRiotTimestampText(snapshot.NextProcessingAttemptAtUtc, null),
            Math.Clamp(snapshot.ProcessingAttemptCount, 0, 1_000_000))
        {
            DetailSummary = snapshot.DetailSummary
        };
    }

    private static string NormalizePubgShard(string value)
    {
        return PubgShardDefaults.Normalize(value);
    }

    /// <summary>
    /// A parsable value is returned as "O" text. Otherwise the fallback is passed through
    /// NormalizeTimestampUtc, or an empty string is returned when the fallback is null. Callers
    /// pass DateTime.UtcNow for times that must exist and null for optional ones such as
    /// ProcessedAtUtc.
    /// </summary>
    private static string NormalizeRiotTimestampText(string? value, DateTime? fallbackUtc)
    {
        if (TryParseTimestampUtc(value, out var parsed))
        {
            return parsed.ToString("O", CultureInfo.InvariantCulture);
        }
        if (!fallbackUtc.HasValue)
        {
            return string.Empty;
        }
        return NormalizeTimestampUtc(fallbackUtc.Value).ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Accepts only absolute http or https URLs; relative paths and other schemes return an empty
    /// string. The query and fragment are removed and trailing slashes trimmed, so a URL with path
    /// /api/, a query and a fragment comes back ending in /api.
    /// </summary>
    private static string NormalizeRiotEndpoint(string? value)
    {
        var candidate = InputSecurity.NormalizePlainText(value, 300, false).Trim();
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return string.Empty;
        }
        var builder = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        return builder.Uri.ToString().TrimEnd('/');
    }

    /// <summary>
    /// Normalizes each ticket, drops those without a guest number, and collapses duplicate ticket
    /// IDs case-insensitively, keeping the last occurrence in input order. It then sorts by
    /// creation time with LINQ's stable OrderBy, so ties keep their grouped order. A null sequence
    /// yields an empty list. Normalization runs before grouping, so a ticket with a blank TicketId
    /// is grouped under its coupon ID.
    /// </summary>
    private static List<KioskGuestWaitingTicketSnapshot> NormalizeKioskGuestWaitingTickets(IEnumerable<KioskGuestWaitingTicketSnapshot> tickets)
    {
        return (tickets ?? Array.Empty<KioskGuestWaitingTicketSnapshot>())
            .Select(NormalizeKioskGuestWaitingTicket)
            .Where(ticket => !string.IsNullOrWhiteSpace(ticket.GuestNumber))
            .GroupBy(ticket => ticket.TicketId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .OrderBy(ticket => ParseTimestampUtc(ticket.CreatedAtUtc))
            .ToList();
    }

    /// <summary>
    /// TicketId falls back to the coupon ID, and the guest number is reduced to digits. The
    /// purchase time becomes local "yyyy-MM-dd HH:mm:ss" text, and duration and amount are floored
    /// at zero. A blank payment method gets a fixed Korean default.
    /// </summary>
    private static KioskGuestWaitingTicketSnapshot NormalizeKioskGuestWaitingTicket(KioskGuestWaitingTicketSnapshot ticket)
    {
        var couponId = InputSecurity.NormalizeIdentifier(ticket.CouponId, 80, "");
        var ticketId = InputSecurity.NormalizeIdentifier(string.IsNullOrWhiteSpace(ticket.TicketId) ? couponId : ticket.TicketId, 80, Guid.NewGuid().ToString("N"));
        var guestNumber = NormalizeGuestWaitingNumber(ticket.GuestNumber);
        var purchasedAtLocal = NormalizeLocalTimestamp(ticket.PurchasedAtLocal);
        var createdAtUtc = string.IsNullOrWhiteSpace(ticket.CreatedAtUtc)
            ? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            : ParseTimestampUtc(ticket.CreatedAtUtc).ToString("O", CultureInfo.InvariantCulture);
        return ticket with
        {
            TicketId = ticketId,
            CouponId = couponId,
            GuestNumber = guestNumber,
            PlanName = InputSecurity.NormalizePlainText(ticket.PlanName, 80, false),
            DurationMinutes = Math.Max(0, ticket.DurationMinutes),
            Amount = Math.Max(0, ticket.Amount),
            PaymentMethod = string.IsNullOrWhiteSpace(ticket.PaymentMethod) ? "현금" : InputSecurity.NormalizePlainText(ticket.PaymentMethod, 40, false),
            PurchasedAtLocal = purchasedAtLocal,
            CreatedAtUtc = createdAtUtc,
            SeatMovePassword = TimeBillingCalculator.NormalizeGuestSeatMovePassword(ticket.SeatMovePassword)
        };
    }

    /// <summary>
    /// Removes an optional "GUEST-" prefix in any case, then keeps only the first five digits: "
    /// guest-00123 " gives "00123" and "GUEST-1234567" gives "12345". char.IsDigit also accepts
    /// non-ASCII decimal digits. Input with no digits at all, including null or blank input, goes
    /// to NormalizeIdentifier with a 20-character cap instead.
    /// </summary>
    private static string NormalizeGuestWaitingNumber(string? guestNumber)
    {
        var value = (guestNumber ?? string.Empty).Trim();
        if (value.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase))
        {
            value = value[6..];
        }
        var digitsOnly = new string(value.Where(char.IsDigit).ToArray());
        return string.IsNullOrWhiteSpace(digitsOnly)
            ? InputSecurity.NormalizeIdentifier(value, 20, "")
            : digitsOnly.Length > 5 ? digitsOnly[..5] : digitsOnly;
    }

    /// <summary>
    /// DateTimeStyles.None applies no UTC conversion, and the output drops fractional seconds.
    /// Unreadable or missing input becomes the server's current local time rather than an error.
    /// </summary>
    private static string NormalizeLocalTimestamp(string? value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Multiplies in 64-bit arithmetic and caps the result at int.MaxValue; page 3 with size 50
    /// gives 100. A huge page number yields int.MaxValue instead of overflowing, and
    /// LoadOperationLogPage treats that exact value as past the end.
    /// </summary>
    private static int CalculateQueryPageOffset(int page, int pageSize)
    {
        return (int)Math.Min(int.MaxValue, ((long)page - 1) * pageSize);
    }

    private static OperationLogQuery NormalizeOperationLogQuery(OperationLogQueryRequest? request)
    {
        var nowUtc = DateTime.UtcNow;
        var endAtUtc = TryParseTimestampUtc(request?.EndAtUtc, out var parsedEnd) ? parsedEnd : nowUtc;
        var startAtUtc = TryParseTimestampUtc(request?.StartAtUtc, out var parsedStart) ? parsedStart : endAtUtc.AddDays(-MaxOperationLogRangeDays);
        if (startAtUtc > endAtUtc)
        {
            (startAtUtc, endAtUtc) = (endAtUtc, startAtUtc);
        }
        var maximumRange = TimeSpan.FromDays(MaxOperationLogRangeDays);
        // Runs after the swap, so the span measured here is never negative.
        if (endAtUtc - startAtUtc > maximumRange)
        {
            startAtUtc = endAtUtc.Subtract(maximumRange);
        }
        var logKind = (request?.LogKind ?? string.Empty).Trim();
        logKind = string.Equals(logKind, "all", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : InputSecurity.NormalizeIdentifier(logKind, 80, "");
        var normalizedSearchText = InputSecurity.NormalizePlainText(request?.SearchText, 200, false);
        var searchTerms = normalizedSearchText
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(8)
            .ToArray();
        // A requested size below 20 is raised to 20 rather than rejected.
        var pageSize = Math.Clamp(request?.PageSize ?? DefaultOperationLogPageSize, 20, MaxOperationLogPageSize);
        var page = Math.Max(1, request?.Page ?? 1);
        return new OperationLogQuery(startAtUtc, endAtUtc, logKind, searchTerms, page, pageSize);
    }

    /// <summary>
    /// Filters only by time range and kind, exactly as LoadOperationLogPage does. COUNT(*) arrives
    /// as a long and is capped at int.MaxValue; any other scalar type goes through Convert.ToInt32,
    /// with null counted as zero.
    /// </summary>
    private static int CountOperationLogs(NpgsqlConnection connection, OperationLogQuery query)
    {
        using var command = connection.CreateCommand();
        ApplyOperationLogQueryCommand(command, query);
        command.CommandText = """
SELECT COUNT(*)
FROM operation_logs
WHERE created_at_utc >= @startAtUtc
  AND created_at_utc <= @endAtUtc
  AND (@logKind = '' OR log_kind = @logKind);
""";
        var value = command.ExecuteScalar();
        return value is long count ? (int)Math.Min(int.MaxValue, count) : Convert.ToInt32(value ?? 0, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns one page, newest first, with row_key DESC breaking ties between equal creation
    /// times. An offset of int.MaxValue, the cap from CalculateQueryPageOffset, returns an empty
    /// list without querying. Payloads that deserialize to null are skipped, so a page can hold
    /// fewer than PageSize entries.
    /// </summary>
    private static List<OperationLogSnapshot> LoadOperationLogPage(
        NpgsqlConnection connection,
        string encryptionKey,
        OperationLogQuery query,
        int offset)
    {
        var result = new List<OperationLogSnapshot>();
        if (offset == int.MaxValue)
        {
            return result;
        }
        using var command = connection.CreateCommand();
        ApplyOperationLogQueryCommand(command, query);
        command.Parameters.AddWithValue("limit", query.PageSize);
        command.Parameters.AddWithValue("offset", offset);
        command.CommandText = """
SELECT payload
FROM operation_logs
WHERE created_at_utc >= @startAtUtc
  AND created_at_utc <= @endAtUtc
  AND (@logKind = '' OR log_kind = @logKind)
ORDER BY created_at_utc DESC, row_key DESC
LIMIT @limit OFFSET @offset;
""";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Decrypt or JSON errors from ReadOperationLogPayload propagate to the caller and end
            // the read.
            var log = ReadOperationLogPayload(reader.GetString(0), encryptionKey);
            if (log is not null)
            {
                result.Add(log);
            }
        }
        return result;
    }

    /// <summary>
    /// Both SQL texts must use exactly these three parameter names; an empty LogKind disables the
    /// kind filter.
    /// </summary>
    private static void ApplyOperationLogQueryCommand(NpgsqlCommand command, OperationLogQuery query)
    {
        command.Parameters.AddWithValue("startAtUtc", query.StartAtUtc);
        command.Parameters.AddWithValue("endAtUtc", query.EndAtUtc);
        command.Parameters.AddWithValue("logKind", query.LogKind);
    }

    /// <summary>
    /// Runs the decrypted log through NormalizeLog, so logs read back obey the same limits as logs
    /// being written. It has no catch, unlike the game-data readers.
    /// </summary>
    private static OperationLogSnapshot? ReadOperationLogPayload(string encryptedPayload, string encryptionKey)
    {
        var log = JsonSerializer.Deserialize<OperationLogSnapshot>(EncryptionServices.Decrypt(encryptedPayload, encryptionKey), SerializerOptions);
        return log == null ? null : NormalizeLog(log);
    }

    /// <summary>
    /// Any exception from decryption, JSON parsing or normalization is swallowed and returned as
    /// null, the same result as a payload that deserializes to null.
    /// </summary>
    private static RiotLeagueGameDataSnapshot? ReadRiotLeagueGameDataPayload(string encryptedPayload, string encryptionKey)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<RiotLeagueGameDataSnapshot>(EncryptionServices.Decrypt(encryptedPayload, encryptionKey), SerializerOptions);
            return snapshot is null ? null : NormalizeRiotLeagueGameDataForStorage(snapshot);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Valorant counterpart of the League reader, with the same catch-all that returns null.
    /// </summary>
    private static RiotValorantGameDataSnapshot? ReadRiotValorantGameDataPayload(string encryptedPayload, string encryptionKey)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<RiotValorantGameDataSnapshot>(EncryptionServices.Decrypt(encryptedPayload, encryptionKey), SerializerOptions);
            return snapshot is null ? null : NormalizeRiotValorantGameDataForStorage(snapshot);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PUBG counterpart, following the same decrypt, deserialize, normalize and catch-all-null
    /// sequence.
    /// </summary>
    private static PubgGameDataSnapshot? ReadPubgGameDataPayload(string encryptedPayload, string encryptionKey)
    {
        try
        {
            var snapshot = JsonSerializer.Deserialize<PubgGameDataSnapshot>(EncryptionServices.Decrypt(encryptedPayload, encryptionKey), SerializerOptions);
            return snapshot is null ? null : NormalizePubgGameDataForStorage(snapshot);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lets a supplied EncryptionServices.JsonDecryptReader decrypt and deserialize in one call
    /// instead of calling Decrypt with a key string; failures still return null.
    /// </summary>
    private static RiotLeagueGameDataSnapshot? ReadRiotLeagueGameDataWithReader(string encryptedPayload, EncryptionServices.JsonDecryptReader reader)
    {
        try
        {
            var snapshot = reader.Deserialize<RiotLeagueGameDataSnapshot>(encryptedPayload, SerializerOptions);
            return snapshot is null ? null : NormalizeRiotLeagueGameDataForStorage(snapshot);
        }
        catch
        {
            return null;
        }
    }
}
