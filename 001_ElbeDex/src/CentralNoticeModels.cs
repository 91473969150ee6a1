/*
 * Defines the known notice category codes and maps any input onto one of them. Unrecognised input
 * falls back to the notice code. Each category gets a Korean display label. Also holds the record
 * that carries one notice's data.
 */
using System;

namespace ElbeDex
{
    public static class CentralNoticeCategories
    {
        public const string Notice = "notice";
        public const string Update = "update";
        public const string Urgent = "urgent";
        public const string Maintenance = "maintenance";
        public const string Event = "event";
        public const string Qna = "qna";

        public static string Normalize(string value)
        {
            // Null becomes empty, and input is then trimmed and lowercased, so " Urgent " yields
            // urgent. Empty, unknown or already-notice values all fall back to Notice.
            return (value ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                Update => Update,
                Urgent => Urgent,
                Maintenance => Maintenance,
                Event => Event,
                Qna => Qna,
                _ => Notice
            };
        }

        public static string ToDisplayName(string value)
        {
            // Normalizing first means padded or mixed-case codes still get their label, and
            // unknown codes get the Notice label.
            return Normalize(value) switch
            {
                Update => "업데이트",
                Urgent => "긴급",
                Maintenance => "점검",
                Event => "이벤트",
                Qna => "질문답변",
                _ => "공지사항"
            };
        }
    }

    /// <summary>
    /// Timestamps are carried as strings. ContentDeltaJson defaults to empty, so callers may omit
    /// it.
    /// </summary>
    public sealed record CentralNoticeSnapshot(
        string NoticeId,
        string Category,
        string Title,
        string Summary,
        string Content,
        string PublishedAtUtc,
        string ExpiresAtUtc,
        bool IsEnabled,
        bool IsPinned,
        int ViewCount,
        string CreatedAtUtc,
        string UpdatedAtUtc,
        string CreatedBy,
        string ContentDeltaJson = "");
}
