/*
 * Naver search credential records: a stored snapshot, a view that carries a configured flag and a
 * preview in place of the secret, and an update request.
 */
namespace ElbeDex;

// 중앙 네이버 검색 API Client ID/Client Secret 설정 모델입니다.
public sealed record CentralNaverSearchSettingsSnapshot(
    string ClientId = "",
    string ClientSecret = "",
    string UpdatedAtUtc = "");

public sealed record CentralNaverSearchSettingsViewSnapshot(
    string ClientId,
    bool ClientSecretConfigured,
    string ClientSecretPreview,
    string UpdatedAtUtc);

public sealed record CentralNaverSearchSettingsUpdateRequest(
    string ClientId,
    string ClientSecret,
    bool Clear = false);
