/*
 * Validates and normalizes the fields a counter clerk enters when registering a member, then
 * builds the new member's first profile snapshot from them. Each Try method returns false with a
 * Korean message in error for the first rule broken, so callers can run them in turn and stop on
 * the first failure. TryParseBirthDate takes today's local date, and the date it yields feeds
 * GetAge, RequiresGuardianContact and CreateSnapshot. The two exception types carry the member IDs
 * involved, so a caller can report a duplicate or a renamed ID.
 */
namespace ElbeDex;

/// <summary>
/// Thrown when a counter registration targets an existing member ID.
/// </summary>
public sealed class MemberAlreadyExistsException : System.Exception
{
    /// <summary>Member ID that had already been registered.</summary>
    public string MemberId { get; }

    public MemberAlreadyExistsException(string memberId)
        : base($"이미 등록된 회원 아이디입니다: {memberId}")
    {
        MemberId = memberId;
    }
}

/// <summary>
/// Thrown when a counter registration's member ID has been renamed.
/// </summary>
public sealed class MemberRenamedException : System.Exception
{
    /// <summary>Original member ID.</summary>
    public string MemberId { get; }

    /// <summary>Replacement member ID.</summary>
    public string RenamedToMemberId { get; }

    public MemberRenamedException(string memberId, string renamedToMemberId)
        : base($"회원 아이디가 {memberId}에서 {renamedToMemberId}(으)로 변경되었습니다.")
    {
        MemberId = memberId;
        RenamedToMemberId = renamedToMemberId;
    }
}

public static class CounterMemberRegistration
{
    public const string VerifiedStatus = "인증완료 (카운터 신분증 확인)";
    public const string UnverifiedStatus = "본인인증 확인안됨 (카운터 등록)";
    public const int MinPasswordLength = 6;
    public const int MaxPasswordLength = 128;
    public const int MinMemberIdLength = 2;
    public const int MaxMemberIdLength = 40;
    public const int MaxMemberNameLength = 40;
    public const int GuardianContactRequiredUnderAge = 14;

    /// <summary>
    /// Choices for the identity document; CreateSnapshot takes the document type as free text and
    /// does not check it against this list.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> IdentityDocumentTypes =
    [
        "주민등록증",
        "운전면허증",
        "여권",
        "청소년증",
        "기타"
    ];

    /// <summary>
    /// Accepts a four-digit year followed either by month and day joined with one separator, '-' or
    /// '.', or by four plain digits; the backreference rejects mixed separators, so "1999.12-31"
    /// fails while "1999-12-31", "1999.12.31" and "19991231" all match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BirthDatePattern = new(
        @"^(?<y>\d{4})(?:(?<s>[-.])(?<m>\d{2})\k<s>(?<d>\d{2})|(?<m2>\d{2})(?<d2>\d{2}))$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static bool TryNormalizeMemberId(string? value, out string memberId, out string error)
    {
        error = string.Empty;
        memberId = InputSecurity.NormalizeMemberIdentifier(value, MaxMemberIdLength);
        if (memberId.Length < MinMemberIdLength)
        {
            error = "아이디는 2자 이상이어야 합니다. 공백과 / \\ ? & = % 는 쓸 수 없습니다.";
            return false;
        }

        // The normalized ID must equal the trimmed input exactly, so any character the normalizer
        // dropped or changed fails here instead of being registered under a different ID; the
        // length check runs first, so a too-short result reports that error instead.
        if (!string.Equals(memberId, (value ?? string.Empty).Trim(), System.StringComparison.Ordinal))
        {
            error = "아이디에 쓸 수 없는 문자가 있습니다. 공백과 / \\ ? & = % 는 쓸 수 없습니다.";
            return false;
        }

        return true;
    }

    public static bool TryValidatePassword(string? password, out string error)
    {
        error = string.Empty;
        var value = password ?? string.Empty;
        if (value.Length < MinPasswordLength || value.Length > MaxPasswordLength)
        {
            error = $"비밀번호는 {MinPasswordLength}자 이상 {MaxPasswordLength}자 이하여야 합니다.";
            return false;
        }

        if (value.Any(char.IsWhiteSpace) || value.Any(char.IsControl))
        {
            error = "비밀번호에 공백이나 제어 문자는 쓸 수 없습니다.";
            return false;
        }

        // Four character classes are counted: ASCII lowercase, ASCII uppercase, ASCII digits, and
        // everything else, so Korean letters count as symbols; "abcdef" has one class and fails,
        // "abc123" has two and passes.
        var categories = 0;
        if (value.Any(ch => ch is >= 'a' and <= 'z')) { categories++; }
        if (value.Any(ch => ch is >= 'A' and <= 'Z')) { categories++; }
        if (value.Any(ch => ch is >= '0' and <= '9')) { categories++; }
        if (value.Any(ch => !((ch is >= 'A' and <= 'Z') || (ch is >= 'a' and <= 'z') || (ch is >= '0' and <= '9')))) { categories++; }
        if (categories < 2)
        {
            error = "비밀번호는 영문 소문자, 대문자, 숫자, 기호 중 두 종류 이상을 섞어야 합니다.";
            return false;
        }

        return true;
    }

