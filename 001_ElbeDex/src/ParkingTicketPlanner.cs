/*
 * Picks how many of each parking discount ticket to issue so their minutes cover a requested
 * support time. Options are filtered into candidates, and a depth-first search scores every count
 * combination within the ticket, duplicate and overshoot limits. The best combination becomes a
 * ParkingTicketPlan whose Describe builds a one-line summary. Prices are compared as exact
 * fractions so per-unit purchase costs do not drift. Two constant classes name registration and
 * per-ticket status strings and group them with predicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ElbeDex;

/// <summary>
/// 계획의 한 줄: 할인권 id 하나에 Count장.
/// </summary>
public sealed record ParkingTicketPlanItem(string Id, string Name, int Minutes, decimal PriceWon, int Count);

/// <summary>항목을 Count장씩 붙이는 주문서. Describe()는 "이름×n, ... = N분 (M원)" 형태의 요약 문자열.</summary>
public sealed record ParkingTicketPlan(bool Success, string Message, IReadOnlyList<ParkingTicketPlanItem> Items, int TotalMinutes, decimal TotalPriceWon)
{
    /// <summary>
    /// A failed plan carries no items and zero totals, so Describe on it yields "-".
    /// </summary>
    public static ParkingTicketPlan Failed(string message) => new(false, message, [], 0, 0m);

    /// <summary>
    /// Single tickets show only their name, and repeats get a ×Count suffix. The price part appears
    /// only when the total is above zero. It uses the invariant culture and up to four decimal
    /// places.
    /// </summary>
    public string Describe() => Items.Count == 0
        ? "-"
        : string.Join(", ", Items.Select(item => item.Count > 1 ? $"{item.Name}×{item.Count}" : item.Name))
          + $" = {TotalMinutes}분"
          + (TotalPriceWon > 0m ? " (" + TotalPriceWon.ToString("#,0.####", System.Globalization.CultureInfo.InvariantCulture) + "원)" : string.Empty);
}

/// <summary>
/// 지원 시간(분)을 채우는 할인권 조합을 고른다.
/// 초과 분은 60분과 가장 짧은 할인권 시간 중 작은 값 이내로 제한하고, 한 등록에 최대 4장까지 쓴다.
/// </summary>
public static class ParkingTicketPlanner
{
    public const int MaxTicketsPerRegistration = 4;
    /// <summary>
    /// Used as the per-registration cap for options whose DupLimit is zero or negative.
    /// </summary>
    public const int MaxCountPerUnlimitedType = 3;

    public const int MaxOvershootMinutes = 60;

    /// <param name="allowPaid">유료 할인권(PriceWon &gt; 0) 포함 여부. 호출자가 연동 설정에서 따로 켠 값이다.</param>
    /// <param name="maxPaidCostWon">유료일 때 사용자가 회당으로 허용한 최대 금액(원).</param>
    /// <param name="balanceWon">정액제 잔여 한도(원). 조합의 총액이 이 값을 넘으면 지급 불가.</param>
    public static ParkingTicketPlan Plan(IEnumerable<ParkingTicketOption> options, int supportMinutes, bool allowPaid = false, long maxPaidCostWon = 0, long balanceWon = long.MaxValue, int maxTickets = MaxTicketsPerRegistration, bool preferLowestCost = false)
    {
        if (supportMinutes <= 0)
        {
            return ParkingTicketPlan.Failed("지원 시간이 0분이라 지급할 할인권이 없습니다.");
        }

        int ticketLimit = Math.Clamp(maxTickets, 0, MaxTicketsPerRegistration);
        if (ticketLimit == 0)
        {
            return ParkingTicketPlan.Failed($"한 등록에 {MaxTicketsPerRegistration}장까지만 지급합니다.");
        }
        // Each candidate keeps how many more copies may still be used and its exact unit cost for
        // the search below.
        var candidates = new List<(ParkingTicketOption option, int dupAllowance, ExactCost unitCost)>();
        // A null option sequence is treated as empty and ends in the no-candidate failure.
        foreach (var option in options ?? [])
        {
            if (option.Minutes <= 0 || option.PriceWon < 0 || !option.AvailableNow || string.IsNullOrWhiteSpace(option.Id))
            {
                continue;
            }

            var unitCost = ExactCost.FromOption(option);
            // A candidate with cost above zero survives only when paid tickets are allowed and its
            // unit cost is within maxPaidCostWon. Free tickets always pass this check.
            if (unitCost.CompareTo(ExactCost.Zero) > 0 && (!allowPaid || unitCost.CompareTo(ExactCost.FromInteger(maxPaidCostWon)) > 0))
            {
                continue;
            }

            // With no duplicate limit, the allowance is three minus what this registration already
            // got. Otherwise it is the limit minus AlreadyIssuedCount. Both are floored at zero,
            // so exhausted options drop out.
            int allowance = option.DupLimit switch
            {
                <= 0 => Math.Max(0, MaxCountPerUnlimitedType - Math.Max(0, option.RegistrationIssuedCount)),
                1 => Math.Max(0, 1 - option.AlreadyIssuedCount),
                var limit => Math.Max(0, limit - option.AlreadyIssuedCount)
            };
            if (allowance > 0)
            {
                candidates.Add((option, allowance, unitCost));
            }
        }

        if (candidates.Count == 0)
        {
            return ParkingTicketPlan.Failed(allowPaid ? "지금 지급할 수 있는 할인권이 없습니다(시간대·중복·금액 조건)." : "지금 지급할 수 있는 무료 할인권이 없습니다(유료권을 쓰려면 연동 설정에서 허용해 주세요).");
        }

        // Overshoot may not exceed the shortest candidate's minutes or 60. For example, with 30-
        // and 60-minute tickets the limit is 30.
        int overshootLimit = Math.Min(MaxOvershootMinutes, candidates.Min(c => c.option.Minutes));
        // Without paid tickets the budget is zero, which matches the fact that only free
        // candidates remain.
        var budget = ExactCost.FromInteger(allowPaid ? Math.Min(maxPaidCostWon, balanceWon) : 0);
        (ExactCost first, ExactCost second, int count)? bestKey = null;
        var bestCounts = new int[candidates.Count];
        var counts = new int[candidates.Count];

        // Candidates are visited in order, trying each count from the most allowed down to zero. A
        // branch stops as soon as its minutes reach the target, so no extra tickets are stacked
        // past it. Keys compare overshoot, then cost, then ticket count, or cost first when
        // preferLowestCost is set. Only a strictly smaller key replaces the best, so ties keep the
        // earlier find. For a 50-minute target, 30×2 gives key (10,0,2) and is then beaten by 60×1
        // with (10,0,1), while 30+60 overshoots by 40 and is rejected.
        void Search(int index, int minutes, ExactCost cost, int count)
        {
            if (minutes >= supportMinutes)
            {
                int overshoot = minutes - supportMinutes;
                if (overshoot <= overshootLimit && cost.CompareTo(budget) <= 0)
                {
                    var overshootCost = ExactCost.FromInteger(overshoot);
                    var key = preferLowestCost ? (cost, overshootCost, count) : (overshootCost, cost, count);
                    if (bestKey is null || key.CompareTo(bestKey.Value) < 0)
                    {
                        bestKey = key;
                        counts.CopyTo(bestCounts, 0);
                    }
                }
                return;
            }
            // The branch ends here because no candidates remain or the ticket limit is used up.
            if (index >= candidates.Count || count >= ticketLimit)
            {
                return;
            }

            var (option, allowance, unitCost) = candidates[index];
            for (int n = Math.Min(allowance, ticketLimit - count); n >= 0; n--)
            {
                counts[index] = n;
                Search(index + 1, minutes + n * option.Minutes, cost.AddMultiple(unitCost, n), count + n);
            }
            // Reset so later sibling branches do not see this candidate's count.
            counts[index] = 0;
        }

        Search(0, 0, ExactCost.Zero, 0);
        if (bestKey is null)
        {
            return ParkingTicketPlan.Failed($"{supportMinutes}분에 맞는 할인권 조합이 없습니다(초과 {overshootLimit}분 이내, 최대 {ticketLimit}장).");
        }

        var items = new List<ParkingTicketPlanItem>();
        for (int i = 0; i < candidates.Count; i++)
        {
            if (bestCounts[i] > 0)
            {
                var option = candidates[i].option;
                items.Add(new ParkingTicketPlanItem(option.Id, option.Name, option.Minutes, option.PriceWon, bestCounts[i]));
            }
        }

        int total = items.Sum(item => item.Minutes * item.Count);
        // The cost sits first or second in the key depending on the ordering chosen for the
        // search.
        decimal price = (preferLowestCost ? bestKey.Value.first : bestKey.Value.second).ToDecimal();
        return new ParkingTicketPlan(true, string.Empty, items, total, price);
    }

    /// <summary>
    /// A non-negative-denominator fraction of big integers, kept reduced, so sums and comparisons
    /// of prices have no rounding.
    /// </summary>
    private readonly struct ExactCost : System.IComparable<ExactCost>
    {
        private readonly BigInteger _numerator;
        private readonly BigInteger _denominator;

        private ExactCost(BigInteger numerator, BigInteger denominator)
        {
            // 기약분수로 정규화한다.
            BigInteger gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
            _numerator = numerator / gcd;
            _denominator = denominator / gcd;
        }

        public static ExactCost Zero => FromInteger(0);
        public static ExactCost FromInteger(long value) => new(value, BigInteger.One);

        public static ExactCost FromOption(ParkingTicketOption option)
        {
            // 구매 총액/수량이 있으면 그 단가를, 없으면 PriceWon을 정확한 분수로 쓴다.
            if (option.PurchasePriceWon is >= 0 and var purchasePrice
                && option.PurchaseQuantity is > 0 and var purchaseQuantity)
            {
                // Splits a purchase total over its quantity exactly. For instance, 10000 over 3
                // stays 10000/3.
                return new(purchasePrice, purchaseQuantity);
            }

            int[] bits = decimal.GetBits(option.PriceWon);
            // The decimal's 96-bit integer part is assembled from its three low words. The sign is
            // taken from bit 31 and the scale from bits 16–23 of the fourth word. For example,
            // 1500.50m becomes 150050/100, which reduces to 3001/2.
            BigInteger numerator = (uint)bits[0] + ((BigInteger)(uint)bits[1] << 32) + ((BigInteger)(uint)bits[2] << 64);
            if ((bits[3] & unchecked((int)0x80000000)) != 0)
            {
                numerator = -numerator;
            }
            return new(numerator, BigInteger.Pow(10, (bits[3] >> 16) & 0xFF));
        }

        /// <summary>
        /// Adds other times count. A zero count returns this value unchanged.
        /// </summary>
        public ExactCost AddMultiple(ExactCost other, int count) => count == 0
            ? this
            : new(_numerator * other._denominator + other._numerator * count * _denominator, _denominator * other._denominator);

        /// <summary>
        /// Cross-multiplying is valid because both denominators are positive.
        /// </summary>
        public int CompareTo(ExactCost other) => (_numerator * other._denominator).CompareTo(other._numerator * _denominator);

        public decimal ToDecimal()
        {
            BigInteger maximum = (BigInteger.One << 96) - 1;
            // Tries the finest scale first and keeps the first that fits in 96 bits, rounding
            // halves to even. For example, 10000/3 overflows at scale 28 and fits at scale 25.
            for (int scale = 28; scale >= 0; scale--)
            {
                BigInteger scaled = BigInteger.DivRem(BigInteger.Abs(_numerator) * BigInteger.Pow(10, scale), _denominator, out BigInteger remainder);
                int rounding = (remainder * 2).CompareTo(_denominator);
                if (rounding > 0 || (rounding == 0 && !scaled.IsEven))
                {
                    scaled++;
                }
                if (scaled <= maximum)
                {
                    return new decimal(
                        unchecked((int)(uint)(scaled & uint.MaxValue)),
                        unchecked((int)(uint)((scaled >> 32) & uint.MaxValue)),
                        unchecked((int)(uint)((scaled >> 64) & uint.MaxValue)),
                        isNegative: _numerator.Sign < 0,
                        scale: (byte)scale);
                }
            }
            throw new System.OverflowException("주차권 총 구매비용이 decimal 범위를 초과했습니다.");
        }
    }
}

public static class ParkingAutoRegistrationStates
{
    public const string Queued = "queued";
    public const string Processing = "processing";
    public const string Done = "done";
    public const string Manual = "manual";
    public const string Unknown = "unknown";
    public const string AwaitingPayment = "awaiting-payment";

    /// <summary>
    /// Done, Manual and Unknown count as closed.
    /// </summary>
    public static bool IsOpen(string state) => state == Queued || state == Processing || state == AwaitingPayment;
}

public static class ParkingAutoRegistrationTicketStates
{
    public const string Sending = "sending";
    public const string Sent = "sent";
    public const string Confirmed = "confirmed";
    public const string Failed = "failed";
    public const string Unknown = "unknown";

    /// <summary>
    /// Only Failed rules out a send. Unknown is treated as possibly sent, but CountsAsIssued
    /// accepts only Sent and Confirmed.
    /// </summary>
    public static bool MayHaveBeenSent(string state) => state is Sending or Sent or Confirmed or Unknown;
    public static bool CountsAsIssued(string state) => state is Sent or Confirmed;
}
