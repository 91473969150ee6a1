/*
 * Holds one immutable set of product display, bank transfer, order and notice settings as a
 * positional record, so callers replace values by making copies with `with` rather than changing a
 * shared instance.
 */
namespace ElbeDex;

/// <summary>
/// Only BankAccountNumber must be given; every other parameter has a default, so a caller can set
/// only the values it cares about. The nullable flags, the order limit count, ChuseokHeadline and
/// BankTransferConsent default to null, which keeps "not set" distinct from an explicit false, zero
/// or empty value. ProductNoticePosts and BankAccountRules also default to null, so readers must
/// handle null as well as empty lists. Record equality compares every member, but the list members
/// use their own Equals, so two snapshots whose lists hold the same items are usually not equal.
/// </summary>
public sealed record ProductDisplaySettingsSnapshot(
    string BankAccountNumber,
    string DisplayMode = "normal",
    double CustomFontScale = ProductDisplayDefaults.DefaultCustomFontScale,
    bool CustomBoldText = false,
    string DisplayTheme = "default",
    bool ShowSoldOutProductsInClient = true,
    string BankName = "",
    string BankAccountHolderName = "",
    string NaverPayQrImageBase64 = "",
    string NaverPayQrImageFileName = "",
    string NaverPayQrImageContentType = "",
    string BankTransferPrivacyConsentTitle = "계좌이체 개인정보 수집·이용 동의",
    string BankTransferPrivacyConsentContent = "계좌이체 개인정보 수집·이용 동의\r\n\r\n제1조(처리 주체와 목적)\r\n개인정보처리자는 결제를 이용하는 해당 PC방의 운영자입니다. 매장 운영자는 계좌이체 입금 확인, 주문·시간충전 처리, 중복·오입금 확인, 취소·환불과 문의 응대를 위해 아래 정보를 처리합니다. 매장 상호와 연락처는 매장 안내 또는 카운터에서 확인할 수 있습니다.\r\n\r\n제2조(수집·이용 항목)\r\n입금자명, 입금 금액·일시, 은행 알림에 포함된 은행명과 계좌 표시정보, 주문·시간충전 식별정보, 회원 또는 좌석 식별정보를 처리합니다. 입금 알림 자동 확인을 사용하는 매장에서는 운영자가 연결한 휴대전화의 은행 앱 알림 제목·본문, 앱 이름·패키지명, 알림 시각, 기기 식별값·이름도 처리합니다. 알림에 포함되지 않은 송금인의 전체 계좌번호를 별도로 조회하지 않습니다. 환불을 신청하는 경우에는 신청 화면에서 안내한 환불계좌·예금주 등 필요한 정보를 따로 입력받습니다.\r\n\r\n제3조(입금 확인 과정)\r\n운영자가 알림 접근과 전송에 동의하고 연결한 휴대전화에서 은행 앱의 입금 알림을 읽어 해당 매장 DB서버로 직접 전달하고, 카운터에서 신청한 금액·입금자명 등과 대조합니다. 이 프로그램이 은행 로그인 비밀번호, 계좌 비밀번호, 보안카드·인증번호를 요구하지는 않습니다. 연결 기기의 운영자는 은행 알림에 결제와 관계없는 정보가 포함되지 않도록 수집 앱과 알림 설정을 확인해야 합니다.\r\n\r\n제4조(보유·이용 기간)\r\n자동 입금 확인용 알림과 입금 확인 내역은 기준 시각(수집·입금 시각)으로부터 14일이 지난 자료를 프로그램의 정리 과정에서 삭제합니다. 주문·시간충전·정산·환불 기록과 법령에 따라 보관해야 하는 거래 기록은 이 14일 정리 대상과 다르며, 매장 개인정보 처리방침과 관련 법령에서 정한 기간에 따라 보관합니다. 목적을 달성하고 별도 보관 근거가 없는 개인정보는 지체 없이 파기합니다.\r\n\r\n제5조(거부와 권리 행사)\r\n동의를 거부할 수 있습니다. 거부하면 입금자 정보 대조가 필요한 계좌이체 결제·시간충전을 이용할 수 없으며, 매장에서 제공하는 다른 결제수단은 이용할 수 있습니다. 열람·정정·삭제·처리정지·동의 철회는 해당 매장 카운터 또는 매장 개인정보 문의 담당자에게 요청해 주세요. 법령상 보관 의무가 있는 정보는 그 의무가 끝날 때까지 삭제가 제한될 수 있습니다. 타인 명의로 입금할 때에는 입금자에게 이 안내를 전달하고 적법한 이용 권한을 확인해 주세요. 이 동의가 다른 사람의 동의를 대신하지는 않습니다.\r\n\r\n위 필수 항목과 목적, 보유 기간, 거부 시 영향을 확인하고 해당 계좌이체 결제를 위한 개인정보 수집·이용에 동의합니다.",
    bool ProductNoticeEnabled = false,
    IReadOnlyList<ProductNoticePostSnapshot>? ProductNoticePosts = null,
    IReadOnlyList<BankAccountRuleSnapshot>? BankAccountRules = null,
    bool ShowPreparationStatusInClient = true,
    string AutumnHeadline = "엔플에 가을이 · 가을빛으로 물든 메뉴 · 잠깐의 휴식, 따뜻한 한 입",
    bool? ProductOrderRequestEnabled = null,
    bool? ProductOrderLimitEnabled = null,
    int? ProductOrderLimitCount = null,
    string? ChuseokHeadline = null,
    bool? BankTransferEnabled = null,
    BankTransferConsentDocument? BankTransferConsent = null);
