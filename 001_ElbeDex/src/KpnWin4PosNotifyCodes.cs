using System.Collections.Generic;
using System.Globalization;

namespace ElbeDex;

/// <summary>
/// Win4POS 가 처리 중(500·600·700 번대) 알림으로 돌려주는 코드와 그 안내 문구.
/// </summary>
/// <remarks>
/// 500·600·700 은 각각 대기·확인·표시 창을 닫으라는 신호다.
/// </remarks>
public static class KpnWin4PosNotifyCodes
{
    /// <summary>
    /// Each band's base value is the close signal for that band. The notification codes start just
    /// above it, e.g. 501 to 520 in the wait band.
    /// </summary>
    public const int WaitClose = 500;
    public const int ConfirmClose = 600;
    public const int DisplayClose = 700;
    /// <summary>
    /// This is the exclusive upper bound of the display band. Any code from 700 to 4999 counts as a
    /// display notification, not just 700 to 799.
    /// </summary>
    public const int Max = 5000;

    private static readonly IReadOnlyDictionary<int, string> Messages =
        new Dictionary<int, string>
        {
            // 500~599 대기(닫기 500)
            [501] = "처리 중입니다.",
            [502] = "IC카드 인식 불가. 카드를 제거해 주세요.",
            [503] = "카드를 확인 중입니다.",
            [504] = "카드를 삽입해 주세요.",
            [505] = "카드를 읽고 있습니다. 잠시만 기다려 주세요.",
            [506] = "서명 요청 중입니다. 서명패드에 서명해 주세요.",
            [507] = "비밀번호(PIN) 입력 요청 중입니다.",
            [508] = "비밀번호 앞 2자리를 입력해 주세요.",
            [509] = "결제 처리 중입니다. IC카드를 제거하지 마세요.",
            [510] = "결제 처리 중입니다. 잠시만 기다려 주세요.",
            [511] = "토큰 등록 처리 중입니다.",
            [512] = "토큰 삭제 처리 중입니다.",
            [513] = "서명패드에서 거래방식을 선택해 주세요.",
            [514] = "현금IC 취소 처리 중입니다.",
            [515] = "현금IC 승인 처리 중입니다.",
            [516] = "현금IC 잔액 조회 중입니다.",
            [517] = "복수사업자 설정 오류입니다.",
            [518] = "현금IC 복수계좌 PIN 요청 중입니다.",
            [519] = "현금IC 계좌 PIN 요청 중입니다.",
            [520] = "조회 처리 중입니다.",

            // 600~699 확인(닫기 600)
            [601] = "확인이 필요합니다.",
            [602] = "알 수 없는 오류. 카드를 확인 후 다시 읽혀 주세요.",
            [603] = "리더기 Tamper 오류. 리더기 사용 불가.",
            [604] = "MSR 읽기 실패. 카드를 확인 후 다시 읽혀 주세요.",
            [605] = "IC 읽기 실패. 카드를 확인 후 다시 읽혀 주세요.",
            [606] = "IC 거래 불가. 카드를 확인 후 다시 읽혀 주세요.",
            [607] = "IC 카드 처리가 불가합니다. 마그네틱으로 다시 읽혀 주세요.",
            [608] = "IC 카드가 삽입되어 있습니다.",
            [609] = "상황에 맞지 않는 명령입니다.",
            [610] = "MS 거래가 정책상 불가합니다.",
            [611] = "RF 읽기 실패. 카드를 확인 후 다시 읽혀 주세요.",
            [612] = "단말기 번호 오류. POS 인증을 다시 해 주세요.",
            [613] = "이전 RF 카드 인식 중입니다.",
            [614] = "카드가 인식되지 않았습니다. 확인 후 재시도해 주세요.",
            [615] = "현금IC 읽기 요청 실패.",
            [616] = "현금IC 복수계좌 비밀번호 요청 실패.",
            [617] = "현금IC 복수계좌 정보 요청 실패.",
            [618] = "현금IC 복수계좌 선택 요청 실패.",
            [619] = "현금IC 비밀번호 요청 실패.",
            [620] = "현금IC 거래정보 요청 실패.",
            [621] = "무서명 처리됩니다.",
            [622] = "IC카드 처리 오류. 카드를 다시 읽혀 주세요.",
            [623] = "카드를 다시 읽혀 주세요.",
            [624] = "보안리더기로 읽혀 주세요.",
            [625] = "IC카드를 먼저 읽혀 주세요.",
            [626] = "카드를 확인 후 재시도해 주세요.",
            [627] = "번호를 확인해 주세요.",
            [628] = "카드번호 수기입력은 불가합니다.",
            [629] = "할인 금액이 있습니다. 조회를 먼저 시도해 주세요.",

            // 700~799 화면 표시(닫기 700)
            [701] = "안내 메시지",
            [702] = "은련카드는 비밀번호를 입력해야 합니다.",
            [703] = "서명패드 인식 실패. 은련카드 비밀번호 입력이 불가합니다.",
            [704] = "서명패드 설정이 안 되어 있습니다.",
            [705] = "서명패드 요청 실패.",
            [706] = "비밀번호 설정 실패.",
            [707] = "비밀번호가 입력되지 않았습니다.",
            [708] = "비밀번호 설정 실패. 다시 읽기를 진행합니다.",
            [709] = "비밀번호 앞 2자리가 입력되지 않았습니다.",
            [710] = "카드 인식 실패. 현금IC카드를 삽입해 주세요.",
            [711] = "현금IC카드를 재삽입해 주세요.",
            [712] = "보안리더기 보안 침해 발생. 관리자 문의 요망.",
            [713] = "보안리더기 연결 실패. 관리자 문의 요망.",
            [714] = "카드를 다시 읽혀 주세요.",
            [715] = "번호를 확인해 주세요.",
            [716] = "카드번호 수기입력은 불가합니다.",
            [717] = "전화번호 또는 사업자번호만 입력 가능합니다.",
            [718] = "입력 요청 실패.",
            [719] = "메인 프로그램 연결이 끊어졌습니다.",
        };

