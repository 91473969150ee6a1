/*
 * Builds the ordered key/value inputs for KPN Win4POS payment, cancellation and reader-check
 * requests, and wraps the outcome of a run as a record. The request factories share private
 * helpers that validate merchant identity, split the amount into tax and taxable parts, and drop
 * blank values, so absent options never reach the module. The result record reads named outputs by
 * their Korean keys and falls back between alternative keys. It also synthesizes a response code
 * when the module gave none. ResolveOriginalMerchant recovers the merchant identity of an earlier
 * transaction from its stored request and response summaries, which cancellation factories need.
 */
using System.Globalization;

namespace ElbeDex;

/// <summary>
/// KPN Win4POS 거래 결과(실행 반환코드·단계·출력값·요청/응답 요약).
/// </summary>
public sealed record KpnWin4PosTransactionResult(
    bool Success,
    int ExecuteReturnCode,
    string Stage,
    string FailureMessage,
    IReadOnlyDictionary<string, string> Outputs,
    string RawRequestSummary,
    string RawResponseSummary)
{
    /// <summary>
    /// Missing keys yield an empty string rather than null or an exception, so every derived
    /// property below is non-null.
    /// </summary>
    public string Get(string key)
    {
        if (!Outputs.TryGetValue(key, out var value))
        {
            return string.Empty;
        }

        return value;
    }

    public string ResponseCode => Get("응답코드");

    public string ApprovalNumber => Get("승인번호");

    /// <summary>
    /// The approval date output is preferred. When it normalizes to blank, the transaction time
    /// output is normalized instead, so either source gives the same date format.
    /// </summary>
    public string ApprovalDate
    {
        get
        {
            var approvalDate = KpnWin4PosAmounts.NormalizeApprovalDate(Get("승인일자"));
            if (!string.IsNullOrWhiteSpace(approvalDate))
            {
                return approvalDate;
            }

            return KpnWin4PosAmounts.NormalizeApprovalDate(Get("거래시간"));
        }
    }

    public string TradeId => Get("거래고유번호");

    /// <summary>
    /// Card name falls back to issuer name, and then to empty, when either output is missing or
    /// whitespace.
    /// </summary>
    public string CardName
    {
        get
        {
            var cardName = Get("카드명");
            if (!string.IsNullOrWhiteSpace(cardName))
            {
                return cardName;
            }

            var issuerName = Get("발급사명");
            if (!string.IsNullOrWhiteSpace(issuerName))
            {
                return issuerName;
            }

            return string.Empty;
        }
    }

    public string MaskedCardNumber => Get("마스킹카드번호");

    public string Installment => Get("할부");

    public bool IsUserCancel => KpnWin4PosReturnCodes.IsUserCancel(ExecuteReturnCode);

    /// <summary>
    /// The fixed text depends only on isCancel when Success is true. Failed results always return
    /// the stored FailureMessage.
    /// </summary>
    public string BuildResponseMessage(bool isCancel)
    {
        if (Success)
        {
            return isCancel ? "정상취소" : "정상승인";
        }

        return FailureMessage;
    }

    /// <summary>
    /// Order: the module's own response code, then a synthetic code for failures, then a success
    /// default. Example: a failed run with ExecuteReturnCode -3 and no response code output gives
    /// "W4P-3". A successful run without the output gives "0000".
    /// </summary>
    public string ResolveResponseCodeForRecord()
    {
        var responseCode = ResponseCode;
        if (!string.IsNullOrWhiteSpace(responseCode))
        {
            return responseCode;
        }

        if (!Success)
        {
            return "W4P" + ExecuteReturnCode.ToString(CultureInfo.InvariantCulture);
        }

        return "0000";
    }

    public static KpnWin4PosTransactionResult CreateFailure(
        string stage,
        int returnCode,
        string message,
        string rawRequestSummary,
        IReadOnlyDictionary<string, string>? outputs = null)
    {
        // A null outputs argument becomes an empty ordinal dictionary, so Outputs is never null on
        // failure results.
        IReadOnlyDictionary<string, string> resolvedOutputs = outputs ?? new Dictionary<string, string>(StringComparer.Ordinal);
        // The response summary carries the outputs plus stage and return code pairs, so a failure
        // can be traced from the summary alone.
        var responseSummary = KpnWin4PosSummary.Build(resolvedOutputs, new[]
        {
            new KeyValuePair<string, string>("stage", stage),
            new KeyValuePair<string, string>("ret", returnCode.ToString(CultureInfo.InvariantCulture)),
        });

        return new KpnWin4PosTransactionResult(
            false,
            returnCode,
            stage,
            message,
            resolvedOutputs,
            rawRequestSummary,
            responseSummary);
    }
}

