/*
 * Builds the plain-text SMS bodies sent to the owner when an approved bank-transfer refund needs
 * paying, or when that request is withdrawn, and strips personal details from those bodies before
 * logging. The builders emit fixed line layouts using the prefix and suffix constants below.
 * RedactForLog recognises messages only by matching that same layout, so the builders and the
 * redactor must change together. The owner's phone number is found in the staff settings JSON by
 * the staff name constant.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

/// <summary>
/// Builds the SMS messages that ask the owner to send or cancel a bank-transfer refund,
/// and redacts them for logging.
/// </summary>
public static class BankTransferRefundOwnerNotification
{
    /// <summary>
    /// Compared with each staff member's trimmed staffName to find the owner entry.
    /// </summary>
    public const string OwnerStaffName = "사장님";
    public const string TransferRequestTitle = "계좌이체 환불 송금 요청";
    public const string CancelTitle = "계좌이체 환불 송금 요청 취소";

    private const int MaxSummaryLength = 40;
    private const int MaxMemoLength = 60;
    private const int MaxAccountLength = 40;
    private const int MaxHolderLength = 30;
    /// <summary>
    /// These markers are written by the builders and matched again by RedactForLog; changing one
    /// without the other leaves logs unredacted.
    /// </summary>
    private const string AmountLinePrefix = "금액: ";
    private const string BankLinePrefix = "은행: ";
    private const string AccountLinePrefix = "계좌: ";
    private const string HolderLinePrefix = "예금주: ";
    private const string CancelLineSuffix = "원 송금 요청을 카운터에서 취소했습니다.";

    /// <summary>
    /// Only approved bank-transfer refunds with a positive approved amount need a transfer request.
    /// </summary>
    public static bool NeedsTransferRequest(BankTransferRefundRequestSnapshot request)
    {
        return string.Equals(request.Status, "approved", StringComparison.Ordinal) &&
            string.Equals(request.RefundMethod, "bank-transfer", StringComparison.Ordinal) &&
            request.ApprovedAmount > 0;
    }

    /// <summary>
    /// Returns the digits of the owner's normalized mobile number from the staff settings.
    /// Missing or unreadable settings, a missing owner entry, or an invalid number yield an empty string.
    /// </summary>
    public static string ResolveOwnerMobileNumber(string? staffSettingsJson)
    {
        if (string.IsNullOrWhiteSpace(staffSettingsJson))
        {
            return string.Empty;
        }

        JsonObject root;
        try
        {
            // Any parse exception is swallowed so a bad settings document simply yields no
            // recipient.
            root = StaffSettingsProtocol.Parse(staffSettingsJson, true);
        }
        catch (Exception)
        {
            return string.Empty;
        }

        // Takes the first staffMembers object whose name matches exactly; non-object entries and a
        // missing or non-array staffMembers are ignored.
        var owner = root["staffMembers"] is JsonArray members
            ? members.OfType<JsonObject>().FirstOrDefault(member =>
                string.Equals(Text(member, "staffName").Trim(), OwnerStaffName, StringComparison.Ordinal))
            : null;
        // Only the digits of the normalized number are returned, so formatting characters never
        // reach the sender.
        return owner != null && MemberRegistrationValidation.TryNormalizeMobileNumber(
            Text(owner, "phoneNumberInput"),
            out var normalized,
            out _)
            ? new string(normalized.Where(char.IsDigit).ToArray())
            : string.Empty;
    }

    public static string BuildTransferRequestMessage(
        string? cafeName,
        BankTransferRefundRequestSnapshot request,
        DateTime localNow)
    {
        var cafe = Header(cafeName);
        var seat = OneLine(request.SeatLabel, 20);
        var summary = OneLine(request.OrderSummary, MaxSummaryLength);
        var memo = OneLine(request.ProcessMemo, MaxMemoLength);
        var processor = OneLine(request.ProcessedBy, 20);
        // Amount, bank, account and holder must stay at line indices 1 to 4, because RedactForLog
        // checks those positions. The bank name reuses the holder length cap.
        var lines = new List<string>
        {
            "[" + cafe + "] " + TransferRequestTitle,
            AmountLinePrefix + request.ApprovedAmount.ToString("N0", CultureInfo.InvariantCulture) + "원",
            BankLinePrefix + OneLine(request.BankName, MaxHolderLength),
            AccountLinePrefix + OneLine(request.AccountNumber, MaxAccountLength),
            HolderLinePrefix + OneLine(request.AccountHolderName, MaxHolderLength),
        };
        // A seat label of "-" is the placeholder Normalize supplies for a missing seat, so it is
        // left out along with empty parts.
        var detail = string.Join(" · ", new[] { seat, summary }.Where(text => text.Length > 0 && text != "-"));
        if (detail.Length > 0)
        {
            lines.Add("내용: " + detail);
        }

        if (memo.Length > 0)
        {
            lines.Add("사유: " + memo);
        }

        // The timestamp uses the caller's local time, formatted with the invariant culture so the
        // output does not depend on the machine's locale.
        lines.Add("요청: " + (processor.Length > 0 ? processor + " · " : string.Empty) +
            localNow.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture));
        lines.Add("송금 후 카운터 환불 창에서 이체 거래번호로 완료를 등록해 주세요.");
        return string.Join('\n', lines);
    }

    public static string BuildCancelMessage(string? cafeName, BankTransferRefundRequestSnapshot request, DateTime localNow)
    {
        const string separator = "\n";
        // The second line is holder, space, amount, suffix; RedactForLog removes the holder by
        // scanning backwards from the suffix over the amount digits.
        var lines = new[]
        {
            "[" + Header(cafeName) + "] " + CancelTitle,
            OneLine(request.AccountHolderName, MaxHolderLength) + " " +
            request.ApprovedAmount.ToString("N0", CultureInfo.InvariantCulture) + CancelLineSuffix,
            "아직 송금하지 않았다면 송금하지 마세요. 이미 송금했다면 카운터에 알려 주세요.",
            "취소: " + localNow.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
        };
        return string.Join(separator, lines);
    }

    /// <summary>
    /// For transfer requests, masks the account number and drops the holder line; for cancel
    /// messages, drops the holder name. Other messages, and messages that do not match these
    /// templates, are returned unchanged.
    /// </summary>
    public static string RedactForLog(string? title, string? message)
    {
        var body = message ?? string.Empty;
        var normalizedTitle = (title ?? string.Empty).Trim();
        var isTransfer = string.Equals(normalizedTitle, TransferRequestTitle, StringComparison.Ordinal);
        var isCancel = string.Equals(normalizedTitle, CancelTitle, StringComparison.Ordinal);
        if ((!isTransfer && !isCancel) || body.Length == 0)
        {
            return body;
        }

        var lines = body.Split('\n');
        // Line strips a trailing carriage return for matching, and Ending keeps it, so CRLF line
        // endings survive rewriting.
        string Line(int index) => lines[index].TrimEnd('\r');
        string Ending(int index) => lines[index][Line(index).Length..];
        if (isTransfer)
        {
            // The +1 allowances accept the ellipsis that OneLine appends to truncated values;
            // longer lines are treated as foreign text and left untouched.
            if (lines.Length < 5 ||
                !Line(0).EndsWith("] " + TransferRequestTitle, StringComparison.Ordinal) ||
                !Line(1).StartsWith(AmountLinePrefix, StringComparison.Ordinal) ||
                !Line(2).StartsWith(BankLinePrefix, StringComparison.Ordinal) ||
                !Line(3).StartsWith(AccountLinePrefix, StringComparison.Ordinal) ||
                Line(3).Length - AccountLinePrefix.Length > MaxAccountLength + 1 ||
                !Line(4).StartsWith(HolderLinePrefix, StringComparison.Ordinal) ||
                Line(4).Length - HolderLinePrefix.Length > MaxHolderLength + 1)
            {
                return body;
            }

            var account = Line(3)[AccountLinePrefix.Length..];
            // Eight or more digits keep the last four, shorter numbers become "****", and the
            // holder line at index 4 is then removed.
            var digits = new string(account.Where(char.IsAsciiDigit).ToArray());
            lines[3] = AccountLinePrefix +
                (digits.Length >= 8 ? "****" + digits[^4..] : "****") +
                Ending(3);
            return string.Join('\n', lines.Where((_, index) => index != 4));
        }

        if (lines.Length < 2 ||
            !Line(0).EndsWith("] " + CancelTitle, StringComparison.Ordinal) ||
            !Line(1).EndsWith(CancelLineSuffix, StringComparison.Ordinal))
        {
            return body;
        }

        var prefix = Line(1)[..^CancelLineSuffix.Length];
        var amountStart = prefix.Length;
        // Walks left over digits and commas. For example, "Kim 12,000" plus the suffix stops at
        // index 4, where prefix[3] is a space.
        while (amountStart > 0 && (char.IsAsciiDigit(prefix[amountStart - 1]) || prefix[amountStart - 1] == ','))
        {
            amountStart--;
        }

        // Rejects the line if there is no amount, nothing precedes the amount, no space separates
        // them, or the holder part is longer than 30 characters plus ellipsis plus space.
        if (amountStart == prefix.Length || amountStart == 0 || prefix[amountStart - 1] != ' ' ||
            amountStart > MaxHolderLength + 2)
        {
            return body;
        }

        // An empty holder still works: " 12,000" plus the suffix leaves just the amount.
        lines[1] = prefix[amountStart..] + CancelLineSuffix + Ending(1);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Eight or more digits show the first three and last four, so "01012345678" becomes
    /// "010-****-5678"; anything shorter is fully hidden.
    /// </summary>
    public static string MaskMobileNumber(string? digits)
    {
        var normalized = new string((digits ?? string.Empty).Where(char.IsDigit).ToArray());
        return normalized.Length >= 8 ? normalized[..3] + "-****-" + normalized[^4..] : "****";
    }

    private static string Header(string? cafeName)
    {
        // Falls back to a fixed label when the cafe name is missing or blank.
        var header = OneLine(cafeName, 20);
        return header.Length == 0 ? "PC방" : header;
    }

    private static string OneLine(string? value, int maxLength)
    {
        // Control characters such as newlines become spaces and runs of spaces collapse, so a
        // value can never break the line layout. A truncated result is maxLength + 1 characters
        // long.
        var text = new string((value ?? string.Empty).Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
        text = string.Join(" ", text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }

    private static string Text(JsonObject node, string name)
    {
        // Key matching ignores case, and the first matching key holding a string wins; non-string
        // values are skipped.
        foreach (var pair in node)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase) &&
                pair.Value is JsonValue value &&
                value.TryGetValue<string>(out var text))
            {
                return text ?? string.Empty;
            }
        }

        return string.Empty;
    }
}
