/*
 * Normalizes client settings into fixed ranges and falls back to defaults: a Steam download limit,
 * the lifetime and SMS details of a screen-lock remote-control link, how long a recent-entry badge
 * shows, and the sign-up agreement texts. Every helper is a static, pure function over constants,
 * so callers can run them in any order and share no state. BuildSmsMessage runs
 * NormalizeSmsMessage before filling placeholders. Both agreement normalizers run
 * NormalizeAgreementText first and then swap a stored legacy text for the current default. The
 * trailing records are plain value carriers.
 */
using System;
using System.Linq;

namespace ElbeDex;

public static class ClientSteamDownloadLimitSettings
{
    public const int MinLimitMbps = 1;
    public const int MaxLimitMbps = 100000;
    public const int DefaultLimitMbps = 100;

    public static int NormalizeLimitMbps(int limitMbps)
    {
        // Zero or negative input means unset and becomes 100; a positive value is only capped, so
        // 250000 becomes 100000.
        return Math.Clamp(limitMbps <= 0 ? DefaultLimitMbps : limitMbps, MinLimitMbps, MaxLimitMbps);
    }

}

public static class ClientScreenLockRemoteControlSettings
{
    public const int MinLifetimeMinutes = 1;
    /// <summary>
    /// One week, 10080 minutes; the default of 720 minutes is twelve hours.
    /// </summary>
    public const int MaxLifetimeMinutes = 7 * 24 * 60;
    public const int DefaultLifetimeMinutes = 12 * 60;
    public const int MaxSmsMessageLength = 1_000;
    public const int MinSmsChargeAmount = 0;
    public const int MaxSmsChargeAmount = 1_000;
    public const int DefaultSmsChargeAmount = 50;
    public const string DefaultSmsMessage = "[PC방 원격접속] 화면잠금 원격접속 링크입니다.\n{링크}\n{만료}까지 유효합니다.";

    /// <summary>
    /// As with the download limit, 0 or below maps to the default rather than the minimum: 0 gives
    /// 720, and 20000 gives 10080.
    /// </summary>
    public static int NormalizeLifetimeMinutes(int minutes)
    {
        return Math.Clamp(minutes <= 0 ? DefaultLifetimeMinutes : minutes, MinLifetimeMinutes, MaxLifetimeMinutes);
    }

    /// <summary>
    /// ToLifetime(0) yields a twelve-hour TimeSpan, since the value passes through the same
    /// normalization.
    /// </summary>
    public static TimeSpan ToLifetime(int minutes)
    {
        return TimeSpan.FromMinutes(NormalizeLifetimeMinutes(minutes));
    }

    public static string NormalizeSmsMessage(string? message)
    {
        // Null becomes empty, and trimming happens before the length check, so surrounding spaces
        // don't count toward the 1000-character cap.
        var normalized = (message ?? string.Empty).Trim();
        return normalized.Length <= MaxSmsMessageLength
            ? normalized
            : normalized[..MaxSmsMessageLength];
    }

    public static int NormalizeSmsChargeAmount(int amount)
    {
        // Unlike the lifetime, zero is kept as a valid amount, and only negatives take the default
        // of 50; 5000 is capped to 1000.
        return Math.Clamp(amount < 0 ? DefaultSmsChargeAmount : amount, MinSmsChargeAmount, MaxSmsChargeAmount);
    }