/// <summary>
/// KPN Win4POS 거래 요청(요청금액·면세·할부·거래구분 조합).
/// </summary>
public static class KpnWin4PosTransactions
{
    /// <summary>
    /// Sent when an installment value has no digits or does not parse as an integer.
    /// </summary>
    public const string DefaultInstallment = "00";

    public static KpnWin4PosTransactionRequest CreateCreditApproval(
        string businessNumber,
        string catId,
        int amount,
        string description,
        bool startBarcodeRead = false,
        int installmentMonths = 0,
        string? productSerialNumber = null,
        int vatRatePercent = 10)
    {
        // Same request as CreateCreditApprovalWithSignature without the signature path, so no
        // signature input is sent.
        return CreateCreditApprovalWithSignature(
            businessNumber,
            catId,
            amount,
            description,
            startBarcodeRead,
            installmentMonths,
            productSerialNumber,
            vatRatePercent,
            externalSignaturePath: null);
    }

    public static KpnWin4PosTransactionRequest CreateCreditApprovalWithSignature(
        string businessNumber,
        string catId,
        int amount,
        string description,
        bool startBarcodeRead = false,
        int installmentMonths = 0,
        string? productSerialNumber = null,
        int vatRatePercent = 10,
        string? externalSignaturePath = null)
    {
        var inputs = new List<KeyValuePair<string, string>>();
        Add(inputs, "거래구분", "CRD");
        AddMerchant(inputs, businessNumber, productSerialNumber, catId);
        AddAmounts(inputs, amount, vatRatePercent);
        // Installment is derived from months. Cancellations instead use NormalizeInstallment on
        // the original transaction's stored value.
        Add(inputs, "할부", KpnWin4PosAmounts.FormatInstallment(installmentMonths));
        if (!string.IsNullOrWhiteSpace(externalSignaturePath))
        {
            Add(inputs, "외부서명경로", externalSignaturePath);
        }

        // Both barcode flags are added together, and only when requested. Otherwise neither key is
        // sent.
        if (startBarcodeRead)
        {
            Add(inputs, "바코드활성화여부", "Y");
            Add(inputs, "즉시바코드읽기", "Y");
        }

        return new KpnWin4PosTransactionRequest(
            "PAY",
            inputs,
            KpnWin4PosOutputKeys.PaymentOutputs,
            description,
            IsCancel: false);
    }

    public static KpnWin4PosTransactionRequest CreateCreditCancel(
        string businessNumber,
        string catId,
        int amount,
        string originalApprovalNumber,
        string originalApprovalDate,
        string description,
        string? originalInstallment = null,
        string? originalTradeId = null,
        string? productSerialNumber = null,
        int vatRatePercent = 10)
    {
        var inputs = new List<KeyValuePair<string, string>>();
        Add(inputs, "거래구분", "CRD");
        // The cancel flag precedes the merchant and amount inputs. Input order is kept as added
        // because inputs is a list, not a dictionary.
        Add(inputs, "취소구분", "Y");
        AddMerchant(inputs, businessNumber, productSerialNumber, catId);
        AddAmounts(inputs, amount, vatRatePercent);
        Add(inputs, "할부", NormalizeInstallment(originalInstallment));
        Add(inputs, "원거래일자", KpnWin4PosAmounts.NormalizeApprovalDate(originalApprovalDate));
        // A null approval number trims to empty, and Add then drops it, so the request is built
        // without that key.
        Add(inputs, "원승인번호", (originalApprovalNumber ?? string.Empty).Trim());
        // The original trade identifier is optional and is added only when present.
        if (!string.IsNullOrWhiteSpace(originalTradeId))
        {
            Add(inputs, "원거래고유번호", originalTradeId.Trim());
        }

        return new KpnWin4PosTransactionRequest(
            "PAY",
            inputs,
            KpnWin4PosOutputKeys.PaymentOutputs,
            description,
            IsCancel: true);
    }

