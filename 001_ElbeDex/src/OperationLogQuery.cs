/*
 * Positional records carry an operation-log query's filters and paging, and a page of log entries
 * with a total count; every timestamp is held as a string.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// CreatedAtUtc is a string, so sorting or range-comparing entries depends on its text format.
/// </summary>
public sealed record OperationLogSnapshot(
    string LogId,
    string LogKind,
    string Source,
    string PcNumber,
    string MemberId,
    string MemberName,
    string Title,
    string Detail,
    int Amount,
    string CreatedAtUtc);

public sealed record OperationLogQueryRequest(
    string StartAtUtc,
    string EndAtUtc,
    string LogKind,
    string SearchText,
    int Page,
    int PageSize);

public sealed record OperationLogQueryResult(
    IReadOnlyList<OperationLogSnapshot> Logs,
    int TotalCount,
    int Page,
    int PageSize);
