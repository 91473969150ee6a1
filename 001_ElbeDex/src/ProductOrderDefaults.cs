/*
 * Cleans and bounds stored product-order data so that later code can rely on canonical values:
 * non-negative clamped amounts, length-limited text, UTC round-trip timestamps and known kind and
 * owner strings. NormalizeHistory sends each record through NormalizeRecord, which in turn
 * normalizes line items, inventory components and reviews, and then sorts the orders newest first
 * by parsed order time. CreateHistoryFromNormalizedRecords only filters and sorts, so its records
 * should already have been through NormalizeRecord. The Preserve* methods merge a previously
 * stored order into one about to be saved, keeping certain fields from the stored copy.
 * GetBankTransferDueAmount computes what is still owed by transfer from the same amount fields.
 */
using System.Globalization;

namespace ElbeDex;

public static class ProductOrderDefaults
{
    /// <summary>
    /// Public so callers can apply the same length limit to the deposit key that NormalizeRecord
    /// uses.
    /// </summary>
    public const int MaxBankTransferDepositKeyLength = 700;
    private const int MaxIdLength = 80;
    private const int MaxNameLength = 120;
    private const int MaxStatusLength = 40;
    public const int MaxCustomerRequestLength = 200;
    private const int MaxOptionSummaryLength = 500;
    /// <summary>
    /// Seven days in seconds (604800); the upper bound for preparation durations on both orders and
    /// line items.
    /// </summary>
    private const int MaxPreparationDurationSeconds = 7 * 24 * 60 * 60;
    /// <summary>
    /// Unicode line and paragraph separators, which NormalizeCustomerRequest turns into spaces.
    /// </summary>
    private const char UnicodeLineSeparator = '\u2028';
    private const char UnicodeParagraphSeparator = '\u2029';

    /// <summary>
    /// The empty history pairs an empty order list with the default preparation status.
    /// </summary>
    public static ProductOrderHistorySnapshot CreateEmptyHistory()
    {
        return new ProductOrderHistorySnapshot(
            [],
            ProductOrderPreparationStatusDefaults.CreateDefaultStatus());
    }

    /// <summary>
    /// Gets the amount due by removing general mileage and net product mileage from the total, and
    /// then any cash part of a mixed cash-and-transfer payment. Example: total 10000, mileage 2000,
    /// product mileage 3000 with 1000 refunded gives 10000 - 2000 - 2000 = 6000; with cash received
    /// 4000 and a secondary method of "계좌이체" the result is 2000, and cash of 9000 is capped so the
    /// result is 0.
    /// </summary>
    public static int GetBankTransferDueAmount(ProductOrderRecordSnapshot order)
    {
        // A negative total counts as zero. Every later Clamp upper bound is therefore
        // non-negative, so Math.Clamp never gets a max below its min.
        var totalAmount = Math.Max(0, order.TotalAmount);
        var mileageUsedAmount = Math.Clamp(order.MileageUsedAmount, 0, totalAmount);
        // Net product mileage is the used amount minus the refund, with the refund capped to the
        // used amount. The result is then capped to what remains after general mileage, so the due
        // amount can't go negative.
        var productMileageUsedAmount = Math.Clamp(
            order.ProductMileageUsedAmount
            - Math.Clamp(order.ProductMileageRefundedAmount, 0, Math.Max(0, order.ProductMileageUsedAmount)),
            0,
            totalAmount - mileageUsedAmount);
        var dueAmount = totalAmount - mileageUsedAmount - productMileageUsedAmount;
        // Cash is subtracted only when the payment method has a cash part and its secondary method
        // is exactly "계좌이체" (ordinal comparison). For every other method the full remainder is
        // returned.
        if (CounterMixedPayment.HasCashPart(order.PaymentMethod)
            && CounterMixedPayment.TryResolveSecondaryMethod(order.PaymentMethod, out var secondaryMethod)
            && string.Equals(secondaryMethod, "계좌이체", StringComparison.Ordinal))
        {
            dueAmount -= Math.Clamp(order.CashReceivedAmount ?? 0, 0, dueAmount);
        }

        return dueAmount;
    }