    /// <summary>
    /// Returns true with a digits-only mobile number, or false with phoneNumber left empty.
    /// </summary>
    public static bool TryNormalizeSmsPhoneNumber(string? value, out string phoneNumber)
    {
        phoneNumber = string.Empty;
        var trimmed = (value ?? string.Empty).Trim();
        // Rejects blank input, and anything over 40 characters, before any character scan.
        if (trimmed.Length == 0 || trimmed.Length > 40)
        {
            return false;
        }

        // Only ASCII digits and the separators space, parentheses, plus, hyphen and dot are
        // allowed; any other character rejects the whole value instead of being stripped.
        if (trimmed.Any(character => !char.IsAsciiDigit(character)
            && character is not ' ' and not '(' and not ')' and not '+' and not '-' and not '.'))
        {
            return false;
        }

        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        // The 82 prefix is rewritten to a leading 0 only when the text starts with a plus, so "+82
        // 10-1234-5678" gives digits 821012345678 (12 digits), which becomes 01012345678. A bare
        // "8210..." keeps its prefix and then fails the leading-zero check below.
        if (digits.StartsWith("82", StringComparison.Ordinal)
            && digits.Length is 11 or 12
            && trimmed.TrimStart().StartsWith('+'))
        {
            digits = "0" + digits[2..];
        }

        // The length test runs first, so indexing digits[0] to digits[2] can't go out of range. A
        // number must be 10 or 11 digits, start with 01, and have 0, 1, 6, 7, 8 or 9 as the third
        // digit: "010-1234-5678" passes, while "02-123-4567" fails.
        if (digits.Length is < 10 or > 11 || digits[0] != '0' || digits[1] != '1'
            || digits[2] is not ('0' or '1' or '6' or '7' or '8' or '9'))
        {
            return false;
        }

        phoneNumber = digits;
        return true;
    }

    public static string BuildSmsMessage(string? template, string? webUrl, string? expiresAtText)
    {
        // The template is trimmed and truncated before substitution, so the finished message can
        // exceed 1000 characters once the URL and expiry text are inserted.
        var normalizedTemplate = NormalizeSmsMessage(template);
        if (normalizedTemplate.Length == 0)
        {
            // An empty or whitespace-only template, including null, falls back to the default
            // message.
            normalizedTemplate = DefaultSmsMessage;
        }

        // Ordinal replacement fills every occurrence of each placeholder. A null URL or expiry
        // text removes its placeholder rather than leaving it visible.
        return normalizedTemplate
            .Replace("{링크}", webUrl ?? string.Empty, StringComparison.Ordinal)
            .Replace("{만료}", expiresAtText ?? string.Empty, StringComparison.Ordinal);
    }
}

public static class RecentEntryBadgeSettings
{
    public const int MinDisplayMinutes = 1;
    public const int MaxDisplayMinutes = 10;
    public const int DefaultDisplayMinutes = 3;

    public static int NormalizeDisplayMinutes(int minutes)
        => Math.Clamp(minutes, MinDisplayMinutes, MaxDisplayMinutes);
}

public static class ClientMemberSignUpAgreementDefaults
{
    public const int MaxAgreementTextLength = 12_000;

    /// <summary>
    /// An exact match with this short text after normalization is treated as an old stored value
    /// and upgraded to the full default.
    /// </summary>
    private const string LegacyTermsText = "서비스 이용을 위해 회원 계정 생성, PC 이용, 요금 정산, 매장 서비스 제공에 필요한 이용약관에 동의합니다.";

    private const string LegacyPrivacyConsentText =
        "본인확인, 회원관리, 요금정산, 서비스 이용내역 관리 목적으로 이름, 생년월일, 성별, 휴대전화번호를 수집하고 이용하는 것에 동의합니다.";

