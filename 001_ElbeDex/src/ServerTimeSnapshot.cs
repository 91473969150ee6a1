using Npgsql;

namespace ElbeDex;

/// <summary>서버 표준 시각 스냅샷입니다.</summary>
public sealed record ServerTimeSnapshot(
    string UtcNow,
    string LocalNow);
