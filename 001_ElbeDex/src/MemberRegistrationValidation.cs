/*
 * Validates and normalizes a member registration request. TryValidateRequest checks the fields in
 * a fixed order and stops at the first failure, putting a Korean user-facing message in error. On
 * success it returns a copy with trimmed, canonical values. The field helpers are public too, so
 * phone numbers, member ids and gender text can be normalized on their own. They all rely on
 * IsValidText's rule against control and format characters.
 */
using System.Globalization;

namespace ElbeDex;

public static class MemberRegistrationValidation
{
    public const int MaxMemberIdLength = 80;
    public const int MaxMemberNameLength = 80;
    public const int MaxVerificationIdLength = 80;

    /// <summary>
    /// normalized stays null on every failure. The error text comes either from this method or from
    /// the helper that rejected the field.
    /// </summary>
    public static bool TryValidateRequest(
        MemberRegistrationRequest? request,
        DateTime localToday,
        out MemberRegistrationRequest? normalized,
        out string error)
    {
        normalized = null;
        error = string.Empty;
        if (request is null)
        {
            error = "회원가입 정보가 없습니다.";
            return false;
        }

        if (!TryNormalizeMemberId(request.MemberId, out var memberId, out error))
        {
            return false;
        }

        var memberName = (request.MemberName ?? string.Empty).Trim();
        // The raw name is checked for length and forbidden characters, then the trimmed name must
        // be non-empty, so a whitespace-only name fails.
        if (!IsValidText(request.MemberName, MaxMemberNameLength) || memberName.Length == 0)
        {
            error = "이름은 1~80자로 입력해 주세요. 제어 문자는 사용할 수 없습니다.";
            return false;
        }

        if (!CounterMemberRegistration.TryValidatePassword(request.Password, out error))
        {
            return false;
        }

        if (!TryNormalizeGender(request.Gender, out var gender))
        {
            error = "성별은 남 또는 여로 입력해 주세요.";
            return false;
        }

        // Accepted birth dates run from the start of 1900 through localToday's date, and the time
        // part of either value is ignored.
        if (request.BirthDate.Date < new DateTime(1900, 1, 1) || request.BirthDate.Date > localToday.Date)
        {
            error = "생년월일이 올바르지 않습니다.";
            return false;
        }

        if (!TryNormalizeMobileNumber(request.ContactNumber, out var contactNumber, out error))
        {
            return false;
        }

        var guardianContact = string.Empty;
        // Control characters are rejected before the blank check, because IsNullOrWhiteSpace would
        // treat a tab or newline as blank and skip validation.
        if ((request.GuardianContact ?? string.Empty).Any(char.IsControl))
        {
            error = "보호자 휴대전화번호를 정확하게 입력해 주세요.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(request.GuardianContact)
            && !TryNormalizeMobileNumber(request.GuardianContact, out guardianContact, out error))
        {
            // The helper's message is prefixed so the user can tell which number failed.
            error = "보호자 " + error;
            return false;
        }
        // Whether a guardian is required comes from CounterMemberRegistration. When one is
        // required, a blank guardian contact fails here.
        if (CounterMemberRegistration.RequiresGuardianContact(request.BirthDate, localToday)
            && guardianContact.Length == 0)
        {
            error = "14세 미만 회원은 보호자 휴대전화번호를 입력해 주세요.";
            return false;
        }

        var verificationId = (request.IdentityVerificationId ?? string.Empty).Trim();
        if (!IsValidText(request.IdentityVerificationId, MaxVerificationIdLength) || verificationId.Length == 0)
        {
            error = "회원가입 인증 정보가 올바르지 않습니다. 다시 인증해 주세요.";
            return false;
        }

        // The guardian contact is kept only when YouthRestrictionPolicy reports a youth birth date
        // and is cleared otherwise. BirthDate is stored without its time part.
        normalized = request with
        {
            MemberId = memberId,
            MemberName = memberName,
            Gender = gender,
            BirthDate = request.BirthDate.Date,
            ContactNumber = contactNumber,
            GuardianContact = YouthRestrictionPolicy.IsYouthBirthDate(
                request.BirthDate,
                localToday)
                ? guardianContact
                : string.Empty,
            IdentityVerificationId = verificationId
        };
        return true;
    }

    /// <summary>
    /// The error is preset so every early false return carries it, and it is cleared only on
    /// success. The trimmed text may hold only digits, spaces, hyphens and parentheses, up to 40
    /// characters. Digits starting with 010 must number 11, while 011 and 016 to 019 allow 10 or
    /// 11. Eleven digits are formatted as 3-4-4 and ten as 3-3-4, so "011 123 4567" becomes
    /// "011-123-4567".
    /// </summary>
    public static bool TryNormalizeMobileNumber(string? value, out string normalized, out string error)
    {
        normalized = string.Empty;
        error = "휴대전화번호를 정확하게 입력해 주세요. 010 번호는 숫자 11자리여야 합니다.";
        var raw = (value ?? string.Empty).Trim();
        if (raw.Length == 0
            || raw.Length > 40
            || (value ?? string.Empty).Any(char.IsControl)
            || raw.Any(ch => ch is not ' ' and not '-' and not '(' and not ')' and < '0' or > '9'))
        {
            return false;
        }

        var digits = new string((from ch in raw
                                 where ch is >= '0' and <= '9'
                                 select ch).ToArray());
        var mobile010 = digits.StartsWith("010", StringComparison.Ordinal)
            && digits.Length == 11;
        var legacyMobile = digits.Length is 10 or 11
            && new[] { "011", "016", "017", "018", "019" }.Any(
                prefix => digits.StartsWith(prefix, StringComparison.Ordinal));
        if (!mobile010 && !legacyMobile)
        {
            return false;
        }

        normalized = digits.Length == 11
            ? $"{digits[..3]}-{digits[3..7]}-{digits[7..]}"
            : $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// The id is accepted only if InputSecurity.NormalizeMemberIdentifier returns the trimmed text
    /// unchanged, so input that call would alter is rejected rather than rewritten. normalized
    /// holds the trimmed text even when false is returned.
    /// </summary>
    public static bool TryNormalizeMemberId(string? value, out string normalized, out string error)
    {
        normalized = (value ?? string.Empty).Trim();
        error = "아이디는 2~80자이며 공백과 / \\ ? & = % 는 사용할 수 없습니다.";
        if (!IsValidText(value, MaxMemberIdLength)
            || normalized.Length < 2
            || !string.Equals(
                normalized,
                InputSecurity.NormalizeMemberIdentifier(normalized, MaxMemberIdLength, ""),
                StringComparison.Ordinal))
        {
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Matching is done on trimmed, upper-cased text, so "m" and "Female" are recognized. The
    /// listed digit codes also map to the two values, and anything else returns false with an empty
    /// result.
    /// </summary>
    public static bool TryNormalizeGender(string? value, out string normalized)
    {
        if (!IsValidText(value, 20))
        {
            normalized = string.Empty;
            return false;
        }

        normalized = (value ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "남" or "남자" or "MALE" or "M" or "1" or "3" => "남",
            "여" or "여자" or "FEMALE" or "F" or "0" or "2" or "4" => "여",
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    /// <summary>
    /// Null fails. Length is measured after trimming, but control and Unicode format characters are
    /// rejected anywhere, including in leading or trailing whitespace.
    /// </summary>
    private static bool IsValidText(string? value, int maximum)
    {
        return value is not null
            && value.Trim().Length <= maximum
            && !value.Any(ch => char.IsControl(ch)
                || char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Format);
    }
}