    /// <summary>
    /// Built with \r\n line breaks. When used as a fallback or upgrade it is returned as is, while
    /// caller-supplied text comes back with \n only.
    /// </summary>
    public const string DefaultTermsText =
        "quavenia PC방 회원 서비스 이용약관\r\n" +
        "시행일: 2026년 7월 18일\r\n\r\n" +
        "제1조(목적)\r\n" +
        "본 약관은 해당 PC방 운영자(이하 \"매장\")가 제공하는 회원 계정, 좌석 이용, 시간요금 충전·차감, 상품 주문·결제, " +
        "마일리지·쿠폰 및 부가 서비스(이하 \"서비스\")의 이용 조건과 매장 및 회원의 권리·의무를 정함을 목적으로 합니다.\r\n\r\n" +
        "제2조(약관의 게시와 변경)\r\n" +
        "① 매장은 회원가입 화면, 카운터 또는 매장 내 안내수단을 통해 본 약관을 확인할 수 있도록 합니다.\r\n" +
        "② 관계 법령이나 서비스 내용이 변경되는 경우 매장은 적용일과 주요 변경 사유를 사전에 알리고 약관을 변경할 수 있습니다. " +
        "회원에게 불리한 중요한 변경은 합리적인 기간을 두고 알립니다.\r\n" +
        "③ 변경된 약관 시행 후 회원이 서비스를 계속 이용하면 변경 내용에 동의한 것으로 볼 수 있습니다. " +
        "다만 별도 동의가 필요한 사항은 다시 동의를 받습니다.\r\n\r\n" +
        "제3조(회원가입과 계정관리)\r\n" +
        "① 회원은 사실에 맞는 정보를 제공하고 본인이 직접 사용할 계정을 만들어야 합니다. " +
        "타인의 정보 사용, 계정 양도·대여·공유, 허위정보 등록은 금지됩니다.\r\n" +
        "② 회원은 아이디와 비밀번호를 안전하게 관리해야 하며 도용이나 무단 사용을 발견하면 즉시 매장에 알려야 합니다.\r\n" +
        "③ 만 14세 미만 아동은 법정대리인의 동의가 필요한 절차를 완료해야 하며, 매장은 이를 확인할 수 없는 경우 " +
        "가입이나 일부 서비스 이용을 제한할 수 있습니다.\r\n\r\n" +
        "제4조(PC 및 좌석 이용)\r\n" +
        "① 좌석 이용시간과 요금은 선택한 요금제, 충전시간, 쿠폰, 유료게임·특수좌석 차감 및 매장에 게시된 정책에 따라 계산됩니다.\r\n" +
        "② 회원은 이용 시작·종료와 남은 시간을 직접 확인해야 하며, 시스템 오류나 표시 차이를 발견하면 즉시 카운터에 알려야 합니다.\r\n" +
        "③ 청소년의 출입·이용 가능 시간은 게임산업진흥에 관한 법률 등 관계 법령과 매장 정책을 따릅니다. " +
        "원칙적으로 청소년 출입시간은 오전 9시부터 오후 10시까지이며, 친권자·후견인 등 관계 법령상 보호자 동반 등 예외가 인정되는 경우에는 해당 기준을 적용합니다.\r\n" +
        "④ 회원은 다른 이용자에게 피해를 주는 행위, 불법 프로그램·콘텐츠 이용, 시스템 또는 네트워크 침해, 장비 훼손, " +
        "음란·폭력·도박 등 위법행위, 직원의 정당한 안내 불응을 해서는 안 됩니다.\r\n\r\n" +
        "제5조(상품 주문, 결제 및 환불)\r\n" +
        "① 상품의 가격, 구성, 재고, 조리·전달 상태와 결제수단은 주문 화면 또는 매장 안내에 표시된 내용을 따릅니다.\r\n" +
        "② 주문 완료 후 조리가 시작되었거나 제공이 끝난 상품은 상품 특성상 취소가 제한될 수 있습니다. " +
        "오배송·하자 등 매장 책임이 있는 경우에는 관계 법령과 매장 정책에 따라 교환·환불합니다.\r\n" +
        "③ 시간요금, 쿠폰, 마일리지, 대여물품 보증금과 기타 결제의 취소·환불은 구매 당시 고지된 조건 및 관계 법령에 따릅니다.\r\n\r\n" +
        "제6조(서비스의 변경·중단)\r\n" +
        "① 정기점검, 통신·전력 장애, 장비 고장, 재난, 정부 명령 또는 기타 불가피한 사유가 있는 경우 서비스의 전부 또는 일부가 변경되거나 일시 중단될 수 있습니다.\r\n" +
        "② 매장은 고의 또는 중대한 과실이 없는 불가피한 장애에 대해 관계 법령이 허용하는 범위에서 책임을 지며, " +
        "장애가 확인되면 합리적인 범위에서 이용시간 복구 등 필요한 조치를 합니다.\r\n\r\n" +
        "제7조(이용제한과 계약해지)\r\n" +
        "① 회원이 본 약관이나 관계 법령을 위반하거나 다른 이용자의 안전·서비스 운영을 현저히 방해하면 매장은 " +
        "사전 또는 긴급한 경우 사후 통지로 이용을 제한할 수 있습니다.\r\n" +
        "② 회원은 매장에 탈퇴를 요청할 수 있습니다. 미정산 금액, 진행 중인 주문·분쟁, 법정 보존의무가 있는 정보는 " +
        "필요한 범위에서 별도 보관될 수 있습니다.\r\n\r\n" +
        "제8조(개인정보와 AI 보조 분석)\r\n" +
        "개인정보 처리, 최근 30일 매장 데이터의 엔플GPT 분석, 식별정보의 더미 토큰 치환 및 국외 처리에 관한 상세 내용은 " +
        "별도의 개인정보 수집·이용 및 처리 동의문에서 확인할 수 있습니다. 엔플GPT는 기본적으로 조회·분석을 수행하며, " +
        "매장 운영자가 제어 권한을 켠 경우에만 좌석·주문·상품·운영 설정 등 매장 운영 항목을 변경할 수 있습니다. " +
        "프로그램 코드와 계정·인증 정보는 변경하지 않습니다.\r\n\r\n" +
        "제9조(책임과 분쟁처리)\r\n" +
        "① 회원의 귀책사유로 발생한 계정도용, 데이터 손실, 장비 훼손 또는 제3자 피해는 회원이 책임질 수 있습니다.\r\n" +
        "② 매장과 회원은 분쟁 발생 시 상호 협의하고, 해결되지 않는 경우 소비자분쟁해결기준과 관계 법령에 따른 조정 또는 관할 법원의 절차를 이용할 수 있습니다.\r\n\r\n" +
        "본인은 위 이용약관의 내용을 확인하고 동의합니다.";