    /// <summary>
    /// Returns a history whose orders are all normalized, have a non-blank id and are sorted newest
    /// first. A null history, or one with a null or empty order list, still gets a normalized
    /// preparation status.
    /// </summary>
    public static ProductOrderHistorySnapshot NormalizeHistory(ProductOrderHistorySnapshot? history)
    {
        if (history?.Orders is null || history.Orders.Count == 0)
        {
            return new ProductOrderHistorySnapshot([], ProductOrderPreparationStatusDefaults.Normalize(history?.PreparationStatus));
        }

        // Null entries are dropped before NormalizeRecord runs, because it dereferences the order.
        // The id filter runs after normalization, so it checks the normalized id.
        // OrderByDescending is stable, so orders with equal timestamps keep their input order.
        var normalizedOrders = history.Orders
            .Where(order => order is not null)
            .Select(NormalizeRecord)
            .Where(order => !string.IsNullOrWhiteSpace(order.OrderId))
            .OrderByDescending(GetOrderTimestampUtc)
            .ToList();

        return new ProductOrderHistorySnapshot(
            normalizedOrders,
            ProductOrderPreparationStatusDefaults.Normalize(history.PreparationStatus));
    }

    /// <summary>
    /// Unlike NormalizeHistory, this does not call NormalizeRecord; it only drops null or blank-id
    /// entries and sorts. A null sequence gives an empty list.
    /// </summary>
    public static ProductOrderHistorySnapshot CreateHistoryFromNormalizedRecords(
        IEnumerable<ProductOrderRecordSnapshot>? orders,
        ProductOrderPreparationStatusSnapshot? preparationStatus)
    {
        var normalizedOrders = (orders ?? [])
            .Where(order => order is not null && !string.IsNullOrWhiteSpace(order.OrderId))
            .OrderByDescending(GetOrderTimestampUtc)
            .ToList();

        return new ProductOrderHistorySnapshot(
            normalizedOrders,
            ProductOrderPreparationStatusDefaults.Normalize(preparationStatus));
    }