    public static KpnWin4PosTransactionRequest CreateCashReceiptApproval(
        string businessNumber,
        string catId,
        int amount,
        string purpose,
        string identifierNumber,
        string description,
        string? productSerialNumber = null,
        int vatRatePercent = 10)
    {
        var inputs = new List<KeyValuePair<string, string>>();
        Add(inputs, "거래구분", "CSH");
        AddMerchant(inputs, businessNumber, productSerialNumber, catId);
        AddAmounts(inputs, amount, vatRatePercent);
        // Usage and identifier are resolved from purpose and identifierNumber by
        // KpnWin4PosCashReceiptUsage.
        AddCashReceiptUsage(inputs, purpose, identifierNumber);

        return new KpnWin4PosTransactionRequest(
            "PAY",
            inputs,
            KpnWin4PosOutputKeys.PaymentOutputs,
            description,
            IsCancel: false);
    }

    public static KpnWin4PosTransactionRequest CreateCashReceiptCancel(
        string businessNumber,
        string catId,
        int amount,
        string purpose,
        string identifierNumber,
        string originalApprovalNumber,
        string originalApprovalDate,
        string description,
        string? productSerialNumber = null,
        int vatRatePercent = 10)
    {
        var inputs = new List<KeyValuePair<string, string>>();
        Add(inputs, "거래구분", "CSH");
        Add(inputs, "취소구분", "Y");
        AddMerchant(inputs, businessNumber, productSerialNumber, catId);
        AddAmounts(inputs, amount, vatRatePercent);
        // On cancel, the usage and identifier are sent only when the resolved usage requires an
        // identifier.
        AddCashReceiptUsage(inputs, purpose, identifierNumber, isCancel: true);
        Add(inputs, "원거래일자", KpnWin4PosAmounts.NormalizeApprovalDate(originalApprovalDate));
        Add(inputs, "원승인번호", (originalApprovalNumber ?? string.Empty).Trim());

        return new KpnWin4PosTransactionRequest(
            "PAY",
            inputs,
            KpnWin4PosOutputKeys.PaymentOutputs,
            description,
            IsCancel: true);
    }

    public static KpnWin4PosTransactionRequest CreateReaderCheck()
    {
        var inputs = new List<KeyValuePair<string, string>>();
        // Reader check sends a single device input under a different command and output key set
        // than payments, and carries no merchant or amount fields.
        Add(inputs, "장치구분", "SCR");

        return new KpnWin4PosTransactionRequest(
            "CON",
            inputs,
            KpnWin4PosOutputKeys.DiagnosticOutputs,
            "READER_CHECK",
            IsCancel: false);
    }

    public static (string BusinessNumber, string CatId) ResolveOriginalMerchant(
        string? originalRequestSummary,
        string? originalResponseSummary,
        string? fallbackBusinessNumber,
        string? fallbackCatId)
    {
        var businessNumber = string.Empty;
        var catId = string.Empty;
        // Summary values are trusted only when the string is recognized as a KPN summary. Any
        // other stored format is ignored.
        if (KpnWin4PosSummary.IsKpnSummary(originalRequestSummary))
        {
            businessNumber = KpnWin4PosSummary.Read(originalRequestSummary!, "사업자번호");
            catId = KpnWin4PosSummary.Read(originalRequestSummary!, "CATID");
        }

        // The response summary's terminal number fills CATID only when the request summary lacked
        // one.
        if (string.IsNullOrWhiteSpace(catId) && KpnWin4PosSummary.IsKpnSummary(originalResponseSummary))
        {
            catId = KpnWin4PosSummary.Read(originalResponseSummary!, "단말기번호");
        }

        // Fallbacks apply only when both values are blank. If just one was found, the other stays
        // empty rather than mixing stored and fallback identities.
        if (string.IsNullOrWhiteSpace(businessNumber) && string.IsNullOrWhiteSpace(catId))
        {
            return ((fallbackBusinessNumber ?? string.Empty).Trim(), (fallbackCatId ?? string.Empty).Trim());
        }

        return (businessNumber, catId);
    }

