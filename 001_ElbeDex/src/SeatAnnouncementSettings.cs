namespace ElbeDex;

/// <summary>
/// 운영자 음성멘트 설정(끈 종류와 바꾼 문구)의 불변 스냅샷입니다.
/// </summary>
public sealed record SeatAnnouncementSettingsSnapshot(
    IReadOnlyList<string>? DisabledKeys = null,
    IReadOnlyList<SeatAnnouncementScriptSnapshot>? Scripts = null);

/// <summary>
/// Key is expected to be one of SeatAnnouncementScripts.Keys; Normalize drops null entries and
/// other keys.
/// </summary>
public sealed record SeatAnnouncementScriptSnapshot(
    string Key,
    string Text);