    /// <summary>
    /// Produces a copy of the order in which every field shown below is normalized; the
    /// with-expression carries any other property over unchanged. Several values are computed first
    /// because later fields depend on them: reviews take the normalized order id, and OriginChannel
    /// uses the derived customer type and seat label.
    /// </summary>
    public static ProductOrderRecordSnapshot NormalizeRecord(ProductOrderRecordSnapshot order)
    {
        // A newly generated GUID in "N" format is passed as the third argument, so a new one is
        // created on every call.
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(order.OrderId, MaxIdLength, Guid.NewGuid().ToString("N"));
        // An unparsable or missing order time becomes the current UTC time, so normalizing such a
        // record twice gives two different timestamps.
        var normalizedTimestamp = NormalizeTimestamp(order.OrderedAtUtc);
        // A line is kept only if its clamped quantity is at least 1 and it has a product id or a
        // name; lines with quantity 0 or negative quantity are removed.
        var normalizedItems = (order.Items ?? [])
            .Where(item => item is not null)
            .Select(NormalizeLine)
            .Where(item => item.Quantity > 0
                           && (!string.IsNullOrWhiteSpace(item.ProductId) || !string.IsNullOrWhiteSpace(item.ProductName)))
            .ToList();
        // Each review gets the normalized order id as its third argument. Reviews whose normalized
        // body is blank are dropped.
        var normalizedReviews = (order.Reviews ?? [])
            .Where(review => review is not null)
            .Select(review => NormalizeReview(review, normalizedOrderId))
            .Where(review => !string.IsNullOrWhiteSpace(review.Body))
            .ToList();

        var normalizedTotal = Math.Max(0, order.TotalAmount);
        // Null cash and change amounts stay null, so "not recorded" stays distinct from zero;
        // negative values become 0.
        var normalizedCashReceived = order.CashReceivedAmount is null
            ? (int?)null
            : Math.Max(0, order.CashReceivedAmount.Value);
        var normalizedChange = order.ChangeAmount is null
            ? (int?)null
            : Math.Max(0, order.ChangeAmount.Value);
        // Mileage use is capped to the normalized total. When no mileage was used, both balance
        // snapshots are forced to 0.
        var normalizedMileageUsed = Math.Clamp(order.MileageUsedAmount, 0, normalizedTotal);
        var normalizedMileageBalanceBefore = normalizedMileageUsed > 0
            ? Math.Max(0, order.MileageBalanceBeforeUse)
            : 0;
        var normalizedMileageBalanceAfter = normalizedMileageUsed > 0
            ? Math.Max(0, order.MileageBalanceAfterUse)
            : 0;
        // Rebuilds a missing before-balance from the after-balance. Example: used 500, before 0,
        // after 1500 gives before = 2000.
        if (normalizedMileageUsed > 0
            && normalizedMileageBalanceBefore <= 0
            && normalizedMileageBalanceAfter > 0)
        {
            normalizedMileageBalanceBefore = normalizedMileageBalanceAfter + normalizedMileageUsed;
        }
        var normalizedSeatLabel = InputSecurity.NormalizeIdentifier(order.SeatLabel, MaxIdLength, "-");
        var normalizedOrderedByMemberId = InputSecurity.NormalizeMemberIdentifier(order.OrderedByMemberId, MaxIdLength, string.Empty);
        var normalizedOrderedByName = InputSecurity.NormalizePlainText(order.OrderedByName, MaxNameLength);
        // The customer type is derived here, before the record is built, because OriginChannel
        // inference below needs it.
        var normalizedOrderedByCustomerType = NormalizeOrderCustomerType(
            order.OrderedByCustomerType,
            normalizedOrderedByMemberId,
            normalizedOrderedByName,
            normalizedSeatLabel);
        return order with
        {
            OrderId = normalizedOrderId,
            SeatLabel = normalizedSeatLabel,
            OriginalSeatLabel = string.IsNullOrWhiteSpace(order.OriginalSeatLabel)
                ? string.Empty
                : InputSecurity.NormalizeIdentifier(order.OriginalSeatLabel, MaxIdLength, string.Empty),
            UsageEndedAtUtc = NormalizeOptionalTimestamp(order.UsageEndedAtUtc),
            OrderedByMemberId = normalizedOrderedByMemberId,
            OrderedByName = normalizedOrderedByName,
            PaymentMethod = InputSecurity.NormalizePlainText(order.PaymentMethod, MaxNameLength),
            TotalAmount = normalizedTotal,
            OrderedAtUtc = normalizedTimestamp,
            Status = InputSecurity.NormalizePlainText(order.Status, MaxStatusLength),
            CashReceivedAmount = normalizedCashReceived,
            ChangeAmount = normalizedChange,
            Items = normalizedItems,
            CancellationType = InputSecurity.NormalizePlainText(order.CancellationType, MaxStatusLength),
            OrderKind = NormalizeOrderKind(order.OrderKind),
            TimeChargeOwnerType = NormalizeTimePaymentOwnerType(order.TimeChargeOwnerType),
            TimeChargeOwnerId = NormalizeProductOrderOwnerId(order.TimeChargeOwnerType, order.TimeChargeOwnerId),
            TimeChargePlanId = InputSecurity.NormalizeIdentifier(order.TimeChargePlanId, MaxIdLength, string.Empty),
            TimeChargePlanType = InputSecurity.NormalizePlainText(order.TimeChargePlanType, MaxStatusLength),
            TimeChargePlanName = InputSecurity.NormalizePlainText(order.TimeChargePlanName, MaxNameLength),
            TimeChargeMinutes = Math.Clamp(order.TimeChargeMinutes, 0, 100000),
            TimeChargeValidDays = Math.Clamp(order.TimeChargeValidDays, 0, 3650),
            Reviews = normalizedReviews,
            TimePaymentOwnerType = NormalizeTimePaymentOwnerType(order.TimePaymentOwnerType),
            TimePaymentOwnerId = NormalizeProductOrderOwnerId(order.TimePaymentOwnerType, order.TimePaymentOwnerId),
            TimePaymentDeductedMinutes = Math.Clamp(order.TimePaymentDeductedMinutes, 0, 100000),
            TimePaymentDeductedAmount = Math.Max(0, order.TimePaymentDeductedAmount),
            TimePaymentDeductedSeconds = Math.Clamp(order.TimePaymentDeductedSeconds, 0, 6000000),
            TimePaymentRefunded = order.TimePaymentRefunded,
            TimePaymentRefundedAtUtc = NormalizeOptionalTimestamp(order.TimePaymentRefundedAtUtc),
            ParkingVehicleNumber = InputSecurity.NormalizePlainText(order.ParkingVehicleNumber, MaxNameLength),
            ParkingUsageStartedAtUtc = NormalizeOptionalTimestamp(order.ParkingUsageStartedAtUtc),
            ParkingUsageEndedAtUtc = NormalizeOptionalTimestamp(order.ParkingUsageEndedAtUtc),
            ParkingCompletedAtUtc = NormalizeOptionalTimestamp(order.ParkingCompletedAtUtc),
            ParkingAutoRegistrationNote = InputSecurity.NormalizePlainText(order.ParkingAutoRegistrationNote, MaxCustomerRequestLength),
            MileageUsedAmount = normalizedMileageUsed,
            MileagePaymentMemberId = InputSecurity.NormalizeMemberIdentifier(order.MileagePaymentMemberId, MaxIdLength, string.Empty),
            MileagePaymentMemberName = InputSecurity.NormalizePlainText(order.MileagePaymentMemberName, MaxNameLength),
            MileagePaymentLogId = InputSecurity.NormalizeIdentifier(order.MileagePaymentLogId, MaxIdLength, string.Empty),
            MileagePaymentRefunded = order.MileagePaymentRefunded,
            MileagePaymentRefundedAtUtc = NormalizeOptionalTimestamp(order.MileagePaymentRefundedAtUtc),
            MileageBalanceBeforeUse = normalizedMileageBalanceBefore,
            MileageBalanceAfterUse = normalizedMileageBalanceAfter,
            ProductMileageUsedAmount = Math.Max(0, order.ProductMileageUsedAmount),
            ProductMileagePaymentLogId = InputSecurity.NormalizeIdentifier(order.ProductMileagePaymentLogId, MaxIdLength, string.Empty),
            ProductMileageRefundedAmount = Math.Clamp(order.ProductMileageRefundedAmount, 0, Math.Max(0, order.ProductMileageUsedAmount)),
            ProductMileageBalanceBeforeUse = Math.Max(0, order.ProductMileageBalanceBeforeUse),
            ProductMileageBalanceAfterUse = Math.Max(0, order.ProductMileageBalanceAfterUse),
            DiscountCouponId = InputSecurity.NormalizeIdentifier(order.DiscountCouponId, MaxIdLength, string.Empty),
            DiscountCouponAmount = Math.Max(0, order.DiscountCouponAmount),
            ParkingFeeState = ParkingFeeStates.Normalize(order.ParkingFeeState),
            ParkingRegistrationOrderId = InputSecurity.NormalizeIdentifier(order.ParkingRegistrationOrderId, MaxIdLength, string.Empty),
            ParkingFeeSupportMinutes = Math.Max(0, order.ParkingFeeSupportMinutes),
            OrderedByCustomerType = normalizedOrderedByCustomerType,
            ProductBonusGranted = order.ProductBonusGranted,
            ProductBonusGrantedAtUtc = NormalizeOptionalTimestamp(order.ProductBonusGrantedAtUtc),
            ProductBonusMileageAmount = Math.Max(0, order.ProductBonusMileageAmount),
            ProductBonusMileageLogId = InputSecurity.NormalizeIdentifier(order.ProductBonusMileageLogId, MaxIdLength, string.Empty),
            ProductBonusTimeMinutes = Math.Max(0, order.ProductBonusTimeMinutes),
            ProductBonusTimeCouponIds = InputSecurity.NormalizePlainText(order.ProductBonusTimeCouponIds, MaxOptionSummaryLength),
            EquipmentRentalEquipmentId = InputSecurity.NormalizeIdentifier(order.EquipmentRentalEquipmentId, MaxIdLength, string.Empty),
            EquipmentRentalEquipmentName = InputSecurity.NormalizePlainText(order.EquipmentRentalEquipmentName, MaxNameLength),
            EquipmentRentalDepositAmount = Math.Max(0, order.EquipmentRentalDepositAmount),
            EquipmentRentalFeeAmount = Math.Max(0, order.EquipmentRentalFeeAmount),
            EquipmentRentalReturnedAtUtc = NormalizeOptionalTimestamp(order.EquipmentRentalReturnedAtUtc),
            EquipmentRentalReturnMemo = InputSecurity.NormalizePlainText(
                order.EquipmentRentalReturnMemo,
                MaxOptionSummaryLength,
                allowLineBreaks: true),
            EquipmentRentalDepositRefunded = order.EquipmentRentalDepositRefunded,
            EquipmentRentalDepositRefundedAtUtc = NormalizeOptionalTimestamp(order.EquipmentRentalDepositRefundedAtUtc),
            EquipmentRentalFeeRepaid = order.EquipmentRentalFeeRepaid,
            EquipmentRentalFeeRepaidAtUtc = NormalizeOptionalTimestamp(order.EquipmentRentalFeeRepaidAtUtc),
            BankTransferDepositorName = BankTransferDepositorNameRules.Normalize(order.BankTransferDepositorName),
            BankTransferProcessedAtUtc = NormalizeOptionalTimestamp(order.BankTransferProcessedAtUtc),
            BankTransferDepositKey = InputSecurity.NormalizeExternalText(
                order.BankTransferDepositKey,
                MaxBankTransferDepositKeyLength),
            PaidPrinterJobKey = InputSecurity.NormalizeIdentifier(order.PaidPrinterJobKey, MaxIdLength, string.Empty),
            PaidPrinterClientJobId = InputSecurity.NormalizeIdentifier(order.PaidPrinterClientJobId, MaxIdLength, string.Empty),
            PaidPrinterPrinterName = InputSecurity.NormalizePlainText(order.PaidPrinterPrinterName, MaxNameLength),
            PaidPrinterDocumentName = InputSecurity.NormalizePlainText(order.PaidPrinterDocumentName, 240),
            PaidPrinterPageCount = Math.Clamp(order.PaidPrinterPageCount, 0, 10000),
            PaidPrinterCopyCount = Math.Clamp(order.PaidPrinterCopyCount, 0, 1000),
            PreparingStartedAtUtc = NormalizeOptionalTimestamp(order.PreparingStartedAtUtc),
            CompletedAtUtc = NormalizeOptionalTimestamp(order.CompletedAtUtc),
            PreparationDurationSeconds = Math.Clamp(order.PreparationDurationSeconds, 0, MaxPreparationDurationSeconds),
            OriginChannel = NormalizeOrderOriginChannel(
                order.OriginChannel,
                normalizedOrderedByCustomerType,
                normalizedSeatLabel,
                normalizedOrderedByName),
            CanceledAtUtc = NormalizeOptionalTimestamp(order.CanceledAtUtc),
            CustomerRequest = NormalizeCustomerRequest(order.CustomerRequest)
        };
    }

