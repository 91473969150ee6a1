/*
 * Holds the names used when dealing with an external POS program: its default local server address
 * and port, process and file names, a window message name, and the keys of output fields read from
 * a payment result. KpnWin4Pos picks a DLL file name to match the bitness of the current process.
 * KpnWin4PosOutputKeys groups the field keys into a full payment list and a two-key diagnostic
 * list. The code here does no I/O.
 */
namespace ElbeDex;

public static class KpnWin4Pos
{
    public const string DefaultServerAddress = "127.0.0.1";
    public const int DefaultServerPort = 2003;
    public const string ProcessName = "Win4POS";
    public const string ExecutableFileName = "Win4POS.exe";
    public const string Dll32FileName = "Win4POSDll.dll";
    public const string Dll64FileName = "Win4POSDll_64bit.dll";
    public const string DefaultInstallDirectory = "C:\\Win4POS";
    public const string NotifyWindowMessageName = "FDK_WIN4POS_NOTI_REG_WIN_MSG";
    public const string MessageCert = "FDK";
    public const string SummaryKind = "kpn-win4pos";

    /// <summary>
    /// A process can load only a DLL of its own bitness, so a 64-bit process gets the 64-bit name
    /// and a 32-bit process gets the other. AlternateDllFileName is always the opposite choice.
    /// </summary>
    public static string PreferredDllFileName =>
        Environment.Is64BitProcess ? Dll64FileName : Dll32FileName;

    public static string AlternateDllFileName =>
        Environment.Is64BitProcess ? Dll32FileName : Dll64FileName;

    /// <summary>
    /// Path.GetFileName drops any directory part, so a full path to either DLL matches, and the
    /// names are compared ignoring case. A null argument is treated as an empty string and gives
    /// false. Any other file name, including the executable's, gives false.
    /// </summary>
    public static bool IsDllFileName(string fileName)
    {
        var name = Path.GetFileName(fileName ?? string.Empty);
        return string.Equals(name, Dll32FileName, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(name, Dll64FileName, StringComparison.OrdinalIgnoreCase);
    }
}

public static class KpnWin4PosOutputKeys
{
    /// <summary>
    /// These two return-message keys appear in both PaymentOutputs and DiagnosticOutputs.
    /// </summary>
    public const string MessageReturnCode = "MSG_RET_CODE";
    public const string MessageReturnText = "MSG_RET_STR";

    public const string PrintFlag = "프린터출력유무";
    public const string ResponseCode = "응답코드";
    public const string ResponseInstallment = "응답할부개월수";
    public const string ApprovalNumber = "승인번호";
    public const string ApprovalDate = "승인일자";
    public const string TransactionTime = "거래시간";
    public const string MerchantNumber = "가맹점번호";
    public const string TerminalNumber = "단말기번호";
    public const string DdcFlag = "DDCFlag";
    public const string DdcSlipNumber = "DDC전표번호";
    public const string ResponseMessage1 = "응답메시지1";
    public const string ResponseMessage2 = "응답메시지2";
    public const string CardName = "카드명";
    public const string IssuerCode = "발급사코드";
    public const string IssuerName = "발급사명";
    public const string AcquirerCode = "매입사코드";
    public const string AcquirerName = "매입사명";
    public const string Balance = "잔액";
    public const string Notice = "Notice";
    public const string Alert1 = "알림1";
    public const string Alert2 = "알림2";
    public const string Alert3 = "알림3";
    public const string Alert4 = "알림4";
    public const string MaskedCardNumber = "마스킹카드번호";
    public const string Installment = "할부";
    public const string TradeId = "거래고유번호";
    public const string TransactionMethod = "거래방식";
    public const string CheckCardFlag = "체크카드구분";
    public const string EasyPayKind = "간편결제구분";
    public const string IntegratedPaySupport = "통합결제지원여부";
    public const string CashReceiptKind = "거래구분";

    /// <summary>
    /// The list holds all 33 key constants declared above, starting with the two return-message
    /// keys. It is created once, and the property returns that same instance every time.
    /// </summary>
    public static IReadOnlyList<string> PaymentOutputs { get; } = new[]
    {
        MessageReturnCode, MessageReturnText, PrintFlag, ResponseCode,
        ResponseInstallment, ApprovalNumber, ApprovalDate, TransactionTime,
        MerchantNumber, TerminalNumber, DdcFlag, DdcSlipNumber,
        ResponseMessage1, ResponseMessage2, CardName, IssuerCode, IssuerName,
        AcquirerCode, AcquirerName, Balance, Notice, Alert1, Alert2, Alert3,
        Alert4, MaskedCardNumber, Installment, TradeId, TransactionMethod,
        CheckCardFlag, EasyPayKind, IntegratedPaySupport, CashReceiptKind
    };

    /// <summary>
    /// This list holds only the return code and return text keys, and it is a subset of
    /// PaymentOutputs.
    /// </summary>
    public static IReadOnlyList<string> DiagnosticOutputs { get; } = new[]
    {
        MessageReturnCode, MessageReturnText
    };
}
