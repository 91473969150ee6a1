/*
 * Sorts a sales-report customer into an age band and a gender. A birth date that parses and is not
 * after the report date gives a band directly. Otherwise the member age category decides only
 * youth versus adult, and anything else is Unknown. Gender text in Korean or English words, codes
 * or letters maps to Male, Female or Unknown.
 */
namespace ElbeDex;

/// <summary>
/// 매출 보고서 고객 구성에서 사용하는 연령대/성별 분류를 한 곳에 모읍니다.
/// </summary>
public static class SalesCustomerSegmentPolicy
{
    /// <summary>
    /// 생년월일이 있으면 보고서 날짜 기준으로 연령대를 나누고,
    /// 없으면 회원 연령 구분으로 청소년/성인 여부만 판별합니다.
    /// </summary>
    public static SalesCustomerAgeBand ClassifyAgeBand(
        string? birthDate,
        string? ageCategory,
        DateTime reportDate)
    {
        var date = reportDate.Date;
        // A birth date after the report date is ignored and falls through to the age-category
        // check.
        if (YouthRestrictionPolicy.TryParseBirthDate(birthDate, out var birthDateValue)
            && birthDateValue.Date <= date)
        {
            if (YouthRestrictionPolicy.IsYouthBirthDate(birthDateValue, date))
                return SalesCustomerAgeBand.Youth;

            // Age is the plain year difference, ignoring month and day. For example, born
            // 1994-12-31 with a report on 2024-01-01 gives 30, so Age30s. Youth is already
            // excluded, so every smaller age lands in Age19To29.
            var age = date.Year - birthDateValue.Year;
            return age switch
            {
                >= 40 => SalesCustomerAgeBand.Age40Plus,
                >= 30 => SalesCustomerAgeBand.Age30s,
                _ => SalesCustomerAgeBand.Age19To29
            };
        }

        // Passing null as the birth date makes the age category the only input.
        if (MemberIdentityVerificationPolicy.IsYouthMember(null, ageCategory, date))
            return SalesCustomerAgeBand.Youth;
        if (MemberIdentityVerificationPolicy.IsAdultMember(null, ageCategory, date))
            return SalesCustomerAgeBand.AdultUnknownAge;

        return SalesCustomerAgeBand.Unknown;
    }

    /// <summary>
    /// Trimming and lower-casing first lets " M " or "Male" match the lower-case patterns; null
    /// becomes empty and ends in Unknown.
    /// </summary>
    public static SalesCustomerGender ClassifyGender(string? gender)
        => (gender ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "남성" or "남자" or "male" or "1" or "m" or "남" => SalesCustomerGender.Male,
            "여성" or "여자" or "female" or "2" or "f" or "여" => SalesCustomerGender.Female,
            _ => SalesCustomerGender.Unknown
        };
}
