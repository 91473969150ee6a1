/*
 * Immutable records carrying an admin login's user name and password, and one admin audit log
 * entry.
 */
using System;
using System.Text.Json;

namespace ElbeDex
{
    public sealed record CentralAdminLoginRequest(string UserName, string Password);

    /// <summary>
    /// Every field, the occurrence timestamp included, is held as a plain string.
    /// </summary>
    public sealed record CentralAdminAuditLogEntrySnapshot(
        string EntryId,
        string OccurredAtUtc,
        string AdminUserName,
        string Action,
        string TargetType,
        string TargetId,
        string Result,
        string RemoteAddress,
        string Detail);
}
