using System.Collections.Generic;

namespace ElbeDex;

/// <summary>印刷設定と最近のログを確認するための読み取り専用スナップショット。</summary>
public sealed record PaidPrinterStatusSnapshot(
    PaidPrinterSettingsSnapshot Settings,
    IReadOnlyList<PaidPrinterLogEntrySnapshot> RecentLogs);

/// <summary>有料印刷のログ1件分。</summary>
public sealed record PaidPrinterLogEntrySnapshot(
    string LogId,
    string CreatedAtUtc,
    string Kind,
    string OrderId,
    string PcNumber,
    string MemberId,
    string CustomerName,
    string PrinterName,
    string DocumentName,
    int PageCount,
    int CopyCount,
    int TotalAmount,
    string PaymentMethod,
    string Message);