    public static bool TryParseBirthDate(string? text, System.DateTime localToday, out System.DateTime birthDate, out string error)
    {
        error = string.Empty;
        birthDate = default;
        var match = BirthDatePattern.Match((text ?? string.Empty).Trim());
        if (!match.Success)
        {
            error = "생년월일은 yyyy-MM-dd 형식으로 입력해 주세요.";
            return false;
        }

        // Month and day sit in different named groups depending on which alternative matched; both
        // are rebuilt into yyyyMMdd so one exact parse also rejects impossible calendar days such
        // as a 30th of February.
        var month = match.Groups["m"].Success ? match.Groups["m"].Value : match.Groups["m2"].Value;
        var day = match.Groups["d"].Success ? match.Groups["d"].Value : match.Groups["d2"].Value;
        if (!System.DateTime.TryParseExact(
                match.Groups["y"].Value + month + day,
                "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out birthDate))
        {
            error = "생년월일은 yyyy-MM-dd 형식으로 입력해 주세요.";
            return false;
        }

        // The accepted range runs from 1900-01-01 through today inclusive, with time-of-day
        // dropped before comparing.
        if (birthDate.Date < new System.DateTime(1900, 1, 1) || birthDate.Date > localToday.Date)
        {
            error = "생년월일이 올바르지 않습니다.";
            return false;
        }

        return true;
    }

    public static bool IsYouth(System.DateTime birthDate, System.DateTime localNow)
    {
        return YouthRestrictionPolicy.IsYouthBirthDate(birthDate, localNow);
    }

    public static int GetAge(System.DateTime birthDate, System.DateTime localNow)
    {
        // A year is subtracted when this year's birthday has not come yet: a year difference of
        // 14, with the birthday on the 15th and today the 14th of that same month, gives 13; Max
        // keeps the result at zero or above.
        var age = localNow.Year - birthDate.Year;
        if (localNow.Month < birthDate.Month
            || (localNow.Month == birthDate.Month && localNow.Day < birthDate.Day))
        {
            age--;
        }

        return System.Math.Max(0, age);
    }

    /// <summary>
    /// Members younger than <see cref="GuardianContactRequiredUnderAge"/> require a guardian contact at registration.
    /// </summary>
    /// <param name="birthDate">Member birth date.</param>
    /// <param name="localNow">Current local date.</param>
    public static bool RequiresGuardianContact(System.DateTime birthDate, System.DateTime localNow)
    {
        return GetAge(birthDate, localNow) < GuardianContactRequiredUnderAge;
    }

    public static bool TryNormalizeContact(string? value, out string contact, out string error)
    {
        error = string.Empty;
        contact = string.Empty;
        // Every non-digit, including hyphens and spaces, is stripped first; input with no digits
        // counts as no contact and succeeds with an empty string.
        var digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return true;
        }

        if (digits.Length is < 10 or > 11)
        {
            error = "연락처는 숫자 10~11자리의 휴대전화 번호여야 합니다.";
            return false;
        }

        // Eleven digits split 3-4-4 and ten split 3-3-4, so "01012345678" becomes "010-1234-5678"
        // and "0212345678" becomes "021-234-5678".
        contact = digits.Length == 11
            ? $"{digits[..3]}-{digits[3..7]}-{digits[7..]}"
            : $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
        return true;
    }

    public static MemberProfileSnapshot CreateSnapshot(
        string memberId,
        string memberName,
        string encodedPassword,
        string gender,
        System.DateTime birthDate,
        string contact,
        string guardianContact,
        string memo,
        bool identityVerified,
        string identityDocumentType,
        string staffName,
        System.DateTime localNow)
    {
        var joinDate = localNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var cleanStaff = (staffName ?? string.Empty).Trim();
        var cleanDocument = (identityDocumentType ?? string.Empty).Trim();
        var isYouth = IsYouth(birthDate, localNow);
        // When identity is verified, the history line is the join date and fixed text, then the
        // trimmed document and staff in parentheses, joined by ", " only when both are present,
        // e.g. " (여권, 직원 X)"; unverified registrations get a fixed unverified note instead.
        var memoHistory = identityVerified
            ? joinDate + " 카운터 신분증 확인 등록" + (cleanDocument.Length > 0 ? $" ({cleanDocument}" : " (")
              + (cleanStaff.Length > 0 ? (cleanDocument.Length > 0 ? ", " : string.Empty) + "직원 " + cleanStaff + ")" : ")")
            : joinDate + " 카운터 등록 (본인인증 미확인)";
        // Blank gender and contact become "-", the guardian contact is kept only for a youth, the
        // verification date is filled only when verified, and a blank memo falls back to a default
        // note; the remaining values are fixed starting totals for a new member.
        return new MemberProfileSnapshot(
            memberId,
            string.IsNullOrWhiteSpace(gender) ? "-" : gender.Trim(),
            memberName.Trim(),
            birthDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            "일반",
            isYouth ? "청소년" : "성인",
            string.IsNullOrWhiteSpace(contact) ? "-" : contact.Trim(),
            isYouth && !string.IsNullOrWhiteSpace(guardianContact) ? guardianContact.Trim() : "-",
            false,
            joinDate,
            "기본 요금제",
            "카운터 회원등록",
            "0분",
            "0시간 00분",
            "0원",
            "0회",
            identityVerified ? VerifiedStatus : UnverifiedStatus,
            encodedPassword,
            identityVerified ? joinDate : string.Empty,
            "-",
            string.IsNullOrWhiteSpace(memo) ? "카운터에서 등록한 회원입니다." : memo.Trim(),
            "매출 이력 없음",
            "이용 이력 없음",
            memoHistory);
    }
}