    /// <summary>
    /// Normalizes one review. Its id, like an order id, gets a new GUID string as the third
    /// argument. The review's OrderId is normalized with fallbackOrderId, or an empty string, as
    /// the third argument.
    /// </summary>
    public static ProductReviewSnapshot NormalizeReview(ProductReviewSnapshot review, string? fallbackOrderId = null)
    {
        var normalizedReviewId = InputSecurity.NormalizeIdentifier(review.ReviewId, MaxIdLength, Guid.NewGuid().ToString("N"));
        var normalizedOrderId = InputSecurity.NormalizeIdentifier(review.OrderId, MaxIdLength, fallbackOrderId ?? string.Empty);
        var normalizedBody = InputSecurity.NormalizeRichTextPayload(
            review.Body,
            6291456);
        return review with
        {
            ReviewId = normalizedReviewId,
            OrderId = normalizedOrderId,
            ProductId = InputSecurity.NormalizeIdentifier(review.ProductId, MaxIdLength, string.Empty),
            ProductName = InputSecurity.NormalizePlainText(review.ProductName, MaxNameLength),
            AuthorName = InputSecurity.NormalizePlainText(review.AuthorName, MaxNameLength),
            Body = normalizedBody,
            CreatedAtUtc = NormalizeTimestamp(review.CreatedAtUtc),
            Rating = Math.Clamp(review.Rating, 0, 5)
        };
    }

