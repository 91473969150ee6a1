/*
 * Builds an owner-facing customer report from visits and payments. Visits collapse to one per
 * customer and calendar day, then split into youth, adult and unknown age buckets. Payments are
 * summed per bucket by each payment's own birth date and date. Non-guest customers count as
 * members, and each share is a percentage rounded to one decimal, or 0 when the base is zero.
 */
using static System.StringComparison;
namespace ElbeDex;

public static class MobileOwnerCustomerReportPolicy
{
    public static MobileOwnerCustomerReport Build(
        IEnumerable<MobileOwnerReportVisit> visits,
        IEnumerable<MobileOwnerCustomerPayment> payments)
    {
        // The key trims and upper-cases the ID, so " a1 " and "A1" on the same day count once, and
        // only the first visit is kept.
        var unique = visits.GroupBy(v => (v.CustomerId.Trim().ToUpperInvariant(), v.LocalDate.Date)).Select(g => g.First()).ToList();
        var total = unique.Count;
        var paid = payments.ToList();
        MobileOwnerAgeReport Age(string kind)
        {
            var customers = unique.Count(v => AgeKind(v.BirthDate, v.LocalDate) == kind);
            var rows = paid.Where(p => AgeKind(p.BirthDate, p.LocalDate) == kind).ToList();
            return new(
                customers,
                total == 0 ? 0m : Math.Round(100m * customers / total, 1),
                rows.Sum(p => p.TimeChargeAmount),
                rows.Sum(p => p.ProductPurchaseAmount));
        }
        var membered = unique.Where(v => !v.CustomerId.StartsWith("guest:", OrdinalIgnoreCase)).GroupBy(v => v.CustomerId, StringComparer.OrdinalIgnoreCase).ToList();
        // A member is returning if any visit has the prior-visit flag or their visits fall on at
        // least two distinct days.
        var returning = membered.Count(g => g.Any(v => v.HasPriorVisit) || g.Select(v => v.LocalDate.Date).Distinct().Count() > 1);
        return new(
            Age("youth"),
            Age("adult"),
            Age("unknown"),
            membered.Count,
            returning,
            membered.Count == 0 ? 0m : Math.Round(100m * returning / membered.Count, 1),
            "PC사용시작 기록 · 손님별 하루 1회 · 생년월일 미확인 별도 집계",
            "식별 가능한 회원 중 조회기간 전 이용 정산이 있거나 기간 내 다른 날 다시 방문한 회원 비율");
    }

    /// <summary>
    /// A birth date that cannot be parsed, or that falls after the visit day, gives "unknown".
    /// </summary>
    private static string AgeKind(string birthDate, DateTime visitDate) =>
        YouthRestrictionPolicy.TryParseBirthDate(birthDate, out var birth) && birth.Date <= visitDate.Date
            ? YouthRestrictionPolicy.IsYouthBirthDate(birth, visitDate) ? "youth" : "adult"
            : "unknown";
}
