/*
 * Holds the built-in catalogue of team-room spoken announcement kinds, each with a counter wording
 * and a client wording, and turns a settings snapshot into the effective rule for one kind.
 * Resolve combines the last saved rule for that kind, or one built from older single-switch
 * settings, with these defaults. Normalize and IsEnabled both go through Resolve. Format then
 * fills the chosen template with room values and, when a queue entry is given, with that entry's
 * values.
 */
namespace ElbeDex;

/// <summary>
/// LegacyTemplate is never spoken; ResolveTemplate only compares stored text with it to spot an
/// unedited old default. The auto-settle templates are optional and replace the plain defaults only
/// while auto-settle is on.
/// </summary>
public sealed record TeamRoomTtsDefinition(string Kind, string Title, string Description, string LegacyTemplate, string CounterTemplate, string ClientTemplate, string? AutoSettleCounterTemplate = null, string? AutoSettleClientTemplate = null);

public static class TeamRoomTtsSettings
{
    /// <summary>
    /// Kinds are unique, and Normalize returns rules in this order. Only under-min supplies
    /// auto-settle wordings, so for every other kind the defaults do not change with the
    /// auto-settle setting.
    /// </summary>
    public static readonly IReadOnlyList<TeamRoomTtsDefinition> Definitions =
    [
        new("reserved", "예약 접수", "새 대기가 등록되었을 때 · 예약자와 동반 좌석", "{룸이름} 대기 {대기번호}번 예약이 접수되었습니다.", "팀룸 대기 {대기번호}번, {예약인원}명 예약이 접수됐습니다. 대기 목록을 확인해 주세요.", "팀룸 예약이 접수되었습니다. 대기 번호는 {대기번호}번입니다. 입장 안내가 나올 때까지 기다려 주세요.", null, null),
        new("called", "입장 호출", "배정된 룸으로 호출했을 때 · 예약자와 동반 좌석", "대기 {대기번호}번 손님, {룸이름}으로 입장해 주세요.", "대기 {대기번호}번 손님을 {룸이름}으로 호출했습니다. 입장을 안내해 주세요.", "대기 {대기번호}번 손님, 함께 예약하신 분들과 {룸이름}으로 입장해 주세요.", null, null),
        new("canceled", "예약 취소", "손님·직원이 예약을 취소했을 때 · 예약자와 동반 좌석", "{룸이름} 대기 {대기번호}번 예약이 취소되었습니다.", "팀룸 대기 {대기번호}번 예약이 취소됐습니다. 대기 목록을 확인해 주세요.", "팀룸 대기 {대기번호}번 예약이 취소되었습니다. 다시 이용하시려면 새로 예약해 주세요.", null, null),
        new("call-expired", "호출 시간 만료", "입장 마감으로 자동 취소되었을 때 · 예약자와 동반 좌석", "대기 {대기번호}번 손님, 입장 시간이 지나 예약이 취소되었습니다. 카운터에 문의해 주세요.", "대기 {대기번호}번 예약이 입장 시간 초과로 취소됐습니다. 다음 대기 순서를 확인해 주세요.", "대기 {대기번호}번 손님, 입장 가능 시간이 지나 예약이 취소되었습니다. 이용을 원하시면 카운터에 문의해 주세요.", null, null),
        new("start", "이용 시작", "최소 인원이 로그인해 이용을 시작했을 때 · 해당 룸 이용 좌석", "{룸이름}의 로그인이 완료되어 팀룸 이용이 시작되었습니다. 즐거운 시간 보내세요.", "{룸이름}, {현재인원}명 로그인으로 팀룸 이용이 시작됐습니다.", "{룸이름} 이용이 시작되었습니다. 즐거운 시간 보내세요.", null, null),
        new("under-min", "최소 인원 미달", "이용 인원이 부족해 유예가 시작되었을 때 · 해당 룸 이용 좌석", "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중입니다. {유예시간}분 안에 인원을 채우거나 카운터로 문의해 주세요.", "{룸이름} 이용 인원이 {현재인원}명으로 최소 {최소인원}명에 미달합니다. 유예 시간은 {유예시간}분입니다. 이용 상태를 확인해 주세요.", "{룸이름}의 최소 이용 인원은 {최소인원}명이며 현재 {현재인원}명이 이용 중입니다. {유예시간}분 안에 인원을 채워 주세요. 도움이 필요하시면 카운터에 문의해 주세요.", "{룸이름} 이용 인원이 {현재인원}명으로 최소 {최소인원}명에 미달합니다. 인원이 회복되지 않으면 {유예시간}분 뒤 자동 정산됩니다.", "{룸이름}의 최소 이용 인원은 {최소인원}명이며 현재 {현재인원}명이 이용 중입니다. {유예시간}분 안에 인원을 채우지 않으면 이용이 자동 종료되고 정산됩니다."),
        new("recovered", "최소 인원 회복", "유예 중 최소 인원이 다시 충족되었을 때 · 해당 룸 이용 좌석", "{룸이름}의 최소 인원이 충족되었습니다. 계속 이용해 주세요.", "{룸이름}이 최소 이용 인원을 다시 충족했습니다. 인원 미달 유예가 해제됐습니다.", "{룸이름}의 최소 이용 인원이 충족되었습니다. 계속 이용하실 수 있습니다.", null, null),
        new("grace-expired", "인원 미달 유예 종료", "인원 미달 유예 시간이 끝났을 때 · 해당 룸 이용 좌석", "{룸이름}의 인원 미달 유예 시간이 끝났습니다. 카운터에 문의해 주세요.", "{룸이름}의 인원 미달 유예 시간이 끝났습니다. 좌석 이용 상태를 확인해 주세요.", "{룸이름}의 인원 미달 유예 시간이 끝났습니다. 계속 이용하시려면 카운터에 문의해 주세요.", null, null),
        new("ended", "이용 종료·청소 안내", "룸의 모든 이용이 끝났을 때 · 방금 이용한 룸 좌석", "{룸이름} 이용이 종료되었습니다. 이용해 주셔서 감사합니다.", "{룸이름} 이용이 끝났습니다. 룸을 확인하고 청소해 주세요.", "{룸이름} 이용이 종료되었습니다. 소지품을 챙겨 주세요. 이용해 주셔서 감사합니다.")
    ];

