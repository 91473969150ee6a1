/*
 * Fixes command codes, input key strings and transaction kinds for KpnWin4Pos. Commands and
 * transaction kinds are short uppercase codes. Input keys are Korean field labels, apart from the
 * ASCII CATID.
 */
namespace ElbeDex;

public static class KpnWin4PosCommands
{
    public const string Payment = "PAY";
    public const string Main = "MAIN";
    public const string Environment = "ENV";
    public const string Connection = "CON";
    public const string Utility = "UTL";
}

public static class KpnWin4PosInputKeys
{
    public const string ScreenKind = "화면구분";
    public const string TransactionKind = "거래구분";
    public const string CancelFlag = "취소구분";
    public const string BusinessNumber = "사업자번호";
    public const string ProductSerialNumber = "제품일련번호";
    public const string CatId = "CATID";
    public const string RequestAmount = "요청금액";
    public const string ServiceCharge = "봉사료";
    public const string Tax = "세금";
    public const string TaxableAmount = "과세대상금액";
    public const string NonTaxableAmount = "비과세대상금액";
    public const string Installment = "할부";
    public const string OriginalDate = "원거래일자";
    public const string OriginalApprovalNumber = "원승인번호";
    public const string OriginalTradeId = "원거래고유번호";
    /// <summary>
    /// CashReceiptUsage and UseFlag below hold the same string, so both address one and the same
    /// key. A map keyed by these strings keeps only one entry for the pair.
    /// </summary>
    public const string CashReceiptUsage = "사용구분";
    public const string CashReceiptIdentifier = "식별번호";
    public const string ImmediateBarcodeRead = "즉시바코드읽기";
    public const string BarcodeEnabled = "바코드활성화여부";
    public const string NoScreen = "무화면사용여부";
    public const string DeviceKind = "장치구분";
    public const string ProcessKind = "처리구분";
    public const string UseFlag = "사용구분";
}

public static class KpnWin4PosTransactionKinds
{
    public const string Credit = "CRD";
    public const string UnionPay = "JCB";
    public const string CashReceipt = "CSH";
}