    /// <summary>
    /// Clamps the quantity to 0..999 and the prices and durations to non-negative bounds. Filtering
    /// out zero-quantity lines is left to NormalizeRecord.
    /// </summary>
    private static ProductOrderLineSnapshot NormalizeLine(ProductOrderLineSnapshot line)
    {
        return line with
        {
            ProductId = InputSecurity.NormalizeIdentifier(line.ProductId, MaxIdLength, string.Empty),
            ProductName = InputSecurity.NormalizePlainText(line.ProductName, MaxNameLength),
            Quantity = Math.Clamp(line.Quantity, 0, 999),
            UnitPrice = Math.Max(0, line.UnitPrice),
            OptionSummary = InputSecurity.NormalizePlainText(line.OptionSummary, MaxOptionSummaryLength, allowLineBreaks: true),
            PreparationDurationSeconds = Math.Clamp(line.PreparationDurationSeconds, 0, MaxPreparationDurationSeconds),
            InventoryComponents = NormalizeInventoryComponents(line.InventoryComponents)
        };
    }

    /// <summary>
    /// Normalizes each component, then keeps only those with quantity at least 1 and an id or a
    /// name. At most the first 100 surviving components are returned, counted after filtering.
    /// </summary>
    private static IReadOnlyList<ProductOrderInventoryComponentSnapshot> NormalizeInventoryComponents(
        IEnumerable<ProductOrderInventoryComponentSnapshot>? components)
    {
        return (components ?? [])
            .Where(component => component is not null)
            .Select(component => component with
            {
                ProductId = InputSecurity.NormalizeIdentifier(component.ProductId, MaxIdLength, string.Empty),
                ProductName = InputSecurity.NormalizePlainText(component.ProductName, MaxNameLength),
                Quantity = Math.Clamp(component.Quantity, 0, 999),
                ComponentKind = ProductOrderInventoryComponentKinds.Normalize(component.ComponentKind)
            })
            .Where(component => component.Quantity > 0
                && (!string.IsNullOrWhiteSpace(component.ProductId)
                    || !string.IsNullOrWhiteSpace(component.ProductName)))
            .Take(100)
            .ToList();
    }

