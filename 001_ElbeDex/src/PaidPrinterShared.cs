/*
 * Holds the shared codes, display names and default notice texts for paid printing. Normalize
 * methods pass raw input through InputSecurity.NormalizeIdentifier, with a 40-character limit, and
 * lowercase it. Inputs that match no known code map to a fixed fallback.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public static class PaidPrinterPaymentMethods
{
    public const string TimePayment = "time-payment";
    public const string BankTransfer = "bank-transfer";
    public const string Card = "card";
    public const string Cash = "cash";

    public static string Normalize(string method)
    {
        var normalized = InputSecurity.NormalizeIdentifier(method, 40).ToLowerInvariant();
        // English and Korean aliases collapse to the four codes, and unrecognized input falls back
        // to time payment.
        return normalized switch
        {
            TimePayment or "time" or "시간결제" or "시간차감" => TimePayment,
            BankTransfer or "계좌이체" or "bank" or "account" or "account-transfer" or "계좌" => BankTransfer,
            Card or "카드" or "credit-card" => Card,
            Cash or "현금" => Cash,
            _ => TimePayment
        };
    }

    public static string ToDisplayName(string method)
    {
        // Labels are chosen after normalization, so every alias of a method gets the same label,
        // and unknown input shows the time-deduction label.
        return Normalize(method) switch
        {
            BankTransfer => "계좌이체",
            Card => "카드결제",
            Cash => "현금결제",
            _ => "시간차감"
        };
    }
}

public static class PaidPrinterLogKinds
{
    public const string Request = "request";
    public const string Paid = "paid";
    public const string Approved = "approved";
    public const string Printed = "printed";
    public const string Canceled = "canceled";
    public const string Error = "error";
    public const string Settings = "settings";

    public static string Normalize(string kind)
    {
        var normalized = InputSecurity.NormalizeIdentifier(kind, 40).ToLowerInvariant();
        // The lowercased kind is returned only when it equals one of the seven codes; any other
        // value is recorded as a request.
        return normalized switch
        {
            Request or Printed or Paid or Approved or Canceled or Settings or Error => normalized,
            _ => Request
        };
    }
}

public static class PaidPrinterNoticeDefaults
{
    public const string PrePrintNoticeTitle = "인쇄 전 확인";
    public const string PrePrintNoticeMessage = "프린터 인쇄가 완료되면 환불이 불가합니다. 결제 전 인쇄 설정과 미리보기로 인쇄물을 반드시 확인해 주세요.";
    public const string PrintCautionTitle = "프린터 인쇄시 주의사항";
    public const string TimePaymentDescription = "인쇄 비용만큼 보유시간에서 자동 차감됩니다.";
    public const string BankTransferDescription = "입금 후 인쇄하기를 누르면 계좌이체로 충전하기 창에서 입금 정보를 확인할 수 있습니다.";
    public const string CardPaymentDescription = "카운터에서 결제 해주시면 프린트가 진행됩니다.";
    public const string CashPaymentDescription = "카운터에서 현금 선결제 후 승인됩니다.";
    /// <summary>
    /// The first default caution notice places this character between its main sentence and a
    /// trailing price segment.
    /// </summary>
    public const char HighlightSeparator = '|';

    public static IReadOnlyList<string> CreateDefaultPrintCautionNotices()
    {
        // A new array is built on every call, so callers cannot alter the defaults seen by other
        // callers.
        return new[]
        {
            $"사진 인쇄는 흐릿하게 나올 수 있습니다. 사진인화 용지로 인쇄 요청은 카운터에 문의하세요.{HighlightSeparator}무광택 포토용지 포함 장당인쇄 2,000원",
            "잘못 인쇄한 인쇄물도 모두 결제하셔야 합니다. 반드시 확인 하시고 인쇄 바랍니다.",
            "카드, 현금 결제 시 카운터에 오셔서 결제하시면 인쇄가 시작됩니다."
        };
    }
}
