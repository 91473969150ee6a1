/*
 * Defines the shapes that mobile owner screens receive for member search, member detail and
 * coupons. MobileOwnerMemberPolicy turns profile and coupon snapshots into these records. It also
 * derives a password revision token from a member's identity and verification provider, and it
 * labels each coupon with a display status computed at a given local time.
 */
using System.Security.Cryptography;

namespace ElbeDex;

public sealed record MobileOwnerMemberSearchResult(
    IReadOnlyList<MobileOwnerMemberSummary> Members,
    int TotalCount,
    int Page,
    int PageSize);

public sealed record MobileOwnerMemberCoupon(
    string CouponId,
    string PlanName,
    int GrantedMinutes,
    int RemainingMinutes,
    int Price,
    string PaymentMethod,
    string PurchasedAtLocal,
    string ExpiresAtLocal,
    string Status,
    int UsedAmount,
    int VoidedAmount);

public sealed record MobileOwnerMemberDetail(
    MobileOwnerMemberSummary Member,
    string PasswordResetRevision,
    string Kind,
    int Page,
    int PageSize,
    int TotalCount,
    IReadOnlyList<SeatSettlementDetailSnapshot> Settlements,
    IReadOnlyList<OperationLogSnapshot> Mileage,
    IReadOnlyList<MobileOwnerMemberCoupon> Coupons);

public sealed record MobileOwnerMemberPasswordReset(string ExpectedRevision);

public static class MobileOwnerMemberPolicy
{
    /// <summary>
    /// The password change flag comes from the caller rather than from the profile snapshot, so the
    /// caller must work it out first.
    /// </summary>
    public static MobileOwnerMemberSummary Summary(
        MemberProfileSnapshot member,
        bool requiresPasswordChange)
    {
        return new(
            member.MemberId,
            member.MemberName,
            member.Contact,
            member.Gender,
            member.AgeCategory,
            member.MembershipGrade,
            member.RemainingTime,
            member.MileageBalance,
            member.RegisteredDate,
            member.LastVisitDate,
            member.IsLoginBlocked,
            requiresPasswordChange);
    }

    /// <summary>
    /// Only the member id and verification provider feed the revision, so a change to the member's
    /// name, balance or visit dates leaves the token unchanged.
    /// </summary>
    public static string PasswordRevision(MemberProfileSnapshot member)
    {
        return MobileOwnerOperations.Revision(new
        {
            member.MemberId,
            member.VerificationProvider
        });
    }

    public static MobileOwnerMemberCoupon Coupon(
        TimeCouponSnapshot coupon,
        DateTime localNow)
    {
        // Payment cancellation is checked first, so a canceled coupon shows the cancel label even
        // if it is still usable by time. Otherwise, whether the coupon is usable at localNow picks
        // between the two remaining labels.
        var status = coupon.IsPaymentCanceled
            ? "결제 취소"
            : TimeBillingCalculator.IsCouponUsable(coupon, localNow)
                ? "사용 가능"
                : "사용 완료 · 만료";
        return new(
            coupon.CouponId,
            coupon.PlanName,
            coupon.GrantedMinutes,
            coupon.RemainingMinutes,
            coupon.Price,
            coupon.PaymentMethod,
            coupon.PurchasedAtLocal,
            coupon.ExpiresAtLocal,
            status,
            coupon.UsedAmount,
            coupon.VoidedAmount);
    }
}
