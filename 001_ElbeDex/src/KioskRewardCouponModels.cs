/*
 * Immutable records for the kiosk reward-coupon exchange: member credentials, a session token with
 * its coupons, a token-plus-order request, a prepared order with proof, and commit evidence.
 * Expiry times are strings, while the authentication time is a DateTime.
 */
namespace ElbeDex;

public sealed record KioskRewardCouponAuthentication(
    string MemberId,
    string Password);

public sealed record KioskRewardCouponSession(
    string Token,
    string MemberId,
    string ExpiresAtUtc,
    IReadOnlyList<RewardDiscountCouponSnapshot> Coupons);

public sealed record KioskRewardCouponPreparation(
    string Token,
    ProductOrderRecordSnapshot Order);

public sealed record KioskRewardCouponPreparedOrder(
    string Proof,
    string ExpiresAtUtc,
    ProductOrderRecordSnapshot Order);

public sealed record KioskRewardCouponCommitEvidence(
    string MemberId,
    string CredentialRevision,
    string OrderFingerprint,
    DateTime AuthenticatedAtUtc);