    // 카드를 읽거나 서명·PIN 을 받는 등 손님이 단말과 상호작용하는 중임을 뜻하는 코드.
    private static readonly HashSet<int> CardInteractionCodes =
    [
        503, 505, 506, 507, 508, 509, 510, 511, 513, 515, 516, 518, 519, 520,
    ];

    // 손님이 카드를 (다시) 넣거나 읽혀야 하는 코드.
    private static readonly HashSet<int> CardWaitingCodes =
    [
        502, 504, 602, 604, 605, 606, 607, 611, 614, 622, 623, 624, 625, 626, 708, 714,
    ];

    /// <summary>
    /// Bands are half-open, so 599 is a wait code and 600 is a confirm code. WaitClose,
    /// ConfirmClose and DisplayClose must stay in ascending order for these checks to stay
    /// disjoint.
    /// </summary>
    public static bool IsWait(int code) => code >= WaitClose && code < ConfirmClose;
    public static bool IsConfirm(int code) => code >= ConfirmClose && code < DisplayClose;
    public static bool IsDisplay(int code) => code >= DisplayClose && code < Max;

    /// <summary>닫기 신호(이 창을 닫는다).</summary>
    public static bool IsClose(int code) =>
        code is WaitClose or ConfirmClose or DisplayClose;

    /// <summary>
    /// A code is known if it falls anywhere in 500 to 4999, including close codes and numbers
    /// missing from Messages. Anything below 500, or 5000 and above, is unknown.
    /// </summary>
    public static bool IsKnown(int code) => IsWait(code) || IsConfirm(code) || IsDisplay(code);

    /// <summary>
    /// 손님이 단말과 상호작용하는 중(카드 인식·서명·PIN 입력 등)임을 뜻하는 코드인지.
    /// </summary>
    public static bool IndicatesCardInteraction(int code) => CardInteractionCodes.Contains(code);

    /// <summary>손님이 카드를 (다시) 넣거나 읽혀야 하는 코드인지.</summary>
    public static bool IndicatesCardWaiting(int code) => CardWaitingCodes.Contains(code);

    /// <summary>
    /// 코드의 안내 문구. 표에 없으면 알림 범위 안의 코드는 번호를 담은 문구를,
    /// 닫기 코드와 범위 밖 코드는 빈 문자열을 돌려준다.
    /// </summary>
    public static string GetMessage(int code)
    {
        // The table lookup comes first, so a listed code always returns its own text, whatever its
        // band.
        if (Messages.TryGetValue(code, out var text))
        {
            return text;
        }
        // 닫기 코드도, 알 수 없는 코드도 모두 빈 문자열을 돌려준다.
        if (IsClose(code) || !IsKnown(code))
        {
            // An empty string means nothing should be shown. Callers can use this to tell close
            // signals and out-of-range codes apart from real notifications.
            return string.Empty;
        }
        // This is reached only for in-band, non-close codes that have no table entry, e.g. 850
        // gives "Win4POS 알림(850)".
        return $"Win4POS 알림({
            code.ToString(CultureInfo.InvariantCulture)})";
    }
}
