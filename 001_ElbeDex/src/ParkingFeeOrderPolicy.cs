/*
 * Decides how parking-fee product orders are identified and whether they still stand in the way of
 * parking registration. Order ids are derived from a session key, so the same session always
 * yields the same id. The status checks build on each other: cancellation and refund rule out
 * settlement, and an unsettled, uncanceled parking-fee order with a positive amount blocks
 * registration.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

public static class ParkingFeeOrderPolicy
{
    public const string ProductName = "주차권";
    public const string InsufficientTimeAnnouncementText = "잔여시간이 부족해 주차 부담금이 결제되지 않았습니다. 카운터에서 주차권을 결제하시면 주차 등록을 해 드립니다.";

    public static string BuildOrderId(string sessionKey)
    {
        // A null session key hashes like an empty one, and surrounding spaces are trimmed off
        // before hashing.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes("parking-fee|" + (sessionKey ?? string.Empty).Trim()));
        // The result is the prefix plus the first 27 lowercase hex characters of the digest, so it
        // is always 32 characters and recognisable by IsReservedOrderId.
        return "pkfee" + Convert.ToHexString(bytes)[..27].ToLowerInvariant();
    }

    public static bool IsReservedOrderId(string orderId) => (orderId ?? string.Empty).Trim()
        .StartsWith("pkfee", StringComparison.OrdinalIgnoreCase);

    public static bool IsParkingFee(ProductOrderRecordSnapshot? order)
        => order is not null && string.Equals(order.OrderKind, "parking-fee", StringComparison.OrdinalIgnoreCase);

    public static bool IsCanceled(ProductOrderRecordSnapshot order)
        => string.Equals((order.Status ?? string.Empty).Trim(), "canceled", StringComparison.OrdinalIgnoreCase);

    public static bool IsSettled(ProductOrderRecordSnapshot order)
    {
        // A canceled or refunded order counts as unsettled even if its fee state reads paid.
        if (IsCanceled(order) || order.TimePaymentRefunded)
        {
            return false;
        }
        return string.Equals(ParkingFeeStates.Normalize(order.ParkingFeeState), "paid", StringComparison.Ordinal);
    }

    public static bool BlocksRegistration(ProductOrderRecordSnapshot order)
        => IsParkingFee(order) && !IsCanceled(order) && !IsSettled(order) && order.TotalAmount > 0;

    public static bool IsAwaitingCounterPayment(ProductOrderRecordSnapshot order)
        => BlocksRegistration(order)
           && string.Equals(ParkingFeeStates.Normalize(order.ParkingFeeState), "unpaid", StringComparison.Ordinal);
}
