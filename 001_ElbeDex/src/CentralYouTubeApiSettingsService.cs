/*
 * YouTube API key records: a stored snapshot, a view exposing a flag and a preview rather than the
 * key, and an update request.
 */
namespace ElbeDex;

// 중앙 YouTube Data API 키 설정 모델입니다.
public sealed record CentralYouTubeApiSettingsSnapshot(
    string ApiKey = "",
    string UpdatedAtUtc = "");

public sealed record CentralYouTubeApiSettingsViewSnapshot(
    bool ApiKeyConfigured,
    string ApiKeyPreview,
    string UpdatedAtUtc);

public sealed record CentralYouTubeApiSettingsUpdateRequest(
    string ApiKey,
    bool Clear = false);
