/*
 * Immutable records holding reward steps, their upsert input, per-step progress, attendance
 * ranking rows and attendance log lines, with no behavior of their own.
 */
namespace ElbeDex;

public sealed record CommunityRewardStepSnapshot(
    int Days,
    int Point,
    string Label = "",
    bool IsActive = true);

/// <summary>
/// When omitted, Label defaults to empty and IsActive to true, the same defaults as the snapshot
/// record.
/// </summary>
public sealed record CommunityRewardStepUpsertRequest(
    int Days,
    int Point,
    string Label = "",
    bool IsActive = true);

public sealed record CommunityRewardProgress(
    int Days,
    int Point,
    string Label,
    bool Achieved,
    bool Claimed,
    int Percent);

public sealed record CommunityAttendanceRankEntry(
    int Rank,
    string Nickname,
    int StreakDays,
    int MonthCount);

public sealed record CommunityAttendanceLogEntry(
    string Date,
    string Time,
    int StreakDays,
    int AwardedPoint);