    /// <summary>
    /// A case-insensitive match to one of the seven listed kinds returns its lowercase form, so
    /// "Time-Charge" becomes "time-charge". Null, blank or unknown values all fall back to
    /// "product".
    /// </summary>
    private static string NormalizeOrderKind(string? orderKind)
    {
        if (string.Equals(orderKind, "team-room", StringComparison.OrdinalIgnoreCase))
        {
            return "team-room";
        }

        if (string.Equals(orderKind, "time-charge", StringComparison.OrdinalIgnoreCase))
        {
            return "time-charge";
        }

        if (string.Equals(orderKind, "parking-registration", StringComparison.OrdinalIgnoreCase))
        {
            return "parking-registration";
        }

        if (string.Equals(orderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase))
        {
            return "equipment-rental";
        }

        if (string.Equals(orderKind, "paid-printer", StringComparison.OrdinalIgnoreCase))
        {
            return "paid-printer";
        }

        if (string.Equals(orderKind, "parking-fee", StringComparison.OrdinalIgnoreCase))
        {
            return "parking-fee";
        }

        if (string.Equals(orderKind, "staff-meal", StringComparison.OrdinalIgnoreCase))
        {
            return "staff-meal";
        }

        return "product";
    }

    /// <summary>
    /// The checks run in priority order: an explicit recognized type wins, then guest markers, then
    /// a non-blank member id (Member), then a buyer name that matches the seat (Counter). Because
    /// the guest check comes before the member-id check, an id such as "GUEST-12" gives Guest, not
    /// Member.
    /// </summary>
    private static string NormalizeOrderCustomerType(
        string? customerType,
        string? orderedByMemberId,
        string? orderedByName,
        string? seatLabel)
    {
        var normalized = ProductOrderCustomerTypes.Normalize(customerType);
        if (normalized != ProductOrderCustomerTypes.Unknown)
        {
            return normalized;
        }

        if (IsGuestOrderCustomer(orderedByMemberId, orderedByName))
        {
            return ProductOrderCustomerTypes.Guest;
        }

        if (!string.IsNullOrWhiteSpace(orderedByMemberId))
        {
            return ProductOrderCustomerTypes.Member;
        }

        if (IsSeatLikeOrderCustomerName(orderedByName, seatLabel))
        {
            return ProductOrderCustomerTypes.Counter;
        }

        return ProductOrderCustomerTypes.Unknown;
    }

