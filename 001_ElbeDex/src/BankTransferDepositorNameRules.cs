/*
 * Cleans up and checks the depositor names used to match bank transfers. Every path first runs
 * Normalize, which clamps the length and delegates the cleanup to
 * InputSecurity.NormalizePlainText. Required names only need to be non-blank and not a guest
 * placeholder. Customer-edited names also collapse their spacing and must be 2 to 10 Hangul
 * syllables, ASCII letters or spaces. IsGuestPlaceholderName rejects names meaning "non-member" or
 * "guest".
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>
/// Normalizes and validates manual bank-transfer depositor names.
/// </summary>
public static class BankTransferDepositorNameRules
{
    public const string RequiredNameMessage = "입금자명은 \'비회원\'이 아닌 실제 송금자 이름으로 입력해 주세요.";
    public const int MinCustomerEditableNameLength = 2;
    public const int MaxCustomerEditableNameLength = 10;
    public static string Normalize(string depositorName, int maxLength = 60)
    {
        // The limit is forced into 1 to 2000, so a maxLength of 0 becomes 1 and 5000 becomes 2000.
        var maximum = Math.Clamp(maxLength, 1, 2000);
        return InputSecurity.NormalizePlainText(
                depositorName,
                maximum)
            .Trim();
    }

    public static bool IsRequiredNameValid(string depositorName)
    {
        var normalized = Normalize(depositorName);
        return !string.IsNullOrWhiteSpace(normalized)
            && !IsGuestPlaceholderName(normalized);
    }

    public static bool TryNormalizeRequiredName(
        string depositorName,
        out string normalized,
        out string message)
    {
        normalized = Normalize(depositorName);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            message = "입금자명을 입력해야 확인요청할 수 있습니다.";
            return false;
        }
        if (IsGuestPlaceholderName(normalized))
        {
            // A placeholder name is cleared from the output, unlike the blank case, so callers
            // cannot keep using it.
            normalized = string.Empty;
            message = RequiredNameMessage;
            return false;
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Customer-supplied names use a Korean/English 2–10 character policy.
    /// </summary>
    public static bool TryNormalizeCustomerEditableName(
        string depositorName,
        out string normalized,
        out string message)
    {
        normalized = Normalize(depositorName);
        // Runs of whitespace become one space before the length checks, so "김  철수" becomes "김 철수"
        // and counts as 4 characters.
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim();
        if (normalized.Length == 0)
        {
            message = "입금자명을 입력해 주세요.";
            return false;
        }
        if (normalized.Length < MinCustomerEditableNameLength)
        {
            message = $"{MinCustomerEditableNameLength}자 이상 입력해 주세요.";
            return false;
        }
        if (normalized.Length > MaxCustomerEditableNameLength)
        {
            message = $"{MaxCustomerEditableNameLength}자까지 입력할 수 있습니다.";
            return false;
        }
        // The range covers only complete Hangul syllables plus ASCII letters and spaces, so
        // digits, lone jamo and punctuation fail here.
        if (!Regex.IsMatch(normalized, "^[가-힣a-zA-Z ]+$"))
        {
            message = "한글 또는 영문만 입력할 수 있습니다.";
            return false;
        }
        if (IsGuestPlaceholderName(normalized))
        {
            message = RequiredNameMessage;
            return false;
        }
        message = string.Empty;
        return true;
    }

    public static bool IsGuestPlaceholderName(string depositorName)
    {
        var compact = CompactName(Normalize(depositorName));
        if (string.IsNullOrWhiteSpace(compact))
        {
            return false;
        }

        // "비회원" is matched anywhere, but the English words must match the whole compacted name;
        // "Guest-User" compacts to GUESTUSER and is rejected, while "Guests" passes.
        return compact.Contains("비회원", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("GUEST", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("GUESTUSER", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("NONMEMBER", StringComparison.OrdinalIgnoreCase)
            || compact.Equals("NONMEMBERUSER", StringComparison.OrdinalIgnoreCase);
    }

    private static string CompactName(string value) => new string((value ?? string.Empty)
        // Compatibility folding maps full-width and similar letters to their
        // plain forms; everything but letters and digits is removed.
        .Normalize(NormalizationForm.FormKC)
        .Where(char.IsLetterOrDigit)
        .ToArray()).ToUpperInvariant();
}
