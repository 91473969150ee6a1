/*
 * Handles stuck, aborted and late-approved payment intents, plus cancellation requests, all stored
 * in Postgres through ElbeDexStore's shared helpers. Each public method opens its own connection
 * and, when it changes intent state, begins a transaction and takes LockDranedor before reading
 * the intent, so checks and writes see one consistent state. Intent status moves between prepared,
 * processing, needs-review, abandoned and completed, and each move is paired with changes to the
 * dranedor_reservations rows that hold seat and product keys. An audit row is written in the same
 * transaction as each state change, so both commit together or neither does.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Releases payments left in processing or needs-review past DranedorPolicy.AutoReleaseAfter, but
    /// only when DranedorNoChargeResolutionAvailability finds no charge, seat or cancellation trace.
    /// Runs inside the caller's transaction, so nothing is committed here.
    /// </summary>
    private void ReleaseStaleDranedorIntents(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DateTime now)
    {
        // Rows are buffered before any further command runs, because a Npgsql connection executes
        // one command at a time and the reader must be closed first.
        var candidates = new List<(DranedorIntentRecord Intent, string CancelState, bool SeatLocked)>();
        // FOR UPDATE row-locks every stale candidate for the caller's transaction, and the EXISTS
        // column reports whether a coupon cancel lock names the intent as its group.
        using (var command = DranedorCommand(
            connection,
            transaction,
            """
            SELECT payload,cancel_state,EXISTS(SELECT 1 FROM dranedor_coupon_cancel_locks l WHERE l.group_id=i.intent_id)
            FROM dranedor_intents i WHERE state IN ('processing','needs-review') AND created_at<=@cutoff FOR UPDATE;
            """,
            ("cutoff", now - DranedorPolicy.AutoReleaseAfter)))
        {
            // The payload column is protected, so each row is unprotected here into a full intent
            // record while cancel_state and the lock flag are kept beside it.
            using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
            while (reader.Read())
                candidates.Add((
                    UnprotectDranedor<DranedorIntentRecord>(reader.GetString(0)),
                    reader.GetString(1),
                    reader.GetBoolean(2)));
        }

        // Each candidate is judged on its own; one intent that cannot be released does not stop
        // the rest.
        foreach (var candidate in candidates)
        {
            var intent = candidate.Intent;
            // Only the first tuple element is used; the other three values are discarded.
            var (canAutoRelease, _, _, _) = DranedorNoChargeResolutionAvailability(
                connection,
                transaction,
                intent,
                candidate.CancelState,
                candidate.SeatLocked);
            if (!canAutoRelease)
                continue;
            // Auto-release is destructive cleanup only after every seat/payment side effect proves absent.
            WriteDranedorIntent(connection, transaction, intent with
            {
                Status = "abandoned",
                FailureCode = "auto-released-no-approval"
            });
            // Removes every reservation key of the intent, seat or otherwise, so the seats and
            // products can be claimed by new intents.
            using (var release = DranedorCommand(
                connection,
                transaction,
                "DELETE FROM dranedor_reservations WHERE intent_id=@id;",
                ("id", intent.IntentId)))
                release.ExecuteNonQuery();
            // intent still holds the pre-release record, so the audit logs the old status
            // (processing or needs-review), not abandoned.
            AuditDranedor(connection, transaction, "payment-auto-released", new
            {
                intent.IntentId,
                intent.TabletId,
                intent.Amount,
                intent.Status
            }, now);
        }
    }
    /// <summary>
    /// Marks an unapproved intent abandoned and frees its reservations, refusing with 409 whenever
    /// any trace of approval or cancellation could exist. A repeat of an already-applied abort
    /// returns the stored intent unchanged.
    /// </summary>
    public DranedorIntentRecord AbortDranedorIntent(
        string id,
        string tabletId,
        DranedorAbortRequest request,
        DateTime now)
    {
        // Request shape is checked before any database work, so malformed input fails with 400
        // without opening a connection.
        ValidateDranedorAbort(request);
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Serialises this with the other dranedor mutations so status checks and writes cannot
        // interleave.
        LockDranedor(connection, transaction);
        // The read runs after the lock, so the status checks below cannot race another mutation.
        var intent = ReadDranedorIntent(connection, transaction, id, tabletId);
        if (HasDranedorApprovalEvidence(intent))
            throw InvalidDranedor(
                "abort-has-approval",
                "승인 결과가 남아 있는 결제는 카운터에서 확인해 주세요.", 409);
        // CLIENT_BEFORE_TERMINAL is absent from this set, so that reason alone can never release a
        // needs-review intent.
        var providerConfirmedNoApproval =
            request.ReasonCode is "NVCAT_PRE_APPROVAL_ABORT" or "NVCAT_CARD_DECLINED" or "TERMINAL_NO_APPROVAL";
        // A decline counts only when its terminal amount and transaction id both equal the stored
        // intent; a decline for a different transaction is refused.
        if (request.ReasonCode == "NVCAT_CARD_DECLINED" &&
            (request.TerminalAmount != intent.Amount ||
             request.TerminalTransactionId != intent.TerminalTransactionId))
        {
            throw InvalidDranedor(
                "abort-unconfirmed",
                "거절된 결제의 금액과 거래번호가 일치하지 않습니다.", 409);
        }
        // Idempotent replay: abandoned with the same reason code and provider means the abort
        // already applied, so the transaction commits with no writes and the stored record comes
        // back.
        if (intent.Status == "abandoned" &&
            intent.FailureCode == request.ReasonCode &&
            intent.ProviderId == request.ProviderId)
        {
            transaction.Commit();
            return intent;
        }
        // Any other status, including completed or a differently-coded abandoned, fails
        // nonTerminalAbort and ends in abort-unconfirmed.
        var nonTerminalAbort = intent.Status is "prepared" or "processing" or "needs-review";
        // A prepared intent accepts only CLIENT_BEFORE_TERMINAL or TERMINAL_NO_APPROVAL; for
        // example prepared with NVCAT_PRE_APPROVAL_ABORT is refused.
        var terminalNonApprovedState = intent.Status == "prepared" && request.ReasonCode
            is not ("CLIENT_BEFORE_TERMINAL" or "TERMINAL_NO_APPROVAL");
        // needs-review needs one of the three provider-confirmed reasons; processing is not held
        // to this.
        var rejectedGroupedPaymentAbort =
            intent.Status == "needs-review" && !providerConfirmedNoApproval;
        var grouped = intent.Status is "processing" or "needs-review";
        // Example: processing, CLIENT_BEFORE_TERMINAL, bound to nice-nvcat, request from
        // nice-nvcat yields false on every term and passes; the same from nice-apppos trips the
        // last term.
        var abortUnconfirmed = !nonTerminalAbort || terminalNonApprovedState || rejectedGroupedPaymentAbort ||
            (request.ReasonCode == "NVCAT_CARD_DECLINED" && !intent.ProviderBound) ||
            (grouped && intent.ProviderBound && intent.ProviderId != request.ProviderId);
        if (abortUnconfirmed)
            throw InvalidDranedor(
                "abort-unconfirmed",
                "단말 승인 여부를 확인할 수 없어 결제 잠금을 해제하지 않습니다.", 409);
        // Either an approval row for the order or a grouped-payment meta entry means money may
        // have moved, so the abort is refused even when the intent record looks unapproved.
        if (DranedorScalar(connection, transaction,
            "SELECT 1 FROM van_payment_transaction_rows WHERE order_id=@id LIMIT 1;",
            ("id", id)) is not null
            || DranedorScalar(connection, transaction, "SELECT 1 FROM meta WHERE meta_key=@key;",
                ("key", WirelessGroupedPaymentMetaPrefix + id)) is not null)
            throw InvalidDranedor(
                "abort-has-approval",
                "승인 내역이 있는 결제는 원승인 취소를 진행해 주세요.", 409);
        // A non-empty cancel_state or a coupon cancel lock means a card cancellation is in
        // progress, and freeing the lock now would race it.
        if (DranedorScalar(connection, transaction,
            "SELECT 1 FROM dranedor_intents WHERE intent_id=@id AND cancel_state<>'';",
            ("id", id)) is not null
            || DranedorScalar(connection, transaction,
                "SELECT 1 FROM dranedor_coupon_cancel_locks WHERE group_id=@id LIMIT 1;",
                ("id", id)) is not null)
            throw InvalidDranedor(
                "abort-cancellation-pending",
                "카드 취소 상태가 남아 있어 결제 잠금을 해제하지 않습니다.", 409);
        // ProviderBound is set true so later reclaim and late-approval checks compare against this
        // provider.
        var abandoned = intent with
        {
            Status = "abandoned",
            FailureCode = request.ReasonCode,
            ProviderId = request.ProviderId,
            ProviderBound = true
        };
        WriteDranedorIntent(connection, transaction, abandoned);
        // Deletes all reservation keys of the intent within the same transaction as the abandoned
        // write.
        using (var release = DranedorCommand(
            connection,
            transaction,
            "DELETE FROM dranedor_reservations WHERE intent_id=@id;",
            ("id", id)))
            release.ExecuteNonQuery();
        AuditDranedor(
            connection,
            transaction,
            "payment-aborted-before-approval",
            new
            {
                intent.IntentId,
                TabletId = tabletId,
                request.ReasonCode,
                request.ProviderId
            },
            now);
        transaction.Commit();
        return abandoned;
    }
    /// <summary>
    /// Pure shape validation of an abort request, throwing 400 for malformed input and 409 only
    /// when an NVCAT_PRE_APPROVAL_ABORT lacks a recognised terminal signal.
    /// </summary>
    private static void ValidateDranedorAbort(DranedorAbortRequest request)
    {
        bool UsesSingleNvcatTerminal() =>
            string.Equals(request.ProviderId, "nice-nvcat", StringComparison.Ordinal);
        bool ConfirmsFixedTerminalRoute() =>
            UsesSingleNvcatTerminal() ||
            string.Equals(request.ProviderId, "nice-apppos", StringComparison.Ordinal);
        bool ConfirmsProviderLedAbort() =>
            string.Equals(request.ReasonCode, "CLIENT_BEFORE_TERMINAL", StringComparison.Ordinal) ||
            string.Equals(request.ReasonCode, "NVCAT_PRE_APPROVAL_ABORT", StringComparison.Ordinal) ||
            string.Equals(request.ReasonCode, "NVCAT_CARD_DECLINED", StringComparison.Ordinal) ||
            string.Equals(request.ReasonCode, "TERMINAL_NO_APPROVAL", StringComparison.Ordinal);
        bool UsesTerminalPrefix() =>
            request.TerminalMessage is null || request.TerminalMessage.Length <= 120;
        // Declined facts require the nice-nvcat provider, a four-digit response code other than
        // 0000, an amount from 1 to 999999999 and a 1 to 20 character alphanumeric transaction id,
        // with no approval number, return code or message.
        bool UsesDeclinedTerminalFacts() =>
            UsesSingleNvcatTerminal() &&
            request.TerminalResponseCode is not null &&
            Regex.IsMatch(
                request.TerminalResponseCode,
                @"\A[0-9]{4}\z",
                RegexOptions.CultureInvariant) &&
            !string.Equals(request.TerminalResponseCode, "0000", StringComparison.Ordinal) &&
            request.TerminalAmount is > 0 and <= 999999999 &&
            request.TerminalTransactionId is not null &&
            Regex.IsMatch(
                request.TerminalTransactionId,
                @"\A[A-Za-z0-9]{1,20}\z",
                RegexOptions.CultureInvariant) &&
            // A NICE terminal that reports failure must not simultaneously claim an approval record.
            string.IsNullOrEmpty(request.TerminalApprovalNumber) &&
            request.TerminalReturnCode is null &&
            string.IsNullOrEmpty(request.TerminalMessage);
        // Only these four fields are checked here; return code and message are judged separately
        // below by reason code.
        bool UsesEmptyTerminalFacts() =>
            request.TerminalResponseCode is null &&
            request.TerminalAmount is null &&
            request.TerminalTransactionId is null &&
            request.TerminalApprovalNumber is null;

        // The null check comes first in the chain, so the local functions never read a null
        // request.
        if (request is null ||
            !ConfirmsFixedTerminalRoute() ||
            !ConfirmsProviderLedAbort() ||
            !UsesTerminalPrefix())
        {
            throw InvalidDranedor(
                "invalid-abort",
                "결제 취소 확인 정보를 확인해 주세요.", 400);
        }
        // A valid decline returns here, skipping the empty-facts rule that every other reason must
        // meet.
        if (request.ReasonCode == "NVCAT_CARD_DECLINED")
        {
            if (!UsesDeclinedTerminalFacts())
                throw InvalidDranedor(
                    "invalid-abort",
                    "카드 거절 확인 정보를 확인해 주세요.", 400);
            return;
        }
        // Approval number must be null, not merely empty, for non-decline reasons.
        if (!UsesEmptyTerminalFacts())
            throw InvalidDranedor(
                "invalid-abort",
                "결제 취소 확인 정보가 섞여 있습니다.", 400);
        // These two reasons describe an abort with no terminal output, so any return code or
        // message is treated as mixed-up input.
        if (request.ReasonCode is "CLIENT_BEFORE_TERMINAL" or "TERMINAL_NO_APPROVAL")
        {
            if (request.TerminalReturnCode.HasValue ||
                !string.IsNullOrEmpty(request.TerminalMessage))
                throw InvalidDranedor(
                    "invalid-abort",
                    "단말 실행 전 취소 확인 정보를 확인해 주세요.", 400);
            return;
        }
        // Only NVCAT_PRE_APPROVAL_ABORT reaches this point, since the other three reasons have
        // already returned.
        var terminalMessage = request.TerminalMessage ?? string.Empty;
        // Accepted only for nice-nvcat with no 0x1C character in the message: return code -6 with
        // any message, or -7 and -8 when the trimmed message matches their patterns; nice-apppos
        // always ends in 409 here.
        var providerConfirmedNoCardAction =
            UsesSingleNvcatTerminal() &&
            !terminalMessage.Contains('\x1c') &&
            request.TerminalReturnCode switch
            {
                -6 => true,
                -7 => Regex.IsMatch(
                    terminalMessage.Trim(),
                    @"\A(?:IC\s+에러코드\s*:\s*(?:0x)?CD|IC\s*0xCD)\z",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                -8 => Regex.IsMatch(
                    terminalMessage.Trim(),
                    @"\A(?:FALLBACK\s+에러코드\s*:\s*(?:0x)?CD|IC\s*0xCD)\z",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase),
                _ => false
            };
        if (!providerConfirmedNoCardAction)
        {
            throw InvalidDranedor(
                "abort-unconfirmed",
                "단말 승인 전 취소가 확인되지 않았습니다. 카운터에서 확인해 주세요.", 409);
        }
    }
    /// <summary>
    /// Public wrapper that locks and reads the intent, delegates to the private overload and
    /// commits whatever it wrote, including nothing on an idempotent repeat.
    /// </summary>
    public DranedorIntentRecord PreserveDranedorLateApproval(
        string id,
        string tabletId,
        DranedorPaymentResult result,
        DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var intent = ReadDranedorIntent(connection, transaction, id, tabletId);
        var outcome = PreserveDranedorLateApproval(connection, transaction, intent, result, now);
        transaction.Commit();
        return outcome;
    }
    /// <summary>
    /// Keeps an approval that arrives after an abort by moving the intent to needs-review and
    /// taking back its reservations, so staff can resolve it instead of the approval being lost.
    /// </summary>
    private DranedorIntentRecord PreserveDranedorLateApproval(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DranedorIntentRecord intent,
        DranedorPaymentResult result,
        DateTime now)
    {
        var tabletId = intent.TabletId;
        // Passes when the intent is abandoned or has already been preserved as a late approval;
        // any other state, for example processing, is refused.
        if (intent.Status != "abandoned" &&
            intent.FailureCode != "late-approval-after-abort")
        {
            throw InvalidDranedor(
                "abort-state-changed",
                "결제 상태를 다시 확인해 주세요.", 409);
        }
        DranedorPolicy.ValidateResult(intent, result);
        var success = result;
        if (intent.ProviderBound && intent.ProviderId != success.ProviderId)
            throw InvalidDranedor("approval-mismatch", "승인 단말 방식이 일치하지 않습니다.", 409);
        // The hash of the serialized result fingerprints the callback, so a repeat can be told
        // apart from a changed one.
        var resultHash = DranedorPolicy.Hash(JsonSerializer.Serialize(success, SerializerOptions));
        // A second call with an identical result returns the stored intent unchanged; a different
        // result is refused so the first preserved approval is not overwritten.
        if (intent.FailureCode == "late-approval-after-abort")
        {
            if (intent.ResultHash != resultHash)
            {
                throw InvalidDranedor(
                    "callback-changed",
                    "이 결제에는 다른 승인 결과가 이미 보존되어 있습니다.", 409);
            }
            return intent;
        }
        // Reservations are restored before the status write, using the abandoned intent's keys.
        RestoreDranedorReviewReservations(connection, transaction, intent);
        var review = intent with
        {
            Status = "needs-review",
            FailureCode = "late-approval-after-abort",
            ResultHash = resultHash,
            ProviderId = success.ProviderId,
            ProviderBound = true
        };
        WriteDranedorIntent(connection, transaction, review);
        AuditDranedor(connection, transaction, "late-approval-after-abort", new
        {
            intent.IntentId,
            tabletId,
            result = success
        }, now);
        return review;
    }
    /// <summary>Refund/cancel owns the seat release so the staff response reports the exact cleanup result.</summary>
    public void ReleaseDranedorSeatReservation(string id)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // Runs outside any transaction and without LockDranedor, deleting only keys prefixed seat:
        // and leaving other reservation keys of the intent in place.
        using var command = DranedorCommand(
            connection,
            null,
            "DELETE FROM dranedor_reservations WHERE intent_id=@id AND source_key LIKE 'seat:%';",
            ("id", id));
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// A seat/product conflict may belong to another local intent. That intent is moved to review
    /// before the reservations are reassigned to this intent.
    /// </summary>
    private void RestoreDranedorReviewReservations(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        DranedorIntentRecord intent)
    {
        var intentId = intent.IntentId;
        // Each reservation key of the intent is taken back one by one, whoever holds it now.
        foreach (var key in DranedorReservationKeys(intent))
        {
            // Only the current owner's id is read; a key with no row yields null and is simply
            // inserted below.
            var owner = DranedorScalar(
                connection,
                transaction,
                "SELECT intent_id FROM dranedor_reservations WHERE source_key=@key;",
                ("key", key)) as string;
            // A key held by another intent triggers review of that intent, because two intents
            // would otherwise both believe they own the seat or product.
            if (owner is not null && owner != intentId)
            {
                if (DranedorScalar(
                    connection,
                    transaction,
                    "SELECT payload FROM dranedor_intents WHERE intent_id=@id;",
                    ("id", owner)) is string ownerPayload)
                {
                    var ownerIntent = UnprotectDranedor<DranedorIntentRecord>(ownerPayload);
                    // Only prepared or processing owners are moved to needs-review; owners in
                    // other states or with no stored payload lose the key without a status change.
                    if (ownerIntent.Status is "prepared" or "processing")
                    {
                        WriteDranedorIntent(connection, transaction, ownerIntent with
                        {
                            Status = "needs-review",
                            FailureCode = "conflicting-late-approval"
                        });
                    }
                }
            }
            // The upsert reassigns the key to this intent even when another intent holds it.
            using var command = DranedorCommand(
                connection,
                transaction,
                """
                INSERT INTO dranedor_reservations(source_key,intent_id) VALUES(@key,@id)
                ON CONFLICT(source_key) DO UPDATE SET intent_id=EXCLUDED.intent_id;
                """,
                ("key", key),
                ("id", intentId));
            command.ExecuteNonQuery();
        }
    }
    /// <summary>Supervisor retry must rebuild prepare-state seat/coupon reservations before reopening.</summary>
    public bool ReclaimAutoReleasedDranedorIntent(
        string id,
        string tabletId,
        DranedorPaymentResult result,
        DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var intent = ReadDranedorIntent(connection, transaction, id, tabletId);
        // Ineligible intents return false rather than throwing: only abandoned intents with
        // TERMINAL_NO_APPROVAL or auto-released-no-approval, a matching provider if bound, and an
        // empty cancel_state qualify.
        if (intent.Status != "abandoned" ||
            intent.FailureCode is not ("TERMINAL_NO_APPROVAL" or "auto-released-no-approval") ||
            (intent.ProviderBound && intent.ProviderId != result.ProviderId) ||
            DranedorScalar(connection, transaction,
                "SELECT 1 FROM dranedor_intents WHERE intent_id=@id AND cancel_state<>'';",
                ("id", id)) is not null)
            return false;
        // Validation failures become false; returning without Commit lets the disposed transaction
        // roll back.
        try
        {
            DranedorPolicy.ValidateResult(intent, result);
            ValidateDranedorSources(connection, transaction, intent, true);
        }
        catch (DranedorException)
        {
            return false;
        }
        // Unlike the late-approval path, keys are claimed only if free; ON CONFLICT DO NOTHING
        // affects zero rows when another intent already holds a key.
        foreach (var key in DranedorReservationKeys(intent))
        {
            using var claim = DranedorCommand(
                connection,
                transaction,
                "INSERT INTO dranedor_reservations(source_key,intent_id) VALUES(@key,@id) ON CONFLICT DO NOTHING;",
                ("key", key),
                ("id", id));
            // One taken key aborts the reclaim, and the rollback on disposal also undoes keys
            // already inserted in earlier iterations.
            if (claim.ExecuteNonQuery() != 1)
                return false;
        }
        WriteDranedorIntent(connection, transaction, intent with
        {
            Status = "processing",
            FailureCode = string.Empty,
            ProviderId = result.ProviderId,
            ProviderBound = true
        });
        // intent is the record before the rewrite, so the audit logs the failure code that made it
        // reclaimable.
        AuditDranedor(connection, transaction, "late-approval-reclaimed", new
        {
            intent.IntentId,
            tabletId,
            intent.FailureCode
        }, now);
        transaction.Commit();
        return true;
    }
    /// <summary>Preserve terminal-confirmed approval when the supervisor is down before local confirmation.</summary>
    public DranedorIntentRecord PreserveDranedorUnappliedApproval(
        string id,
        string tabletId,
        DranedorPaymentResult result,
        DateTime now)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var intent = ReadDranedorIntent(connection, transaction, id, tabletId);
        // A completed intent or one already holding a late approval is returned as is, committing
        // an empty transaction.
        if (intent.Status == "completed" || intent.FailureCode == "late-approval-after-abort")
        {
            transaction.Commit();
            return intent;
        }
        if (!result.Success)
            throw InvalidDranedor("approval-required", "승인 결과를 확인해 주세요.", 409);
        // Same fingerprint scheme as the late-approval path, so both paths compare stored hashes
        // the same way.
        var resultHash = DranedorPolicy.Hash(JsonSerializer.Serialize(result, SerializerOptions));
        // Any stored hash means an approval was already preserved; an identical result is a no-op
        // and a different one is refused.
        if (!string.IsNullOrEmpty(intent.ResultHash))
        {
            if (intent.ResultHash != resultHash)
            {
                throw InvalidDranedor("callback-changed", "다른 승인 결과가 이미 보존되어 있습니다.", 409);
            }
            transaction.Commit();
            return intent;
        }
        // needs-review with approved-not-applied keeps the approval durable for staff without
        // marking the intent completed.
        var durable = intent with
        {
            Status = "needs-review",
            FailureCode = "approved-not-applied",
            ResultHash = resultHash
        };
        // Reservations are restored before the write, taking keys back from conflicting intents as
        // in the late-approval path.
        RestoreDranedorReviewReservations(connection, transaction, intent);
        WriteDranedorIntent(connection, transaction, durable);
        // Result fields are truncated to fixed lengths for the audit, and the full result is
        // represented only by its hash.
        AuditDranedor(connection, transaction, "approved-not-applied", new
        {
            intent.IntentId,
            tabletId,
            result.Amount,
            ApprovalNumber = Truncate(result.ApprovalNumber, 20),
            ApprovalDate = Truncate(result.ApprovalDate, 14),
            TraceNumber = Truncate(result.TraceNumber, 20),
            ProviderId = Truncate(result.ProviderId, 32),
            ResponseCode = Truncate(result.ResponseCode, 12),
            ResultFingerprint = resultHash
        }, now);
        transaction.Commit();
        return durable;
    }
    /// <summary>
    /// Returns completed intents for one tablet paired with their grouped-payment snapshot, newest
    /// first with intent_id as tie-breaker, capped at 100 rows.
    /// </summary>
    public IReadOnlyList<(DranedorIntentRecord Intent, WirelessGroupedPaymentSnapshot Payment)>
        LoadRecentDranedorPayments(
            string tabletId)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        // The inner join drops completed intents that have no grouped-payment meta entry.
        using var command = DranedorCommand(
            connection,
            null,
            """
            SELECT i.payload,g.meta_value FROM dranedor_intents i
            JOIN meta g ON g.meta_key=@prefix || i.intent_id
            WHERE i.tablet_id=@tablet AND i.state='completed'
            ORDER BY i.created_at DESC,i.intent_id LIMIT 100;
            """,
            ("prefix", WirelessGroupedPaymentMetaPrefix),
            ("tablet", tabletId));
        using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
        var rows = new List<(DranedorIntentRecord, WirelessGroupedPaymentSnapshot)>();
        while (reader.Read())
            rows.Add((
                UnprotectDranedor<DranedorIntentRecord>(reader.GetString(0)),
                UnprotectDranedor<WirelessGroupedPaymentSnapshot>(reader.GetString(1))));
        return rows;
    }
    /// <summary>
    /// Writes one audit row in its own transaction, stamped with the current UTC time, without
    /// taking LockDranedor.
    /// </summary>
    public void RecordDranedorAudit(string kind, object value)
    {
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AuditDranedor(connection, transaction, kind, value, DateTime.UtcNow);
        transaction.Commit();
    }
    /// <summary>
    /// Queues an app cancellation for a completed grouped payment, returning an existing pending or
    /// processing request when one already matches the original approval.
    /// </summary>
    public AppPaymentCancelRequestSnapshot SubmitDranedorCancellationRequest(
        AppPaymentCancelRequestSnapshot request,
        string source)
    {
        // Only the two listed sources are accepted; anything else throws ArgumentException before
        // any database work.
        if (source is not ("counter-staff" or "tablet-management"))
            throw new ArgumentException(nameof(source));
        EnsureDranedorSchema();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        LockDranedor(connection, transaction);
        var intent = ReadDranedorIntent(
            connection,
            transaction,
            request.OrderId,
            request.TargetDeviceId);
        // Team payments need a refund-ready state; refund-wait is advanced to refund-sent, and
        // that write is undone if a later check in this method throws.
        if (IsDranedorTeamIntent(intent))
        {
            var team = ReadDranedorTeamPayment(connection, transaction, intent.IntentId) ??
                throw InvalidDranedor("team-payment-missing", "팀룸 결제를 찾을 수 없습니다.", 409);
            if (team.State is "granting" or "used")
                throw InvalidDranedor("team-payment-granted", "이미 시간으로 지급한 결제입니다.", 409);
            if (team.State is not ("refund-wait" or "refund-sent" or "refunding"))
                throw InvalidDranedor("team-refund-state", "환불 대기 상태에서 요청해 주세요.", 409);
            if (team.State == "refund-wait")
                WriteDranedorTeamPayment(connection, transaction, team with
                {
                    State = "refund-sent",
                    UpdatedAtUtc = DateTime.UtcNow
                });
        }
        // The snapshot is keyed by the meta prefix plus the intent id, and its absence is reported
        // as 404.
        var paymentJson = DranedorScalar(
            connection, transaction,
            "SELECT meta_value FROM meta WHERE meta_key=@key;",
            ("key", WirelessGroupedPaymentMetaPrefix + intent.IntentId)) as string ??
            throw InvalidDranedor(
                "payment-missing",
                "원래 보조결제 승인 내역을 찾지 못했습니다.", 404);
        var payment = UnprotectDranedor<WirelessGroupedPaymentSnapshot>(paymentJson);
        // Amount and original transaction id must agree across request, snapshot and intent; a
        // snapshot in canceling passes here but is refused further down unless a matching request
        // already exists.
        if (intent.Status != "completed" ||
            payment.State is not ("approved" or "canceling") ||
            payment.TotalAmount <= 0 ||
            payment.DeviceId != intent.TabletId ||
            payment.TotalAmount != intent.Amount ||
            request.Amount != payment.TotalAmount ||
            request.OriginalTransactionId != payment.AuthorizationTransactionId)
            throw InvalidDranedor(
                "payment-not-approved",
                "이미 취소 중이거나 취소된 결제입니다.", 409);
        ReadDranedorTablet(connection, transaction, intent.TabletId, true);
        var history = VanPaymentDefaults.CreateEmptyCancelRequestHistory();
        // Stored history may be plain JSON beginning with '{' or a protected value, and both forms
        // are normalized the same way.
        var historyJson = DranedorScalar(
            connection, transaction,
            "SELECT meta_value FROM meta WHERE meta_key=@key;",
            ("key", AppPaymentCancelRequestsMetaKey)) as string;
        if (historyJson is not null)
            history = VanPaymentDefaults.NormalizeCancelRequestHistory(
                historyJson.TrimStart().StartsWith('{')
                    ? JsonSerializer.Deserialize<AppPaymentCancelRequestHistorySnapshot>(
                        historyJson,
                        SerializerOptions)
                    : UnprotectDranedor<AppPaymentCancelRequestHistorySnapshot>(historyJson));
        // Only one open request per order is allowed; completed or failed requests for the same
        // order do not block a new one.
        var existing = history.Requests.FirstOrDefault(r =>
            r.OrderId == intent.IntentId &&
            r.Status is "pending" or "processing");
        // The existing request is returned only when it targets the app device with the same
        // amount and original transaction; otherwise the mismatch is refused.
        if (existing is not null)
        {
            if (existing.TargetDeviceKind != "app" ||
                existing.TargetDeviceId != intent.TabletId ||
                existing.Amount != payment.TotalAmount ||
                existing.OriginalTransactionId != payment.AuthorizationTransactionId)
                throw InvalidDranedor(
                    "cancel-mismatch",
                    "기존 취소 요청의 원승인 정보를 확인해 주세요.", 409);
            transaction.Commit();
            return existing;
        }
        // canceling without an open request means a cancellation already started on the terminal,
        // so no second request is queued.
        if (payment.State != "approved")
            throw InvalidDranedor(
                "cancel-already-started",
                "이미 시작한 승인 취소입니다. 단말에 다시 요청하지 마세요.", 409);
        var normalized = VanPaymentDefaults.NormalizeCancelRequest(request);
        // The new request is prepended, so history stays newest first, and the whole history is
        // rewritten under the current encryption key.
        RewriteAppPaymentCancelRequestHistory(
            connection,
            transaction,
            new AppPaymentCancelRequestHistorySnapshot(new[] { normalized }.Concat(history.Requests).ToArray()),
            GetCurrentEncryptionKey());
        AuditDranedor(connection, transaction, "cancellation-requested", new
        {
            normalized.RequestId,
            IntentId = intent.IntentId,
            intent.TabletId,
            normalized.RequestedBy,
            Source = source,
            normalized.Amount
        }, DateTime.UtcNow);
        transaction.Commit();
        return normalized;
    }
}
