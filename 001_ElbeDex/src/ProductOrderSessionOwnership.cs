namespace ElbeDex;

/// <summary>
/// Whether an order belongs to a seat session (for moving a session's orders to another seat).
/// </summary>
public static class ProductOrderSessionOwnership
{
    /// <summary>
    /// The order must be on the session's seat. A member order belongs to the session's member
    /// only. A non-member order that names its owner through a time charge or time payment must
    /// name this owner type and id; otherwise its orderer name must be blank or the owner's name.
    /// Comparisons trim and ignore case.
    /// </summary>
    public static bool IsOwnedBy(
        ProductOrderRecordSnapshot order,
        string seatLabel,
        string ownerMemberId,
        string ownerName,
        string ownerType,
        string ownerId)
    {
        if (order is null || !Same(order.SeatLabel, seatLabel))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(order.OrderedByMemberId))
        {
            return Same(order.OrderedByMemberId, ownerMemberId);
        }

        foreach (var (type, id) in new[]
        {
            (order.TimeChargeOwnerType, order.TimeChargeOwnerId),
            (order.TimePaymentOwnerType, order.TimePaymentOwnerId)
        })
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                return Same(type, ownerType) && Same(id, ownerId);
            }
        }

        return string.IsNullOrWhiteSpace(order.OrderedByName) || Same(order.OrderedByName, ownerName);
    }

    private static bool Same(string? left, string? right) =>
        string.Equals((left ?? string.Empty).Trim(), (right ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
}
