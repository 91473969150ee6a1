/*
 * Immutable settings records for paid printing, plus a numbered caution notice with an optional
 * highlighted fragment.
 */
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// With no arguments, paid printing is off, a page costs 100, there is no minimum charge and every
/// payment method is allowed. The two list parameters default to null rather than empty, so readers
/// must check for null.
/// </summary>
public sealed record PaidPrinterSettingsSnapshot(
    bool IsEnabled = false,
    string PrinterName = "",
    int PricePerPage = 100,
    int MinimumChargeAmount = 0,
    bool AllowTimePayment = true,
    bool AllowBankTransfer = true,
    bool AllowStaffedCardPayment = true,
    bool AllowStaffedCashPayment = true,
    bool PausePrintJobWhileWaiting = true,
    bool AutoPrintAfterUnmannedPayment = true,
    IReadOnlyList<string>? PrinterNameMatchPatterns = null,
    bool CountDuplexAsSingleSheet = false,
    string PrePrintNoticeTitle = "인쇄 전 확인",
    string PrePrintNoticeMessage = "프린터 인쇄가 완료되면 환불이 불가합니다. 결제 전 인쇄 설정과 미리보기로 인쇄물을 반드시 확인해 주세요.",
    string PrintCautionTitle = "프린터 인쇄시 주의사항",
    IReadOnlyList<string>? PrintCautionNotices = null,
    string TimePaymentDescription = "인쇄 비용만큼 보유시간에서 자동 차감됩니다.",
    string BankTransferDescription = "입금 후 인쇄하기를 누르면 계좌이체로 충전하기 창에서 입금 정보를 확인할 수 있습니다.",
    string CardPaymentDescription = "카운터에서 결제 해주시면 프린트가 진행됩니다.",
    string CashPaymentDescription = "카운터에서 현금 선결제 후 승인됩니다.");

public sealed record PaidPrinterCautionNotice(
    int Number,
    string Text,
    string HighlightText)
{
    /// <summary>
    /// Returns false when HighlightText is null, empty or only whitespace.
    /// </summary>
    public bool HasHighlight => !string.IsNullOrWhiteSpace(HighlightText);
}
