/*
 * Splits a staff meal order between a staff allowance and a card payment. WorkDate ties an instant
 * to the store-local date of the shift running then, Allowance caps coverage, Split spreads it
 * over item units, and Order rebuilds either half as its own order record.
 */
using System.Globalization;

namespace ElbeDex;

public sealed record StaffMealPlan(string OrderId, string StaffName, string WorkDate, string CreatedAtUtc, int TotalAmount, int AllowanceAmount, int CardAmount, IReadOnlyList<ProductOrderLineSnapshot> Items, bool Completed = false, bool PaymentStarted = false, string PaymentDeviceId = "");
public static class StaffMealPolicy
{
    public static readonly TimeZoneInfo StoreZone = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time");
    public static string WorkDate(DateTime atUtc, IEnumerable<CashVaultShiftSnapshot> shifts, string staffName)
    {
        // A shift qualifies only if it is a staff shift snapshot, its name matches after trimming
        // and ignoring case, it started at or before atUtc, and its end is empty or at or after
        // atUtc.
        var shift = shifts.Where(s => string.Equals(s.StaffName.Trim(), staffName.Trim(), StringComparison.OrdinalIgnoreCase) && s.OperatorKind == "staff" && s.SnapshotKind == "shift")
            .Where(s => DateTime.TryParse(s.StartedAtUtc, null, DateTimeStyles.RoundtripKind, out var started) && started.ToUniversalTime() <= atUtc && (string.IsNullOrWhiteSpace(s.EndedAtUtc) || DateTime.Parse(s.EndedAtUtc, null, DateTimeStyles.RoundtripKind).ToUniversalTime() >= atUtc))
            .OrderByDescending(s => s.StartedAtUtc).FirstOrDefault();
        // Using the shift start keeps a shift that crosses midnight on its start date; with no
        // shift the instant itself is dated.
        var work = shift is null ? atUtc : DateTime.Parse(shift.StartedAtUtc, null, DateTimeStyles.RoundtripKind).ToUniversalTime();
        return TimeZoneInfo.ConvertTimeFromUtc(work, StoreZone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A null limit covers the whole total. For example, total 12000, limit 10000 and used 7000
    /// give 3000, while use above the limit gives 0.
    /// </summary>
    public static int Allowance(int total, int? limit, long used) => limit is null ? total : (int)Math.Min(total, Math.Max(0, limit.Value - used));
    public static (IReadOnlyList<ProductOrderLineSnapshot> Meal, IReadOnlyList<ProductOrderLineSnapshot> Card) Split(IReadOnlyList<ProductOrderLineSnapshot> items, int allowance)
    {
        var meal = new List<ProductOrderLineSnapshot>(); var card = new List<ProductOrderLineSnapshot>();
        foreach (var line in items)
            for (var i = 0; i < line.Quantity; i++)
            {
                // Allowance is used up unit by unit in item order: two units at 5000 with 7000
                // allowance give meal prices 5000 and 2000 and card prices 0 and 5000.
                var covered = Math.Min(allowance, line.UnitPrice); allowance -= covered;
                meal.Add(line with { Quantity = 1, UnitPrice = covered });
                card.Add(line with { Quantity = 1, UnitPrice = line.UnitPrice - covered });
            }
        return (meal, card);
    }
    public static string CardOrderId(string orderId) => orderId + "-meal-card";
    public static ProductOrderRecordSnapshot Order(StaffMealPlan plan, bool card)
    {
        var lines = Split(plan.Items, plan.AllowanceAmount).Meal;
        var cardLines = Split(plan.Items, plan.AllowanceAmount).Card;
        // The card flag picks the order ID, label, payment kind, amount and lines for one half.
        return new(card ? CardOrderId(plan.OrderId) : plan.OrderId, card ? "직원식대 초과분" : "직원식사", "staff:" + plan.StaffName, plan.StaffName, card ? "카드" : "서비스", card ? plan.CardAmount : plan.AllowanceAmount, plan.CreatedAtUtc, "completed", null, null, card ? cardLines : lines, "", true, card ? "product" : "staff-meal");
    }
}
