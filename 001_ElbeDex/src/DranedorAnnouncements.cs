/*
 * Holds a fixed table of Korean announcement texts for payment, card cancellation and team room
 * screens, each looked up by a short ASCII key. Callers get a text through TryGetText, which
 * screens the key's length before it looks in the table. Keys exposes the whole key set, and the
 * per-window request limit is worked out from its size, so adding or removing an entry changes
 * that limit. Every member is static, and nothing here changes the table after it is initialized.
 */
namespace ElbeDex;

public static class DranedorAnnouncements
{
    /// <summary>
    /// As a constant, this value is compiled into referencing assemblies, so they must be rebuilt
    /// if it changes.
    /// </summary>
    public const string VoiceName = "애니";

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive: "seat-time" is found, but "Seat-Time" is
    /// not. The initializer uses the indexer, so a repeated key would silently replace the earlier
    /// text instead of throwing; the 114 keys here are all distinct. Every key is ASCII and at most
    /// 26 characters long ("payment-approved-unapplied"), which fits the 40-character limit that
    /// TryGetText enforces.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["seat-requests"] = "결제할 좌석이 맞는지 확인하고, 낼 항목을 골라 결제하기를 눌러 주세요.",
        ["seat-time"] = "충전할 시간을 고른 뒤 결제하기를 눌러 주세요.",
        ["product-selected"] = "금액을 확인하고 결제하기를 눌러 주세요.",
        ["method"] = "신용카드나 체크카드로 결제해 주세요. 현금은 카운터에서 결제할 수 있어요.",
        ["insert-card"] = "카드를 카드단말기에 꽂아 주세요. 결제가 끝날 때까지 카드를 빼지 마세요.",
        ["payment-done"] = "결제가 완료되었습니다. 즐거운 시간 되세요.",
        ["payment-failed"] = "결제가 되지 않았어요. 다른 카드로 다시 시도하거나 카운터에 말씀해 주세요.",
        ["result-check"] = "결제 결과를 확인하고 있어요. 다시 결제하지 말고 카운터에 말씀해 주세요.",
        ["payment-approved-unapplied"] = "카드 승인은 완료됐지만 매장 반영을 확인해야 해요. 다시 결제하지 말고 카운터에 말씀해 주세요.",
        ["payment-cancel-pending"] = "결제 준비를 취소하고 있어요. 결과를 확인할 때까지 잠시 기다려 주세요.",
        ["payment-cancel-help"] = "결제 화면이나 카드 단말기의 취소 버튼을 눌러 주세요. 취소 결과를 확인하는 동안 다시 결제하지 마세요.",
        ["refund-result-check"] = "카드 취소 결과를 확인하고 있어요. 카드를 다시 대지 말고 잠시 기다려 주세요.",
        ["refund-review"] = "카드 취소 결과를 확인해야 해요. 단말기 내역을 확인할 수 있도록 카운터에 말씀해 주세요.",
        ["refund-not-canceled"] = "카드 취소가 완료되지 않았어요. 화면의 안내와 원래 결제 내역을 확인해 주세요.",
        ["refund-done"] = "카드 취소가 완료됐어요. 환불 내역을 확인해 주세요.",
        ["find-seat"] = "결제할 좌석 번호를 입력해 주세요.",
        ["seat-unavailable"] = "이 좌석은 태블릿으로 결제할 수 없어요. 카운터를 이용해 주세요.",
        ["amount-changed"] = "결제 금액이 바뀌었어요. 금액을 확인한 뒤 결제해 주세요.",
        ["cancel-card"] = "카운터에서 요청한 카드 취소예요. 결제했던 카드를 카드단말기에 꽂아 주세요.",
        ["offline"] = "지금은 태블릿으로 결제할 수 없어요. 카운터를 이용해 주세요.",
        ["team-reserved"] = "팀룸 순번이 접수됐어요. 호출 번호판을 확인해 주세요.",
        ["team-result-check"] = "팀룸 접수 결과를 확인하고 있어요. 다시 결제하지 말고 잠시 기다려 주세요.",
        ["team-failed"] = "팀룸 접수를 완료하지 못했어요. 결제한 금액이 있으면 환불 대기를 확인해 주세요.",
        ["team-no-call"] = "아직 호출되지 않았어요. 호출 번호판을 확인해 주세요.",
        ["team-pool-three"] = "삼 인실 통합 예약을 선택했어요. 함께 이용할 인원을 골라 주세요.",
        ["team-pool-four"] = "사 인실 통합 예약을 선택했어요. 함께 이용할 인원을 골라 주세요.",
        ["team-pool-five"] = "오 인실 통합 예약을 선택했어요. 함께 이용할 인원을 골라 주세요.",
        ["team-room-selected"] = "이용할 팀룸을 선택했어요. 함께 이용할 인원을 골라 주세요.",
        ["team-input"] = "입력했어요.",
        ["team-input-back"] = "마지막 글자를 지웠어요.",
        ["team-party-one"] = "한 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-two"] = "두 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-three"] = "세 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-four"] = "네 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-five"] = "다섯 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-six"] = "여섯 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-seven"] = "일곱 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-eight"] = "여덟 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-nine"] = "아홉 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-ten"] = "열 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-eleven"] = "열한 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-party-twelve"] = "열두 명을 선택했어요. 다음을 눌러 주세요.",
        ["team-book"] = "이용할 팀룸을 골라 주세요. 빈 룸이 나면 접수 순서대로 호출해요.",
        ["team-manage"] = "팀룸 관리 화면이에요. 관리할 룸이나 대기 팀을 골라 주세요.",
        ["team-target"] = "대기를 등록할 팀룸을 골라 주세요.",
        ["team-party"] = "팀룸을 함께 이용할 인원을 골라 주세요.",
        ["team-party-selected"] = "함께 이용할 인원을 선택했어요. 내용을 확인한 뒤 다음을 눌러 주세요.",
        ["team-hours"] = "팀룸 이용 시간을 골라 주세요. 결제 금액은 확인 화면에서 안내해 드려요.",
        ["team-hours-selected"] = "팀룸 이용 시간을 선택했어요. 화면의 내용을 확인해 주세요.",
        ["team-member"] = "지금 피씨에서 사용 중인 대표자 아이디를 입력해 주세요.",
        ["team-phone"] = "호출 안내를 받을 휴대폰 번호를 입력해 주세요.",
        ["team-companions"] = "함께 입장할 일행의 좌석을 골라 주세요. 선택을 마치면 다음을 눌러 주세요.",
        ["team-confirm"] = "팀룸과 인원, 결제 금액을 확인한 뒤 신청을 완료해 주세요.",
        ["team-member-invalid"] = "대표자 아이디와 피씨 로그인 상태를 확인한 뒤 다시 입력해 주세요.",
        ["team-phone-invalid"] = "휴대폰 번호를 확인한 뒤 다시 입력해 주세요.",
        ["team-action-failed"] = "요청 결과를 확인하지 못했어요. 화면의 안내와 현재 상태를 확인해 주세요.",
        ["team-my"] = "팀룸 접수 번호를 입력한 뒤 순번 확인을 눌러 주세요.",
        ["team-my-found"] = "접수 내역을 확인했어요. 화면에서 현재 순번과 호출 상태를 확인해 주세요.",
        ["team-my-called"] = "팀룸이 호출됐어요. 화면의 룸을 확인하고 카운터로 와 주세요.",
        ["team-cancel-confirm"] = "팀룸 대기를 취소할지 확인해 주세요. 받은 금액은 환불 상태를 따로 확인해 주세요.",
        ["team-cancelled"] = "팀룸 대기가 취소됐어요. 결제한 금액이 있으면 환불 상태를 확인해 주세요.",
        ["team-room"] = "선택한 팀룸의 좌석과 로그인 상태를 확인해 주세요.",
        ["team-entry"] = "선택한 대기 팀의 호출 상태와 결제 내역을 확인해 주세요.",
        ["team-control"] = "좌석 상태를 확인한 뒤 팀룸을 열거나 잠가 주세요.",
        ["team-seats"] = "팀룸 좌석의 로그인 상태를 확인해 주세요.",
        ["team-log"] = "팀룸 처리 기록을 확인해 주세요.",
        ["team-filter"] = "선택한 조건의 팀룸 목록을 표시했어요.",
        ["team-locked"] = "팀룸 잠금 처리가 완료됐어요. 좌석 상태를 확인해 주세요.",
        ["team-unlocked"] = "팀룸 열기 처리가 완료됐어요. 좌석에서 로그인해 주세요.",
        ["team-wait-exit-confirm"] = "선택한 로그인 대기자를 강제 퇴실할지 확인해 주세요.",
        ["team-wait-exited"] = "로그인 대기자의 강제 퇴실 처리가 완료됐어요.",
        ["team-called"] = "팀룸 호출이 접수됐어요. 호출된 팀의 도착과 로그인 상태를 확인해 주세요.",
        ["team-arrived"] = "대기 팀의 도착을 확인했어요.",
        ["team-grace-extended"] = "팀룸 최소 이용 인원 미달 유예 시간을 오 분 늘렸어요.",
        ["team-min-users-changed"] = "팀룸의 최소 이용 인원을 변경했어요.",
        ["team-payment"] = "팀룸 결제 금액을 확인한 뒤 카드 결제를 진행해 주세요.",
        ["team-extend"] = "팀룸에 추가할 시간을 고른 뒤 카드 결제를 진행해 주세요.",
        ["team-payment-done"] = "팀룸 결제가 완료됐어요. 호출과 입장 처리 상태를 확인해 주세요.",
        ["team-extend-done"] = "팀룸 시간 추가가 완료됐어요. 좌석별 이용 시간을 확인해 주세요.",
        ["team-grant-review"] = "아직 지급하지 못한 시간을 확인해 주세요. 원래 계정과 남은 시간을 확인한 뒤 지급 복구를 진행해 주세요.",
        ["team-grant-done"] = "남은 시간의 지급 복구가 완료됐어요. 원래 계정의 이용 시간을 확인해 주세요.",
        ["team-completion-restored"] = "이전에 완료된 팀룸 결제를 확인했어요. 이제 새 결제를 진행할 수 있어요.",
        ["team-enter"] = "입장할 인원과 보증금 또는 이용료 처리 방법을 확인해 주세요.",
        ["team-entered"] = "팀룸 입장 처리가 완료됐어요. 환불이 있으면 환불 상태를 확인해 주세요.",
        ["team-refund"] = "환불 금액과 결제한 태블릿을 확인해 주세요. 원래 결제한 카드가 필요해요.",
        ["team-refund-card"] = "팀룸 결제를 취소할게요. 원래 결제한 카드를 카드단말기에 꽂아 주세요.",
        ["team-refund-requested"] = "환불 요청을 보냈어요. 결제한 태블릿에서 원래 카드로 취소를 진행해 주세요.",
        ["team-refund-done"] = "카드 취소가 완료됐어요. 환불 내역을 확인해 주세요.",
        ["team-refund-manual"] = "환불 처리 상태를 확인하고 카운터에 말씀해 주세요.",
        ["team-how-refund"] = "입장 처리 후 보증금을 환불 대기로 옮겨요. 원래 결제한 카드가 필요해요.",
        ["team-how-rep"] = "시간을 충전받을 대표자 좌석을 선택해 주세요.",
        ["team-how-split"] = "충전할 시간을 입장 인원에게 나눠 주세요. 남은 시간을 모두 배분해 주세요.",
        ["team-how-none"] = "결제 없이 입장 처리해요. 입장 인원을 확인한 뒤 확정해 주세요.",
        ["team-rep"] = "시간을 충전받을 대표자 좌석을 선택했어요. 확인 후 입장을 확정해 주세요.",
        ["team-share"] = "충전할 시간을 똑같이 나눴어요. 좌석별 시간을 확인해 주세요.",
        ["team-minutes"] = "좌석에 나눠 줄 시간을 변경했어요. 남은 시간을 확인해 주세요.",
        ["team-settings"] = "팀룸 결제 방식을 선택해 주세요. 변경하면 매장 전체 팀룸에 적용돼요.",
        ["team-setting-saved"] = "팀룸 결제 설정을 저장했어요. 화면의 적용 내용을 확인해 주세요.",
        ["team-skip-payment"] = "결제 없이 대기를 등록하도록 선택했어요.",
        ["team-require-payment"] = "매장의 팀룸 결제 방식에 따라 대기를 등록해요.",
        ["team-selection"] = "선택한 내용을 확인한 뒤 다음으로 진행해 주세요.",
        ["team-deselection"] = "선택을 해제했어요. 필요한 항목을 다시 골라 주세요.",
        ["team-back"] = "이전 단계예요. 내용을 확인한 뒤 다음으로 진행해 주세요.",
        ["team-closed"] = "팀룸 안내 창을 닫았어요.",
        ["team-refresh"] = "팀룸 상태를 다시 확인하고 있어요.",
        ["team-retry"] = "처리 상태를 다시 확인해 주세요. 결제 결과를 모르면 카운터에 말씀해 주세요.",
        ["team-input-cleared"] = "입력한 내용을 지웠어요. 다시 입력해 주세요.",
        ["team-seat-changed"] = "선택한 좌석의 열림 상태를 변경했어요. 현재 상태를 확인해 주세요.",
        ["team-notice-resent"] = "팀룸 안내를 다시 보냈어요.",
        ["team-cleanup-done"] = "팀룸을 청소 완료로 바꿨어요.",
        ["team-cleanup-all"] = "모든 팀룸을 청소 완료로 바꿨어요.",
        ["team-refund-recalled"] = "보낸 환불 요청을 되돌렸어요. 환불 상태를 확인해 주세요.",
        ["team-refund-kept"] = "환불하지 않고 종결했어요. 처리 내역을 확인해 주세요.",
        ["team-refund-keep-confirm"] = "보증금을 환불하지 않고 종결할지 확인해 주세요."
    };

    /// <summary>
    /// The cast is needed because IReadOnlyDictionary.Keys is typed only as an IEnumerable. The
    /// underlying Dictionary's key collection implements IReadOnlyCollection, so the cast succeeds
    /// and gives a Count without building a new list.
    /// </summary>
    public static IReadOnlyCollection<string> Keys => (IReadOnlyCollection<string>)Texts.Keys;
    /// <summary>
    /// A ten-minute window that goes with RequestLimitPerWindow; nothing in this class counts
    /// requests against it.
    /// </summary>
    public static readonly TimeSpan RequestWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The limit grows with the table: two requests per key plus a margin of 16. With 114 keys it
    /// is 114 * 2 + 16 = 244 per window. It is recomputed on every read.
    /// </summary>
    public static int RequestLimitPerWindow => (Keys.Count * 2) + 16;

    /// <summary>
    /// Returns true with the text only for a known key of 1 to 40 characters. The property pattern
    /// handles null and length in one test, so a null, empty or over-long key is rejected before
    /// the dictionary is touched and never reaches TryGetValue.
    /// </summary>
    public static bool TryGetText(string key, out string text)
    {
        // Gives text a value on the path where the length check fails and TryGetValue is skipped;
        // there it stays empty. When the key passes the check but is unknown, TryGetValue
        // overwrites it with null.
        text = string.Empty;
        return key is { Length: > 0 and <= 40 } && Texts.TryGetValue(key, out text!);
    }
}