    public const string DefaultPrivacyConsentText =
        "개인정보 수집·이용 및 엔플GPT 처리 동의\r\n" +
        "시행일: 2026년 7월 18일\r\n\r\n" +
        "1. 개인정보처리자\r\n" +
        "개인정보처리자는 회원이 가입하고 이용하는 해당 PC방 운영자입니다. 개인정보 보호책임자와 문의처는 매장 내 안내 또는 카운터를 통해 확인할 수 있습니다.\r\n\r\n" +
        "2. 수집·이용 목적\r\n" +
        "① 회원가입, 본인 및 연령 확인, 계정 로그인과 보안\r\n" +
        "② 좌석 배정, PC 이용시간 충전·차감·정산, 청소년 이용시간 관리\r\n" +
        "③ 상품 주문·결제·전달·취소·환불, 마일리지·쿠폰·이벤트 및 대여·주차 서비스 처리\r\n" +
        "④ 고객문의, 분쟁처리, 부정이용 방지, 장애 대응 및 서비스 품질 개선\r\n" +
        "⑤ 최근 30일 범위의 매장 운영·회원 이용·상품 판매 현황에 대한 엔플GPT 읽기 전용 보조 분석\r\n\r\n" +
        "3. 수집 항목\r\n" +
        "① 필수항목: 회원 아이디, 비밀번호의 일방향 암호화값, 이름, 생년월일·연령대, 성별, 휴대전화번호, 본인확인 상태와 일시\r\n" +
        "② 서비스 이용 중 생성되는 항목: 좌석번호, 로그인·입퇴장·이용시간, 잔여시간, 요금제와 충전·차감·정산 내역, 게임·상품 이용정보, 주문상품·수량·금액·결제수단·주문상태, 마일리지·쿠폰 내역, 문의·조치 기록\r\n" +
        "③ 선택항목: 보호자 연락처, 선호게임, 차량번호, 단골·회원등급 등 회원이 선택해 제공하거나 특정 부가서비스 이용 시 필요한 정보. 선택항목을 제공하지 않아도 일반 회원가입은 가능하나 해당 부가서비스가 제한될 수 있습니다.\r\n" +
        "④ 주민등록번호, 카드 전체번호, 계좌 비밀번호, 인증 비밀값은 엔플GPT 분석 항목으로 수집하거나 전송하지 않습니다.\r\n\r\n" +
        "4. 보유·이용 기간\r\n" +
        "① 회원정보는 회원 탈퇴 또는 처리목적 달성 시까지 보유하며 지체 없이 파기합니다.\r\n" +
        "② 결제·정산·분쟁 관련 정보 등 관계 법령에 보존기간이 정해진 정보는 해당 기간 동안 다른 목적으로 이용하지 않고 분리 보관한 후 파기합니다.\r\n" +
        "③ 엔플GPT에 구성되는 분석자료는 요청 시점 기준 최대 최근 30일 데이터로 제한됩니다. 요청별 더미 토큰 복원표는 카운터 PC 프로세스 메모리에만 두고 답변 복원 후 폐기합니다.\r\n" +
        "④ 엔플GPT의 로컬 대화 기록에는 복원된 실제 값이 표시될 수 있으므로 Windows 현재 사용자 암호화로 저장하며, 불러오기·저장 시 30일이 지난 대화를 자동 제외·삭제합니다.\r\n\r\n" +
        "5. 엔플GPT 사용 시 가명·더미 토큰 처리\r\n" +
        "① 매장 운영자가 엔플GPT에 질문하면 프로그램은 최근 30일의 회원·좌석·정산·주문·상품 데이터를 로컬에서 구성합니다.\r\n" +
        "② 실명, 회원 아이디, 휴대전화번호, 보호자 연락처, 생년월일, 차량번호, 직원·입금자 이름과 좌석·주문·정산 식별값은 외부 전송 직전에 요청마다 새로 만든 무작위 더미 토큰으로 치환합니다. 주소·이메일·IP·주민번호·계좌·카드번호·비밀번호 형식이 질문이나 구조화 데이터에서 감지되면 같은 방식으로 치환합니다.\r\n" +
        "③ 더미 토큰과 실제 값의 대응표는 외부로 보내거나 파일·대화기록에 저장하지 않고 카운터 PC 메모리에만 유지합니다. 응답에 포함된 토큰은 로컬에서 실제 값으로 재조합하여 권한 있는 매장 운영자 화면에 표시합니다.\r\n" +
        "④ 치환 후에도 직접 식별정보가 남은 것으로 감지되면 전송을 중단합니다. 회원 메모, IP 주소, 실행 프로세스, 비밀번호와 인증정보는 분석 데이터 구성 단계에서 제외합니다.\r\n" +
        "⑤ 엔플GPT는 기본적으로 매장 데이터 조회·분석을 수행하며, 매장 운영자가 제어 권한을 켠 경우에만 좌석·주문·상품·운영 설정 등 매장 운영 항목을 변경할 수 있습니다. 프로그램 코드와 계정·비밀번호·본인인증 등 보안 정보는 생성, 수정, 삭제 또는 실행할 권한이 없습니다.\r\n\r\n" +
        "6. 국외 처리 및 외부 AI 제공자\r\n" +
        "① 엔플GPT 답변 생성을 위해 더미 토큰으로 치환된 최근 30일 매장 데이터와 질문이 매장 운영자가 연동한 AI 계정에 따라, 개인 ChatGPT 계정의 Codex를 통해 OpenAI, L.L.C.(미국)의 시스템으로, 또는 개인 Claude 계정의 Claude Code를 통해 Anthropic, PBC(미국)의 시스템으로 네트워크 전송되어 처리될 수 있습니다.\r\n" +
        "② 전송 항목은 더미 토큰, 이용·정산·주문·상품·좌석의 분석용 수치와 질문이며, 토큰 대응표와 실제 직접 식별값은 전송하지 않습니다.\r\n" +
        "③ 전송 시점은 운영자가 질문을 보낼 때이며, 목적은 해당 질문에 대한 읽기 전용 분석 답변 생성입니다. 국외 처리와 보유·삭제 기준은 연동된 제공자(OpenAI 또는 Anthropic)의 당시 개인정보 보호정책, 서비스 약관 및 로그인 계정의 데이터 제어 설정을 따릅니다.\r\n" +
        "④ Codex와 Claude Code는 로컬 세션 파일을 남기지 않는 임시 실행 옵션을 사용하지만, 이는 제공자 시스템의 보관을 의미하지 않습니다. 매장 운영자는 연동한 계정의 데이터 제어(예: ChatGPT ‘모두를 위한 모델 개선’, Claude 개인정보 설정)에서 학습 사용 여부를 확인·설정해야 합니다.\r\n\r\n" +
        "7. 안전성 확보조치\r\n" +
        "매장은 접근권한 제한, 비밀번호 해시, 전송구간 보호, 로컬 대화기록의 Windows 사용자 암호화, 요청별 토큰 분리, 전송 전 잔존 개인정보 검사, 보유기간 제한과 로그 점검 등 합리적인 보호조치를 적용합니다.\r\n\r\n" +
        "8. 동의 거부와 권리\r\n" +
        "① 회원은 개인정보 처리에 관한 열람, 정정·삭제, 처리정지, 동의철회와 탈퇴를 매장에 요청할 수 있습니다. 법령상 보존의무나 다른 사람의 권리를 침해할 우려가 있는 경우 일부 제한될 수 있습니다.\r\n" +
        "② 필수항목 수집·이용 동의를 거부할 권리가 있으나, 거부하면 계정 생성과 회원 기반 좌석·요금 서비스 제공이 어려울 수 있습니다.\r\n" +
        "③ 엔플GPT 분석과 국외 처리에 동의하지 않거나 관련 문의가 있는 경우 가입 전에 매장 개인정보 보호책임자에게 별도 이용 가능 여부와 처리 기준을 확인할 수 있습니다.\r\n" +
        "④ 만 14세 미만 아동의 개인정보는 법정대리인 동의 확인 후 처리하며, 법정대리인은 아동의 개인정보에 관한 권리를 행사할 수 있습니다.\r\n\r\n" +
        "본인은 위 개인정보 수집·이용, 요청별 더미 토큰 처리 및 엔플GPT 국외 처리 내용을 각각 확인하고 동의합니다.";

