using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// KPN Win4POS 모듈이 돌려주는 return code 의 의미.
/// 오류를 숫자 그대로가 아닌 메시지로 변환한다.
/// </summary>
public static class KpnWin4PosReturnCodes
{
    /// <summary>
    /// Zero is the only plain success code. AlreadyRunning also counts as success, but only through
    /// IsConnectSuccess.
    /// </summary>
    public const int Success = 0;
    /// <summary>이미 실행 중(데몬 준비 완료).</summary>
    public const int AlreadyRunning = 1;
    /// <summary>
    /// Negative values are errors. Named constants exist only for codes the code branches on; the
    /// rest appear only as literal keys in Descriptions.
    /// </summary>
    public const int Failure = -1;
    /// <summary>요청할 수 없는 상태(이전 거래가 처리 중이거나 종료되지 않음).</summary>
    public const int InvalidState = -2;
    /// <summary>
    /// IsUserCancel treats this code as a customer cancel, not an error. Changing its value changes
    /// which screen the kiosk shows.
    /// </summary>
    public const int UserPaymentCancel = -202;
    public const int UserCancel = -203;
    /// <summary>단말 화면 시간 초과로 Win4POS 가 거래를 자동 취소함.</summary>
    public const int TimerAutoCancel = -204;
    /// <summary>단말이 다른 작업을 처리하는 중.</summary>
    public const int Busy = -210;
    /// <summary>POS 다운로드(인증)가 필요한 상태.</summary>
    public const int PosDownloadRequired = -300;
    /// <summary>
    /// This is the only server-side rejection code here. It is described but not treated as a
    /// cancel.
    /// </summary>
    public const int ServerReject = -1000;

    /// <summary>
    /// Keys must be unique because the dictionary initializer uses indexers. A repeated key would
    /// silently overwrite the earlier text instead of failing.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> Descriptions =
        new Dictionary<int, string>
        {
            [Success] = "정상",
            [AlreadyRunning] = "이미 실행 중",
            [Failure] = "처리 실패",
            [InvalidState] = "요청할 수 없는 상태(이전 거래가 처리 중이거나 종료되지 않음)",
            [-3] = "메시지 타입 불일치",
            [-4] = "지원하지 않는 기능",

            // 프레임 오류
            [-100] = "전문 헤더 STX 오류",
            [-101] = "전문 파싱 오류",
            [-102] = "전문 헤더 BODY 길이 오류",
            [-103] = "전문 거래ID(MSG_TRAN_ID) 오류",
            [-104] = "전문 MSG_CMD 오류",
            [-105] = "전문 MSG_CERT 오류",
            [-106] = "전문 BODY 포맷 오류",
            [-107] = "전문 BODY CRC 오류",
            [-108] = "전문 ETX 오류",

            // 장비
            [-109] = "Win4POS 사업자 정보 불일치(사업자번호·POS 다운로드 확인)",
            [-110] = "리더기 미설정",
            [-111] = "리더기 연결 실패",
            [-112] = "리더기 보안침해 발생",
            [-113] = "리더기에 IC 카드가 삽입되어 있음",
            [-114] = "서명패드 미설정",
            [-115] = "서명패드 연결 실패",
            [-116] = "핀패드 입력 실패",
            [-117] = "핀패드 입력 자리수 오류",
            [-118] = "부가정보 인식 실패",
            [-119] = "MSR 카드 읽음 상태",
            [-120] = "프린터 미설정",
            [-121] = "프린터 종류 불일치",
            [-122] = "프린터 출력 오류",
            [-123] = "부가정보 없음",
            [-124] = "리더기 카드 인식 실패",
            [-125] = "리더기 카드 걸침(모터 타입)",

            // 서명
            [-130] = "서명 경로 없음",
            [-131] = "서명 파일 없음",
            [-132] = "서명 데이터 변환 오류",

            // 입력·정책·거래
            [-140] = "입력할 수 없는 바코드 형태",
            [-141] = "BC QR/네이버페이 바코드 파싱 오류",
            [-150] = "서명패드 입력 실패",
            [-151] = "핀패드 입력 실패",
            [-152] = "현금IC 읽기 실패",
            [-153] = "입력값 유효성 오류",
            [-154] = "승인 요청 BIN 불일치",
            [-155] = "조회 우선 요망",
            [-156] = "폴백(fallback) 발생: IC 카드가 인식되지 않았습니다",
            [-157] = "MS 거래 불가: IC 카드로 먼저 읽혀 주세요",
            [-158] = "요청금액이 서버 조회 할인금액보다 작음",
            [-159] = "요청금액이 서버 조회 쿠폰금액보다 큼",

            // 사용자/통신
            [-201] = "Win4POS 접속 불가",
            [UserPaymentCancel] = "사용자가 결제 화면에서 취소함",
            [UserCancel] = "사용자가 화면에서 취소함",
            [TimerAutoCancel] = "타이머 만료로 화면이 자동 취소됨",
            [Busy] = "Win4POS 가 다른 작업 중",
            [-211] = "Win4POS 의 VAN DLL 호출 오류",
            [-212] = "사업자번호·CAT ID 조회 실패",
            [-213] = "Win4POS 예외 발생",
            [-214] = "멀티밴 설정 오류",
            [-220] = "Win4POS 알 수 없는 오류",

            [PosDownloadRequired] = "POS 다운로드(인증)가 필요한 상태",
            [-400] = "권한 오류(관리자 권한 확인)",
            [ServerReject] = "VAN 서버 거절",
        };

    /// <summary>
    /// Unknown codes still produce a message that includes the number. The number is formatted with
    /// the invariant culture, so it prints the same under any system locale, e.g. "Win4POS
    /// 오류(-999)".
    /// </summary>
    public static string Describe(int code) =>
        Descriptions.TryGetValue(code, out var text)
            ? text
            : $"Win4POS 오류({code.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

    /// <summary>
    /// 손님이 취소한 경우. 무인 키오스크에서 손님의 취소는 사고가 아니므로
    /// 오류 화면 대신 처음 화면으로 되돌린다.
    /// 타이머 만료도 손님이 결제 화면에 머문 시간을 넘긴 것일 뿐이라 같은 취급이다.
    /// </summary>
    public static bool IsUserCancel(int code) =>
        code is UserPaymentCancel or UserCancel or TimerAutoCancel;

    /// <summary>
    /// 단말이 접속 요청에 성공(<see cref="Success"/>)했거나 이미 준비 완료된 상태
    /// (<see cref="AlreadyRunning"/>)로 응답했는지.
    /// </summary>
    public static bool IsConnectSuccess(int code) =>
        code is Success or AlreadyRunning;
}
