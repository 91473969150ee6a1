/*
 * Defines the three accepted alert kind strings with an exact-match membership test, and a fixed
 * set of supported bank name strings.
 */
using System.Collections.Generic;

namespace ElbeDex;

public static class CentralOwnerAppAlertKinds
{
    public const string RefundTransferRequest = "refund-transfer-request";
    public const string RefundTransferCancel = "refund-transfer-cancel";
    public const string RefundTransferComplete = "refund-transfer-complete";

    /// <summary>
    /// The comparison is exact and case-sensitive, so null or any other string, including
    /// differently cased ones, returns false.
    /// </summary>
    public static bool IsKnown(string kind) =>
        kind == RefundTransferRequest ||
        kind == RefundTransferCancel ||
        kind == RefundTransferComplete;
}

public static class BankTransferRefundBankNames
{
    /// <summary>
    /// The ordinal comparer matches only identical strings, with no case or culture folding.
    /// </summary>
    public static readonly IReadOnlySet<string> Supported = new HashSet<string>(
        [
            "국민은행", "신한은행", "우리은행", "하나은행", "농협은행", "기업은행",
            "카카오뱅크", "토스뱅크", "케이뱅크", "새마을금고", "우체국", "수협은행",
            "신협", "산업은행", "씨티은행", "부산은행", "대구은행", "경남은행",
            "광주은행", "전북은행", "제주은행", "SC제일은행"
        ],
        System.StringComparer.Ordinal);
}