    public static (string BusinessNumber, string CatId, string ProductSerialNumber) ResolveOriginalMerchantWithProductSerialNumber(
        string? originalRequestSummary,
        string? originalResponseSummary,
        string? fallbackBusinessNumber,
        string? fallbackCatId,
        string? fallbackProductSerialNumber)
    {
        // Null fallbacks make this call return empty values, so fallback use is decided below
        // across all three fields together.
        var (businessNumber, catId) = ResolveOriginalMerchant(
            originalRequestSummary,
            originalResponseSummary,
            fallbackBusinessNumber: null,
            fallbackCatId: null);
        var productSerialNumber = KpnWin4PosSummary.IsKpnSummary(originalRequestSummary)
            ? KpnWin4PosSummary.Read(originalRequestSummary!, "제품일련번호")
            : string.Empty;
        // Example: a summary holding only a product serial number keeps the stored serial and
        // returns blank business number and CATID, rather than using fallbacks.
        if (string.IsNullOrWhiteSpace(businessNumber)
            && string.IsNullOrWhiteSpace(catId)
            && string.IsNullOrWhiteSpace(productSerialNumber))
        {
            return ((fallbackBusinessNumber ?? string.Empty).Trim(), (fallbackCatId ?? string.Empty).Trim(), (fallbackProductSerialNumber ?? string.Empty).Trim());
        }

        return (businessNumber, catId, productSerialNumber);
    }

    public static string NormalizeInstallment(string? value)
    {
        // All non-digits are stripped before parsing. Example: "3개월" gives "3" and is formatted by
        // FormatInstallment. A digit run too large for int fails TryParse and gives "00".
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0 || !int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var months))
        {
            return DefaultInstallment;
        }

        return KpnWin4PosAmounts.FormatInstallment(months);
    }

    private static void AddMerchant(
        List<KeyValuePair<string, string>> inputs,
        string businessNumber,
        string? productSerialNumber,
        string catId)
    {
        // Validation runs before any input is added, so an invalid identity throws
        // ArgumentException and no request is produced.
        var identityError = KpnWin4PosMerchantIdentity.Validate(businessNumber, catId, productSerialNumber);
        if (identityError != null)
        {
            throw new ArgumentException(identityError);
        }

        // Only digits are kept, up to the limit. Example: "123-45-67890" becomes "1234567890".
        // CATID is capped at 8 digits.
        Add(inputs, "사업자번호", Digits(businessNumber, 10));
        // A blank product serial number trims to empty and Add drops it.
        Add(inputs, "제품일련번호", (productSerialNumber ?? string.Empty).Trim());
        Add(inputs, "CATID", Digits(catId, 8));
    }

    private static void AddAmounts(
        List<KeyValuePair<string, string>> inputs,
        int amount,
        int vatRatePercent)
    {
        // The tax and taxable split comes from SplitVat using vatRatePercent. Service charge and
        // non-taxable amount are always sent as "0".
        var (tax, taxable) = KpnWin4PosAmounts.SplitVat(amount, vatRatePercent);
        Add(inputs, "요청금액", KpnWin4PosAmounts.FormatAmount(amount));
        Add(inputs, "봉사료", "0");
        Add(inputs, "세금", KpnWin4PosAmounts.FormatAmount(tax));
        Add(inputs, "과세대상금액", KpnWin4PosAmounts.FormatAmount(taxable));
        Add(inputs, "비과세대상금액", "0");
    }

    private static void AddCashReceiptUsage(
        List<KeyValuePair<string, string>> inputs,
        string purpose,
        string identifierNumber,
        bool isCancel = false)
    {
        var usage = KpnWin4PosCashReceiptUsage.Resolve(purpose, identifierNumber);
        // For cancellations whose usage needs no identifier, neither usage nor identifier is sent.
        if (isCancel && !KpnWin4PosCashReceiptUsage.RequiresIdentifier(usage))
        {
            return;
        }

        Add(inputs, "사용구분", usage);
        // Usage "99" gets a fixed identifier instead of the caller's number.
        if (usage == "99")
        {
            Add(inputs, "식별번호", "0100001234");
        }
        else if (KpnWin4PosCashReceiptUsage.RequiresIdentifier(usage))
        {
            Add(inputs, "식별번호", CashReceiptIdentifiers.NormalizeDigits(identifierNumber));
        }
    }

    private static string Digits(string value, int maxLength)
    {
        // Null input yields an empty string, which Add then drops.
        return new string((value ?? string.Empty).Where(char.IsDigit).Take(maxLength).ToArray());
    }

    private static void Add(List<KeyValuePair<string, string>> inputs, string key, string value)
    {
        // Blank or whitespace values are skipped, so optional fields are simply absent. Kept
        // values are trimmed.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        inputs.Add(new KeyValuePair<string, string>(key, value.Trim()));
    }

}