    public static bool IsKnown(string kind) => Definitions.Any(d => d.Kind == kind);

    public static TeamRoomTtsRule Resolve(TeamRoomSettingsSnapshot settings, string kind)
    {
        var definition = Definitions.FirstOrDefault(d => d.Kind == kind);
        // An unknown kind gets a rule with both sides disabled and empty templates instead of an
        // exception.
        if (definition is null) return new TeamRoomTtsRule(kind, false, "", false, "");
        // Null entries are skipped, and if several saved rules share the kind, the last one wins.
        var saved = settings.TtsAnnouncements?.LastOrDefault(r => r is not null && r.Kind == kind);
        // With nothing saved, start and under-min are built from the older single flag and
        // template settings. Other kinds start disabled with an empty template, which
        // ResolveTemplate turns into the default wording.
        saved ??= kind switch
        {
            "start" => new TeamRoomTtsRule(kind, settings.SendStartTts, settings.StartTtsTemplate, false, ""),
            "under-min" => new TeamRoomTtsRule(kind, settings.SendTts, settings.TtsTemplate, false, ""),
            _ => new TeamRoomTtsRule(kind, false, "", false, "")
        };
        return saved with
        {
            CounterTemplate = ResolveTemplate(saved.CounterTemplate, definition, settings.AutoSettleEnabled, false),
            ClientTemplate = ResolveTemplate(saved.ClientTemplate, definition, settings.AutoSettleEnabled, true)
        };
    }

    public static List<TeamRoomTtsRule> Normalize(TeamRoomSettingsSnapshot settings) => Definitions.Select(d => Resolve(settings, d.Kind)).ToList();
    public static bool IsEnabled(TeamRoomSettingsSnapshot settings, string kind, bool forClient = false) => forClient ? Resolve(settings, kind).ClientEnabled : Resolve(settings, kind).CounterEnabled;
    /// <summary>
    /// Stored text counts as an unedited default when, after normalizing with a 400-character
    /// limit, it is empty or equals the legacy wording, an older fixed under-min wording, the
    /// default or the auto-settle default. Such text becomes the auto-settle default when
    /// auto-settle is on and one exists, and otherwise the plain default. For example, under-min
    /// client text equal to ClientTemplate becomes AutoSettleClientTemplate once auto-settle is
    /// enabled, while edited text is kept.
    /// </summary>
    private static string ResolveTemplate(string? text, TeamRoomTtsDefinition definition, bool autoSettle, bool forClient)
    {
        var value = InputSecurity.NormalizePlainText(text ?? "", 400, true)!;
        var existing = forClient ? definition.ClientTemplate : definition.CounterTemplate;
        var autoExisting = forClient ? definition.AutoSettleClientTemplate : definition.AutoSettleCounterTemplate;
        return value.Length == 0 || value == definition.LegacyTemplate
            || (definition.Kind == "under-min" && value == "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중으로, {유예시간}분 후 자동 사용종료 및 정산됩니다. 카운터로 문의해 주세요.") || value == existing || value == autoExisting
            ? (!autoSettle || autoExisting is null ? existing : autoExisting) : value;
    }
    public static string Format(TeamRoomSettingsSnapshot settings, TeamRoomSnapshot room, string kind, TeamRoomQueueEntrySnapshot? entry = null, bool forClient = false)
    {
        var rule = Resolve(settings, kind);
        var template = forClient ? rule.ClientTemplate : rule.CounterTemplate;
        // For under-min, adding 59 before dividing by 60 rounds the remaining seconds up, so 61 s
        // gives 2 and 0 s gives 1 after Math.Max. Other kinds use the room's grace minutes when
        // positive, and otherwise the settings value.
        var grace = kind == "under-min" ? Math.Max(1, (room.UnderMinRemainSeconds + 59) / 60) : room.GraceMinutes > 0 ? room.GraceMinutes : settings.GraceMinutes;
        // Room placeholders are filled first, then queue placeholders by ordinal replace. Without
        // an entry, ticket and name get fixed fallback words, party size becomes 0 and the cancel
        // reason is left empty.
        return TeamRoomAggregation.FormatNoticeTemplate(template, room, grace)
            .Replace("{대기번호}", string.IsNullOrEmpty(entry?.TicketNo) ? "미지정" : entry.TicketNo, StringComparison.Ordinal)
            .Replace("{예약자}", entry?.CustomerName ?? "손님", StringComparison.Ordinal)
            .Replace("{예약인원}", (entry?.PartySize ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{호출유예분}", settings.CallExpireMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{취소사유}", entry?.CancelReason ?? "", StringComparison.Ordinal);
    }
}
public sealed record TeamRoomSeatAnnouncement(string Id, string Kind, string ExpiresAtUtc);