    /// <summary>
    /// Empty input yields DefaultTermsText, and the legacy text yields DefaultTermsText too. Any
    /// other text is kept after line-ending cleanup, trimming and truncation.
    /// </summary>
    public static string NormalizeTermsText(string? value)
    {
        var normalized = NormalizeAgreementText(value, DefaultTermsText);
        return string.Equals(normalized, LegacyTermsText, StringComparison.Ordinal)
            ? DefaultTermsText
            : normalized;
    }

    public static string NormalizePrivacyConsentText(string? value)
    {
        // Same flow as the terms, applied to the privacy text with its own default and legacy
        // string.
        var normalized = NormalizeAgreementText(value, DefaultPrivacyConsentText);
        return string.Equals(normalized, LegacyPrivacyConsentText, StringComparison.Ordinal)
            ? DefaultPrivacyConsentText
            : normalized;
    }

    private static string NormalizeAgreementText(string? value, string fallback)
    {
        // CRLF pairs are collapsed first, so "a\r\nb" becomes "a\nb" and not "a\n\nb". Any lone \r
        // then also becomes \n, and trimming follows.
        var normalized = (value ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // The fallback is assigned after the line-ending cleanup, so it keeps its original
            // \r\n breaks.
            normalized = fallback;
        }

        // The cap applies to the fallback as well, and it counts UTF-16 code units, so text beyond
        // 12000 code units is cut off.
        return normalized.Length <= MaxAgreementTextLength
            ? normalized
            : normalized[..MaxAgreementTextLength];
    }
}

/// <summary>
/// Positional record with value equality over both minute fields.
/// </summary>
public sealed record ParkingSupportRuleSnapshot(int MinimumUsageMinutes, int SupportMinutes);

/// <summary>
/// Every parameter defaults to zero, so `new ParkingGuidanceSettingsSnapshot()` gives an all-zero
/// snapshot.
/// </summary>
public sealed record ParkingGuidanceSettingsSnapshot(
    int MinimumUsageMinutes = 0,
    int MaxSupportMinutes = 0,
    int OvertimeHourlyAmount = 0);

/// <summary>
/// Wraps the candidate password as the single input to validation.
/// </summary>
public sealed record ClientAdminPasswordValidationRequest(string Password);

/// <summary>
/// Carries only the pass or fail outcome.
/// </summary>
public sealed record ClientAdminPasswordValidationResult(bool IsValid);