    /// <summary>
    /// An explicit recognized channel is kept. So is an explicit value equal to the Unknown
    /// constant (ignoring case), which stops any inference. Otherwise, kiosk markers in the seat
    /// label or name are checked before counter markers. Failing both, only a Counter customer type
    /// maps to the Counter channel.
    /// </summary>
    private static string NormalizeOrderOriginChannel(
        string? originChannel,
        string? customerType,
        string? seatLabel,
        string? orderedByName)
    {
        var value = (originChannel ?? string.Empty).Trim();
        var normalizedOrigin = ProductOrderOriginChannels.Normalize(value);
        if (normalizedOrigin != ProductOrderOriginChannels.Unknown
            || string.Equals(value, ProductOrderOriginChannels.Unknown, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedOrigin;
        }

        if (ContainsOrderOriginMarker(seatLabel, orderedByName, "kiosk", "키오스크", "キオスク", "自助机"))
        {
            return ProductOrderOriginChannels.Kiosk;
        }

        if (ContainsOrderOriginMarker(seatLabel, orderedByName, "counter", "카운터"))
        {
            return ProductOrderOriginChannels.Counter;
        }

        // Member, Guest and every other type resolve to Unknown here; only Counter gives a
        // concrete channel.
        return ProductOrderCustomerTypes.Normalize(customerType) switch
        {
            ProductOrderCustomerTypes.Counter => ProductOrderOriginChannels.Counter,
            ProductOrderCustomerTypes.Member or ProductOrderCustomerTypes.Guest => ProductOrderOriginChannels.Unknown,
            _ => ProductOrderOriginChannels.Unknown
        };
    }

    /// <summary>
    /// Case-insensitive substring test of each non-blank value against every marker. For example, a
    /// seat label "Kiosk-2" matches "kiosk".
    /// </summary>
    private static bool ContainsOrderOriginMarker(
        string? firstValue,
        string? secondValue,
        params string[] markers)
    {
        return new[] { firstValue, secondValue }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Any(value => markers.Any(marker => value!.Contains(marker, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Both checks run on trimmed input and ignore case: a member id starting with "GUEST-", or a
    /// name starting with "비회원".
    /// </summary>
    private static bool IsGuestOrderCustomer(string? memberId, string? name)
    {
        var normalizedMemberId = (memberId ?? string.Empty).Trim();
        var normalizedName = (name ?? string.Empty).Trim();
        return normalizedMemberId.StartsWith("GUEST-", StringComparison.OrdinalIgnoreCase)
               || normalizedName.StartsWith("비회원", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares name and seat after keeping only letters and digits, uppercased. Example: "pc-07"
    /// and "PC 07" both become "PC07" and match. "PC 7" and "A-7" match on their digits because the
    /// name starts with PC. "Seat 12" and "12" do not match, since neither starts with PC.
    /// </summary>
    private static bool IsSeatLikeOrderCustomerName(string? name, string? seatLabel)
    {
        var normalizedName = NormalizeSeatToken(name);
        var normalizedSeat = NormalizeSeatToken(seatLabel);
        if (string.IsNullOrWhiteSpace(normalizedName) || string.IsNullOrWhiteSpace(normalizedSeat))
        {
            // Either side empty after stripping means there is no basis for a match.
            return false;
        }

        if (string.Equals(normalizedName, normalizedSeat, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var nameNumber = new string(normalizedName.Where(char.IsDigit).ToArray());
        var seatNumber = new string(normalizedSeat.Where(char.IsDigit).ToArray());
        return !string.IsNullOrWhiteSpace(nameNumber)
               && string.Equals(nameNumber, seatNumber, StringComparison.OrdinalIgnoreCase)
               && (normalizedName.StartsWith("PC", StringComparison.OrdinalIgnoreCase)
                   || normalizedSeat.StartsWith("PC", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// char.IsLetterOrDigit and char.IsDigit use Unicode categories, so non-Latin letters and
    /// digits are kept too.
    /// </summary>
    private static string NormalizeSeatToken(string? value)
    {
        return new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// Returns the canonical "Guest" or "Member" for a case-insensitive match, and an empty string
    /// for anything else, including null.
    /// </summary>
    private static string NormalizeTimePaymentOwnerType(string? ownerType)
    {
        if (string.Equals(ownerType, "Guest", StringComparison.OrdinalIgnoreCase))
        {
            return "Guest";
        }

        return string.Equals(ownerType, "Member", StringComparison.OrdinalIgnoreCase)
            ? "Member"
            : string.Empty;
    }

    /// <summary>
    /// An owner id is meaningful only with a recognized owner type. Without one, the id is cleared
    /// whatever its value.
    /// </summary>
    private static string NormalizeProductOrderOwnerId(string? ownerType, string? ownerId)
    {
        var normalizedOwnerType = NormalizeTimePaymentOwnerType(ownerType);
        return string.IsNullOrWhiteSpace(normalizedOwnerType)
            ? string.Empty
            : TimeBillingCalculator.NormalizeOwnerId(normalizedOwnerType, ownerId);
    }

    /// <summary>
    /// Required timestamps: when the text is missing or unparsable, the current UTC time is used
    /// instead of an empty string. Output is always in round-trip "O" format.
    /// </summary>
    private static string NormalizeTimestamp(string? value)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        }

        return NormalizeParsedUtc(value, parsed).ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Text with no zone information (kind Unspecified) is read as already being UTC, and the clock
    /// value is not shifted.
    /// </summary>
    private static DateTime NormalizeParsedUtc(string? value, DateTime parsed)
    {
        if (parsed.Kind == DateTimeKind.Unspecified)
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        // Text with an offset or "Z" is parsed again as a DateTimeOffset to get the exact UTC
        // instant. RoundtripKind turns offset text into machine-local time, so reading the offset
        // directly avoids depending on the host's time zone. For example, text ending in "+09:00"
        // comes out nine hours earlier in UTC.
        return DateTimeOffset.TryParse(
            value ?? string.Empty,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsedOffset)
            ? parsedOffset.UtcDateTime
            : parsed.ToUniversalTime();
    }

    /// <summary>
    /// Used only as a sort key. An unparsable value gives DateTime.MinValue so that such orders
    /// sort after all parsable ones, instead of taking the current time.
    /// </summary>
    private static DateTime GetOrderTimestampUtc(ProductOrderRecordSnapshot order)
    {
        return DateTime.TryParse(
            order.OrderedAtUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed)
            ? NormalizeParsedUtc(order.OrderedAtUtc, parsed)
            : DateTime.MinValue;
    }

    /// <summary>
    /// Length limiting happens in NormalizePlainText, before the separators are replaced; the
    /// one-for-one replacement does not change the length. Trim then removes any spaces a leading
    /// or trailing separator left behind.
    /// </summary>
    public static string NormalizeCustomerRequest(string? value)
    {
        var normalized = InputSecurity.NormalizePlainText(value, MaxCustomerRequestLength);
        if (normalized.IndexOfAny([UnicodeLineSeparator, UnicodeParagraphSeparator]) >= 0)
        {
            normalized = normalized
                .Replace(UnicodeLineSeparator, ' ')
                .Replace(UnicodeParagraphSeparator, ' ')
                .Trim();
        }

        // A final high surrogate without its low half is dropped, together with any whitespace
        // before it, so the result does not end in half a character.
        if (normalized.Length > 0 && char.IsHighSurrogate(normalized[^1]))
        {
            normalized = normalized[..^1].TrimEnd();
        }

        return normalized;
    }

    /// <summary>
    /// Keeps the incoming request if it is non-blank or if the stored one is blank. Only a blank
    /// incoming request over a non-blank stored one copies the stored value across.
    /// </summary>
    public static ProductOrderRecordSnapshot PreserveCustomerRequestIfMissing(
        ProductOrderRecordSnapshot previousOrder,
        ProductOrderRecordSnapshot orderToSave)
    {
        return !string.IsNullOrWhiteSpace(orderToSave.CustomerRequest)
            || string.IsNullOrWhiteSpace(previousOrder.CustomerRequest)
            ? orderToSave
            : orderToSave with { CustomerRequest = previousOrder.CustomerRequest };
    }

    /// <summary>
    /// A stored non-empty seat label wins over any different incoming label (compared trimmed and
    /// ignoring case), so a save can't change a seat once it is stored. Labels that differ only in
    /// case or whitespace keep the incoming value. The server-managed marks are always copied
    /// afterwards.
    /// </summary>
    public static ProductOrderRecordSnapshot PreserveStoredSeatLabel(
        ProductOrderRecordSnapshot previousOrder,
        ProductOrderRecordSnapshot orderToSave)
    {
        var previousSeatLabel = (previousOrder.SeatLabel ?? string.Empty).Trim();
        if (previousSeatLabel.Length > 0
            && !string.Equals(
                previousSeatLabel,
                (orderToSave.SeatLabel ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            orderToSave = orderToSave with { SeatLabel = previousSeatLabel };
        }

        return PreserveServerManagedOrderMarks(previousOrder, orderToSave);
    }

    /// <summary>
    /// Always overwrites OriginalSeatLabel and UsageEndedAtUtc with the stored values, trimmed and
    /// with null turned into an empty string. Any values on the incoming order are discarded.
    /// </summary>
    public static ProductOrderRecordSnapshot PreserveServerManagedOrderMarks(
        ProductOrderRecordSnapshot previousOrder,
        ProductOrderRecordSnapshot orderToSave)
    {
        return orderToSave with
        {
            OriginalSeatLabel = (previousOrder.OriginalSeatLabel ?? string.Empty).Trim(),
            UsageEndedAtUtc = (previousOrder.UsageEndedAtUtc ?? string.Empty).Trim()
        };
    }

    /// <summary>
    /// Optional timestamps: unlike NormalizeTimestamp, missing or unparsable text gives an empty
    /// string here rather than the current time.
    /// </summary>
    private static string NormalizeOptionalTimestamp(string? value)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return string.Empty;
        }

        return NormalizeParsedUtc(value, parsed).ToString("O", CultureInfo.InvariantCulture);
    }
}
