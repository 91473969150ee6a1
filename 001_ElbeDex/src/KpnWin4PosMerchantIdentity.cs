/*
 * Checks KPN merchant identifiers against length caps and returns the first violation's message,
 * or null when all pass. Business and terminal numbers count only digit characters, so separators
 * such as hyphens are ignored. The serial number is measured after trimming, and null inputs count
 * as empty.
 */
namespace ElbeDex;

/// <summary>KPN 가맹점 식별자의 자리 수 제한 규칙.</summary>
public static class KpnWin4PosMerchantIdentity
{
    public const int MaxBusinessNumberDigits = 10;
    public const int MaxTerminalNumberDigits = 8;
    public const int MaxProductSerialNumberLength = 10;

    /// <summary>길이 초과를 설명하는 메시지를 돌려주고, 문제가 없으면 null을 돌려준다.</summary>
    public static string? Validate(string? businessNumber, string? terminalNumber, string? productSerialNumber)
    {
        if ((businessNumber ?? string.Empty).Count(char.IsDigit) > MaxBusinessNumberDigits)
        {
            return "KPN 사업자번호는 숫자 10자리 이내로 입력해 주세요.";
        }

        if ((terminalNumber ?? string.Empty).Count(char.IsDigit) > MaxTerminalNumberDigits)
        {
            return "KPN 단말기번호는 숫자 8자리 이내로 입력해 주세요.";
        }

        if ((productSerialNumber ?? string.Empty).Trim().Length > MaxProductSerialNumberLength)
        {
            return "KPN 제품번호(제품일련번호)는 10자 이내로 입력해 주세요.";
        }

        return null;
    }
}
