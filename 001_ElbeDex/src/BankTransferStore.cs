/*
 * Declares immutable records that carry the outcome of a bank-transfer order approval, a snapshot
 * of deposit alarm state, and a versioned consent document; they hold data only and contain no
 * logic.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex
{
    /// <summary>
    /// Every field after Message has a default, so a failed result can be built from Success and
    /// Message alone.
    /// </summary>
    public sealed record BankTransferOrderApprovalResult(
        bool Success,
        string Message,
        ProductOrderRecordSnapshot? Order = null,
        TimeChargeOrderActionResult? TimeCharge = null,
        BankTransferAlarmSnapshot? BankTransferAlarm = null,
        int ExcessAmount = 0,
        string ExcessDisposition = "")
    {
    }

    /// <summary>
    /// Only ReadDepositKeys may be omitted, in which case it is null.
    /// </summary>
    public sealed record BankTransferAlarmSnapshot(
        BankTransferAlarmStatusSnapshot Status,
        IReadOnlyList<BankTransferAlarmNotificationSnapshot> Notifications,
        IReadOnlyList<BankTransferDepositSnapshot> Deposits,
        IReadOnlyList<BankTransferDepositUsageSnapshot> Usages,
        IReadOnlyList<string>? ReadDepositKeys = null);

    public sealed record BankTransferConsentDocument(
        int Version,
        string Title,
        string Content,
        string BodySha256,
        string EffectiveDate);
}
