using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// 印刷時間と支払い方法をユーザーへ説明するための表示文言。
/// </summary>
public sealed record PaidPrinterNoticeTexts(
    string PrePrintNoticeTitle,
    string PrePrintNoticeMessage,
    string PrintCautionTitle,
    IReadOnlyList<PaidPrinterCautionNotice> PrintCautionNotices,
    string TimePaymentDescription,
    string BankTransferDescription,
    string CardPaymentDescription,
    string CashPaymentDescription)
{
    /// <summary>印刷前の説明が設定されているかを返す。</summary>
    public bool HasPrePrintNotice => !string.IsNullOrWhiteSpace(PrePrintNoticeMessage);

    /// <summary>印刷中に守る注意が設定されているかを返す。</summary>
    public bool HasPrintCautions => PrintCautionNotices.Count > 0;
}
