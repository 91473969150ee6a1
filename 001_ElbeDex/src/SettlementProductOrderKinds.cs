/*
 * Decides whether an order kind counts toward settlement: trimmed, case-insensitive matches of the
 * time-charge, parking-registration and staff-meal kinds are excluded, and other kinds are
 * included.
 */
namespace ElbeDex;

public static class SettlementProductOrderKinds
{
    public static bool IsIncludedInSettlement(string? orderKind)
    {
        var normalized = (orderKind ?? string.Empty).Trim();
        return !string.Equals(normalized, ProductOrderKinds.TimeCharge, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(normalized, ProductOrderKinds.ParkingRegistration, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(normalized, ProductOrderKinds.StaffMeal, StringComparison.OrdinalIgnoreCase);
    }
}
