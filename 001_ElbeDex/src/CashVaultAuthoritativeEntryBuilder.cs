/*
 * Turns product orders, time coupons and counter mileage logs into cash-drawer ledger entries, and
 * merges them with entries submitted from elsewhere. Each builder first works out the cash share
 * of the payment with CalculateCashAmount and returns nothing when there is none. It then picks
 * the origin channel and drawer, and emits sale (cash-in) and cancel or refund (cash-out) entries
 * through CreateEntry. CreateEntry derives every entry id from a source event id plus the
 * "authoritative:" prefix, so rebuilding the same record yields the same ids.
 * MergeAuthoritativeWithSubmitted later uses that prefix to decide how much of a submitted entry
 * may overwrite a built one.
 */
using System.Globalization;

namespace ElbeDex;

public static class CashVaultAuthoritativeEntryBuilder
{
    /// <summary>
    /// Marks builder-made entries. IsAuthoritativePlaceholder tests for it, and the merge treats
    /// entries that carry it as replaceable by submitted data.
    /// </summary>
    private const string AuthoritativeEntryIdPrefix = "authoritative:";

    /// <summary>
    /// Returns up to three entries for one order: a sale, a payment cancel and an equipment deposit
    /// refund. Their ids depend only on the order id and fixed kinds. suppressProductSale drops
    /// only the sale entry. Cancel and refund entries are still produced.
    /// </summary>
    public static IReadOnlyList<CashVaultEntrySnapshot> BuildForProductOrder(
        ProductOrderRecordSnapshot order,
        DateTime persistedAtUtc,
        bool allowEquipmentSellingPersistenceTime = true,
        bool suppressProductSale = false)
    {
        var normalizedOrder = ProductOrderDefaults.NormalizeRecord(order);
        // The cash basis comes from the mileage policy, not from TotalAmount directly, so the
        // mileage-paid part of an order does not count as drawer cash.
        var cashAmount = CalculateCashAmount(
            ProductMileagePaymentPolicy.ResolveCashBasis(normalizedOrder),
            normalizedOrder.PaymentMethod,
            normalizedOrder.CashReceivedAmount);
        // A blank order kind counts as supported, so only named kinds outside the allowed list are
        // rejected here.
        if (cashAmount <= 0 || !IsSupportedProductOrderKind(normalizedOrder.OrderKind))
        {
            return [];
        }

        var isEquipmentRental = string.Equals(normalizedOrder.OrderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase);
        var isSelling = isEquipmentRental
            && string.Equals(normalizedOrder.Status, "selling", StringComparison.OrdinalIgnoreCase);
        var isPaymentCancelOrder = string.Equals(normalizedOrder.Status, "canceled", StringComparison.OrdinalIgnoreCase)
            && string.Equals(normalizedOrder.CancellationType, "payment-canceled", StringComparison.OrdinalIgnoreCase);
        // An equipment rental still being sold gets no sale entry when the caller forbids using
        // the persistence time and no completion time parses. Cancel and refund entries are
        // unaffected.
        var skipsActiveEquipmentSalePlacement = isSelling
            && !allowEquipmentSellingPersistenceTime
            && !TryParseUtc(normalizedOrder.CompletedAtUtc, out _);
        // Orders that are only pending or canceled for another reason yield nothing. Prepaid
        // orders pass even before completion.
        if (!string.Equals(normalizedOrder.Status, "completed", StringComparison.OrdinalIgnoreCase)
            && !normalizedOrder.IsPrepaid
            && !isPaymentCancelOrder
            && !isSelling)
        {
            return [];
        }

        var persistedUtc = NormalizeUtc(persistedAtUtc);
        var isKioskOrder = IsKioskProductOrder(normalizedOrder);
        var originChannel = ResolveProductOriginChannel(normalizedOrder, isKioskOrder);
        var drawerKind = isKioskOrder ? "kiosk-cashbox" : "counter-drawer";
        var relatedEntityKind = isEquipmentRental ? "equipment-rental-payment" : "cash-payment";
        // The sale's source event id. The cancel and deposit-refund entries point back to it
        // through ReversalOfSourceEventId.
        var sourceEventId = "product-order:" + normalizedOrder.OrderId + ":" + relatedEntityKind;
        var saleSourceKind = ResolveProductSaleSourceKind(normalizedOrder, originChannel);
        var lineItems = BuildProductLineItems(normalizedOrder);
        var entries = new List<CashVaultEntrySnapshot>();

        // The sale's time comes from ResolveProductSaleOccurredAtUtc, while its recorded time is
        // always the persisted time.
        if (!suppressProductSale && !skipsActiveEquipmentSalePlacement)
        {
            entries.Add(CreateEntry(
                sourceEventId,
                saleSourceKind,
                "cash-in",
                cashAmount,
                normalizedOrder.PaymentMethod,
                normalizedOrder.SeatLabel,
                normalizedOrder.OrderedByMemberId,
                normalizedOrder.OrderedByName,
                isEquipmentRental ? "장비대여 결제완료" : "상품 현금결제",
                BuildProductDetail(normalizedOrder),
                ResolveProductSaleOccurredAtUtc(normalizedOrder, persistedUtc, allowEquipmentSellingPersistenceTime),
                originChannel,
                drawerKind,
                "product-order",
                normalizedOrder.OrderId,
                string.Empty,
                normalizedOrder.CashReceivedAmount,
                normalizedOrder.ChangeAmount,
                lineItems,
                persistedUtc));
        }

        // The cancel entry takes the same cash amount as the sale and is dated at CanceledAtUtc,
        // or the persisted time if that does not parse. It is added even when the sale entry was
        // suppressed or skipped.
        if (isPaymentCancelOrder)
        {
            entries.Add(CreateEntry(
                "product-order:" + normalizedOrder.OrderId + ":" + (isEquipmentRental ? "equipment-rental-cancel" : "cash-payment-cancel"),
                "product-payment-cancel",
                "cash-out",
                cashAmount,
                normalizedOrder.PaymentMethod,
                normalizedOrder.SeatLabel,
                normalizedOrder.OrderedByMemberId,
                normalizedOrder.OrderedByName,
                isEquipmentRental ? "장비대여 결제취소" : "상품 현금결제 취소",
                BuildProductDetail(normalizedOrder),
                ResolveUtc(normalizedOrder.CanceledAtUtc, persistedUtc),
                originChannel,
                drawerKind,
                "product-order",
                normalizedOrder.OrderId,
                sourceEventId,
                normalizedOrder.CashReceivedAmount,
                normalizedOrder.ChangeAmount,
                lineItems,
                persistedUtc));
        }

        // Negative deposits are clamped to zero, so a refund entry needs a positive deposit and
        // the refunded flag on an equipment rental.
        var depositRefundAmount = Math.Max(0, normalizedOrder.EquipmentRentalDepositAmount);
        if (isEquipmentRental
            && normalizedOrder.EquipmentRentalDepositRefunded
            && depositRefundAmount > 0)
        {
            // A single line item for the deposit. A blank equipment name is replaced by a fixed
            // label.
            IReadOnlyList<CashVaultLineItemSnapshot> depositRefundLineItems =
            [
                new CashVaultLineItemSnapshot(
                    normalizedOrder.EquipmentRentalEquipmentId,
                    string.IsNullOrWhiteSpace(normalizedOrder.EquipmentRentalEquipmentName)
                        ? "장비대여 보증금"
                        : normalizedOrder.EquipmentRentalEquipmentName,
                    1,
                    depositRefundAmount,
                    "보증금 반환"),
            ];
            // The refund is always booked as cash, with received equal to the deposit and no
            // change. Its related kind is "equipment-rental" and its source id differs from the
            // order's cancel id, so both can coexist.
            entries.Add(CreateEntry(
                "equipment-rental:" + normalizedOrder.OrderId + ":deposit-refund",
                "product-payment-cancel",
                "cash-out",
                depositRefundAmount,
                "현금",
                normalizedOrder.SeatLabel,
                normalizedOrder.OrderedByMemberId,
                normalizedOrder.OrderedByName,
                "장비대여 보증금 반환",
                BuildProductDetail(normalizedOrder),
                ResolveUtc(normalizedOrder.EquipmentRentalDepositRefundedAtUtc, persistedUtc),
                originChannel,
                drawerKind,
                "equipment-rental",
                normalizedOrder.OrderId,
                sourceEventId,
                depositRefundAmount,
                0,
                depositRefundLineItems,
                persistedUtc));
        }

        return entries;
    }

    /// <summary>
    /// Returns a sale entry and/or a cancel entry for one time coupon. The cancel entry does not
    /// depend on the sale entry being produced.
    /// </summary>
    public static IReadOnlyList<CashVaultEntrySnapshot> BuildForTimeCoupon(
        TimeCouponSnapshot coupon,
        DateTime persistedAtUtc,
        bool allowPersistedPurchaseTime = false)
    {
        var cashAmount = CalculateCashAmount(
            coupon.Price,
            coupon.PaymentMethod,
            coupon.CashReceivedAmount);
        // Coupons without an id, and coupons whose method, plan name or note carry the
        // management-transfer marker, are skipped even when they were paid in cash.
        if (cashAmount <= 0 || String.IsNullOrWhiteSpace(coupon.CouponId) || IsImportedManagementCoupon(coupon))
        {
            return [];
        }

        var persistedUtc = NormalizeUtc(persistedAtUtc);
        // Kiosk detection looks only at the note and seat number, not at an origin-channel field.
        var isKioskPurchase = ContainsKioskToken(coupon.Note, coupon.SeatNumber);
        var originChannel = isKioskPurchase ? "kiosk" : "counter";
        var drawerKind = isKioskPurchase ? "kiosk-cashbox" : "counter-drawer";
        var isGuest = string.Equals(coupon.OwnerType, "Guest", StringComparison.OrdinalIgnoreCase);
        var eventKind = isGuest ? "counter-guest-time-sale" : "counter-member-time-sale";
        var relatedEntityKind = isGuest ? "guest-time-coupon" : "time-coupon";
        var sourceEventId = "time-coupon:" + coupon.CouponId + ":cash-sale";
        var detail = BuildTimeCouponDetail(coupon);
        // Guests get the fixed prefix before their owner id in the display name, while MemberId
        // keeps the raw owner id.
        var pcNumber = String.IsNullOrWhiteSpace(coupon.SeatNumber) ? "-" : coupon.SeatNumber;
        var owner = isGuest ? "비회원 " + coupon.OwnerId : coupon.OwnerId;
        // One line item: the plan at its price with the granted minutes as the note, e.g. 1500
        // minutes becomes "1,500" followed by the minutes unit.
        IReadOnlyList<CashVaultLineItemSnapshot> lineItems =
        [
            new CashVaultLineItemSnapshot(
                coupon.PlanId,
                coupon.PlanName,
                1,
                Math.Max(0, coupon.Price),
                Math.Max(0, coupon.GrantedMinutes).ToString("N0", CultureInfo.InvariantCulture) + "분"),
        ];

        var entries = new List<CashVaultEntrySnapshot>();
        // Without allowPersistedPurchaseTime, an unparsable PurchasedAtLocal means no sale entry
        // at all, while a cancel entry may still follow.
        if (TryResolvePurchasedAtUtc(
            coupon.PurchasedAtLocal,
            persistedUtc,
            allowPersistedPurchaseTime,
            out var occurredAtUtc))
        {
            entries.Add(CreateEntry(
                sourceEventId,
                eventKind,
                "cash-in",
                cashAmount,
                coupon.PaymentMethod,
                pcNumber,
                coupon.OwnerId,
                owner,
                isGuest ? "비회원 시간판매" : "회원 시간판매",
                detail,
                occurredAtUtc,
                originChannel,
                drawerKind,
                relatedEntityKind,
                coupon.CouponId,
                string.Empty,
                coupon.CashReceivedAmount,
                0,
                lineItems,
                persistedUtc));
        }

        // A cancel is recognised by the flag or by any non-blank cancel timestamp. The cancel time
        // falls back to the persisted time if that timestamp does not parse.
        if (coupon.IsPaymentCanceled || !String.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc))
        {
            entries.Add(CreateEntry(
                "time-coupon:" + coupon.CouponId + ":cash-cancel",
                "product-payment-cancel",
                "cash-out",
                cashAmount,
                coupon.PaymentMethod,
                pcNumber,
                coupon.OwnerId,
                owner,
                "시간 현금결제 취소",
                detail,
                ResolveUtc(coupon.PaymentCanceledAtUtc, persistedUtc),
                originChannel,
                drawerKind,
                relatedEntityKind,
                coupon.CouponId,
                sourceEventId,
                coupon.CashReceivedAmount,
                0,
                lineItems,
                persistedUtc));
        }

        return entries;
    }

    /// <summary>
    /// Returns null unless the log is a counter mileage log with a positive amount and an id. By
    /// default the title or detail must also carry both a withdrawal word and a mileage word.
    /// </summary>
    public static CashVaultEntrySnapshot? BuildForMileageWithdrawal(OperationLogSnapshot log, bool requireWithdrawalMarker = true)
    {
        if (!string.Equals(log.LogKind, "mileage", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(log.Source, "counter", StringComparison.OrdinalIgnoreCase)
            || Math.Max(0, log.Amount) <= 0
            || String.IsNullOrWhiteSpace(log.LogId)
            || (requireWithdrawalMarker && !ContainsWithdrawalMarker(log)))
        {
            return null;
        }

        // A missing or unparsable creation time falls back to the current clock, so the entry's
        // time varies between calls. The same value is also used as the recorded time.
        var occurredAtUtc = ResolveUtc(log.CreatedAtUtc, DateTime.UtcNow);
        return CreateEntry(
            "mileage:" + log.LogId + ":cash-out",
            "mileage-withdraw",
            "cash-out",
            Math.Max(0, log.Amount),
            "현금",
            log.PcNumber,
            log.MemberId,
            log.MemberName,
            String.IsNullOrWhiteSpace(log.Title) ? "마일리지 출금" : log.Title,
            log.Detail,
            occurredAtUtc,
            "counter",
            "counter-drawer",
            "mileage-log",
            log.LogId,
            string.Empty,
            0,
            0,
            [],
            occurredAtUtc);
    }

    /// <summary>
    /// Reconciles an existing entry with one submitted for the same event. A non-placeholder
    /// existing entry wins entirely, apart from gaining cashier identity when it has none. A
    /// placeholder is overlaid field by field. Amount, entry kind, source kind, source event id and
    /// occurred time always stay those of the existing entry.
    /// </summary>
    public static CashVaultEntrySnapshot MergeAuthoritativeWithSubmitted(
        CashVaultEntrySnapshot existing,
        CashVaultEntrySnapshot submitted)
    {
        var authoritative = CashVaultDefaults.NormalizeEntry(existing);
        var candidate = CashVaultDefaults.NormalizeEntry(submitted);
        var authoritativeIsPlaceholder = IsAuthoritativePlaceholder(authoritative);
        var hasCashierIdentity = !String.IsNullOrWhiteSpace(authoritative.CashierShiftId)
            || !String.IsNullOrWhiteSpace(authoritative.CashierStaffName);
        var candidateCanCreateCashierIdentity = !String.IsNullOrWhiteSpace(candidate.CashierShiftId)
            || !String.IsNullOrWhiteSpace(candidate.CashierStaffName);
        // Cashier identity is adopted only when the existing entry has neither shift id nor staff
        // name and the submitted one has at least one.
        var acceptsCashierIdentity = !hasCashierIdentity && candidateCanCreateCashierIdentity;
        if (!authoritativeIsPlaceholder)
        {
            if (!acceptsCashierIdentity)
            {
                return authoritative;
            }

            return CashVaultDefaults.NormalizeEntry(authoritative with
            {
                CashierShiftId = candidate.CashierShiftId,
                CashierStaffName = candidate.CashierStaffName,
            });
        }

        // Taking the submitted id and creation time only together with cashier identity ties a
        // placeholder to the submitted entry once a cashier claims it.
        var createdAtUtc = authoritativeIsPlaceholder && acceptsCashierIdentity
            ? candidate.CreatedAtUtc
            : authoritative.CreatedAtUtc;
        return CashVaultDefaults.NormalizeEntry(authoritative with
        {
            EntryId = authoritativeIsPlaceholder && acceptsCashierIdentity
                ? candidate.EntryId
                : authoritative.EntryId,
            CashierShiftId = acceptsCashierIdentity
                ? candidate.CashierShiftId
                : authoritative.CashierShiftId,
            CashierStaffName = acceptsCashierIdentity
                ? candidate.CashierStaffName
                : authoritative.CashierStaffName,
            CreatedAtUtc = createdAtUtc,
            RecordedAtUtc = ChooseText(candidate.RecordedAtUtc, authoritative.RecordedAtUtc),
            Title = ChooseText(candidate.Title, authoritative.Title),
            Detail = ChooseText(candidate.Detail, authoritative.Detail),
            PcNumber = ChooseIdentifier(candidate.PcNumber, authoritative.PcNumber),
            MemberId = ChooseIdentifier(candidate.MemberId, authoritative.MemberId),
            MemberName = ChooseText(candidate.MemberName, authoritative.MemberName),
            PaymentMethod = ChooseText(authoritative.PaymentMethod, candidate.PaymentMethod),
            OriginChannel = string.Equals(authoritative.OriginChannel, "unknown", StringComparison.OrdinalIgnoreCase)
                ? candidate.OriginChannel
                : authoritative.OriginChannel,
            DrawerKind = authoritative.DrawerKind,
            RelatedEntityKind = ChooseIdentifier(authoritative.RelatedEntityKind, candidate.RelatedEntityKind),
            RelatedEntityId = ChooseIdentifier(authoritative.RelatedEntityId, candidate.RelatedEntityId),
            ReversalOfSourceEventId = ChooseIdentifier(authoritative.ReversalOfSourceEventId, candidate.ReversalOfSourceEventId),
            CashReceivedAmount = candidate.CashReceivedAmount > 0 ? candidate.CashReceivedAmount : authoritative.CashReceivedAmount,
            ChangeAmount = candidate.ChangeAmount > 0 ? candidate.ChangeAmount : authoritative.ChangeAmount,
            LineItems = candidate.LineItems.Count > 0 ? candidate.LineItems : authoritative.LineItems,
        });
    }

    /// <summary>
    /// Null ids are treated as empty and so are not placeholders. The prefix match ignores case.
    /// </summary>
    public static bool IsAuthoritativePlaceholder(CashVaultEntrySnapshot entry)
    {
        return (entry.EntryId ?? string.Empty).StartsWith(AuthoritativeEntryIdPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Check order matters. Service and mileage-only payments are zero even with cash received. A
    /// positive received amount wins next, capped at the total. Only then do method words decide.
    /// Example with total 5000: received 7000 gives 5000. Mixed with received 3000 gives 3000. Card
    /// with nothing received gives 0. A blank or cash method with nothing received gives 5000. Any
    /// unrecognised method gives 0.
    /// </summary>
    public static int CalculateCashAmount(int totalAmount, string paymentMethod, int? cashReceivedAmount)
    {
        if (IsServicePayment(paymentMethod))
        {
            return 0;
        }

        var normalizedTotal = Math.Max(0, totalAmount);
        if (normalizedTotal <= 0 || IsMileageOnlyPayment(paymentMethod))
        {
            return 0;
        }

        if (cashReceivedAmount.HasValue && cashReceivedAmount.Value > 0)
        {
            return Math.Clamp(cashReceivedAmount.Value, 0, normalizedTotal);
        }

        // Without a received amount, a mixed or non-cash method yields no drawer cash. This test
        // precedes the cash test, so a method naming both card and cash gives 0.
        if (IsMixedPayment(paymentMethod)
            || IsAccountTransferPayment(paymentMethod)
            || IsCardPayment(paymentMethod)
            || IsNonCashPayPayment(paymentMethod))
        {
            return 0;
        }

        return IsCashPayment(paymentMethod) ? normalizedTotal : 0;
    }

    /// <summary>
    /// Central factory for every built entry. The id is the prefix plus sourceEventId. Amounts
    /// below zero become zero, and a blank PC number or member id becomes "-". Both timestamps are
    /// converted to UTC and written in the round-trip "O" format. The result then goes through
    /// CashVaultDefaults.NormalizeEntry.
    /// </summary>
    private static CashVaultEntrySnapshot CreateEntry(
        string sourceEventId,
        string sourceKind,
        string entryKind,
        int amount,
        string paymentMethod,
        string pcNumber,
        string memberId,
        string memberName,
        string title,
        string detail,
        DateTime occurredAtUtc,
        string originChannel,
        string drawerKind,
        string relatedEntityKind,
        string relatedEntityId,
        string reversalOfSourceEventId,
        int? cashReceivedAmount,
        int? changeAmount,
        IReadOnlyList<CashVaultLineItemSnapshot> lineItems,
        DateTime recordedAtUtc)
    {
        return CashVaultDefaults.NormalizeEntry(new CashVaultEntrySnapshot(
            AuthoritativeEntryIdPrefix + sourceEventId,
            sourceEventId,
            sourceKind,
            entryKind,
            Math.Max(0, amount),
            paymentMethod ?? string.Empty,
            String.IsNullOrWhiteSpace(pcNumber) ? "-" : pcNumber,
            String.IsNullOrWhiteSpace(memberId) ? "-" : memberId,
            memberName ?? string.Empty,
            title,
            detail,
            NormalizeUtc(occurredAtUtc).ToString("O", CultureInfo.InvariantCulture))
        {
            OriginChannel = originChannel,
            DrawerKind = drawerKind,
            RelatedEntityKind = relatedEntityKind,
            RelatedEntityId = relatedEntityId,
            ReversalOfSourceEventId = reversalOfSourceEventId,
            RecordedAtUtc = NormalizeUtc(recordedAtUtc).ToString("O", CultureInfo.InvariantCulture),
            CashReceivedAmount = Math.Max(0, cashReceivedAmount ?? 0),
            ChangeAmount = Math.Max(0, changeAmount ?? 0),
            LineItems = lineItems,
        });
    }

    /// <summary>
    /// Lines with zero or negative quantity are dropped. A null Items list is treated as empty.
    /// </summary>
    private static IReadOnlyList<CashVaultLineItemSnapshot> BuildProductLineItems(ProductOrderRecordSnapshot order)
    {
        var lineItems = (order.Items ?? [])
            .Where(item => item.Quantity > 0)
            .Select(item => new CashVaultLineItemSnapshot(
                item.ProductId,
                item.ProductName,
                item.Quantity,
                item.UnitPrice,
                item.OptionSummary))
            .ToList();
        // An equipment rental with no item lines gets one synthetic line priced at the order
        // total. Its note shows deposit and fee with thousands separators, e.g. 10000 becomes
        // "10,000".
        if (lineItems.Count == 0
            && string.Equals(order.OrderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase))
        {
            lineItems.Add(new CashVaultLineItemSnapshot(
                order.EquipmentRentalEquipmentId,
                string.IsNullOrWhiteSpace(order.EquipmentRentalEquipmentName)
                    ? "장비대여"
                    : order.EquipmentRentalEquipmentName,
                1,
                Math.Max(0, order.TotalAmount),
                $"보증금 {Math.Max(0, order.EquipmentRentalDepositAmount).ToString("N0", CultureInfo.InvariantCulture)} / " +
                $"대여료 {Math.Max(0, order.EquipmentRentalFeeAmount).ToString("N0", CultureInfo.InvariantCulture)}"));
        }

        return lineItems;
    }

    /// <summary>
    /// Produces e.g. "Coffee x2, Ramen x1 / cash". With no positive-quantity items it falls back to
    /// the order kind and payment method.
    /// </summary>
    private static string BuildProductDetail(ProductOrderRecordSnapshot order)
    {
        var lineNames = string.Join(
            ", ",
            (order.Items ?? [])
                .Where(item => item.Quantity > 0)
                .Select(item => item.ProductName + " x" + item.Quantity.ToString(CultureInfo.InvariantCulture)));
        return String.IsNullOrWhiteSpace(lineNames)
            ? order.OrderKind + " / " + order.PaymentMethod
            : lineNames + " / " + order.PaymentMethod;
    }

    private static string BuildTimeCouponDetail(TimeCouponSnapshot coupon)
    {
        return coupon.PlanName + " / " + Math.Max(0, coupon.GrantedMinutes).ToString("N0", CultureInfo.InvariantCulture) + "분 / " + coupon.PaymentMethod;
    }

    private static bool IsSupportedProductOrderKind(string orderKind)
    {
        var normalized = (orderKind ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(normalized)
            || string.Equals(normalized, "product", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "time-charge", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "parking-registration", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "parking-fee", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "equipment-rental", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "paid-printer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The paid-printer kind wins over channel. Any channel other than counter, kiosk included,
    /// maps to the customer-PC source kind.
    /// </summary>
    private static string ResolveProductSaleSourceKind(ProductOrderRecordSnapshot order, string originChannel)
    {
        if (string.Equals(order.OrderKind, "paid-printer", StringComparison.OrdinalIgnoreCase))
        {
            return "paid-printer-sale";
        }

        return string.Equals(originChannel, "counter", StringComparison.OrdinalIgnoreCase)
            ? "counter-product-sale"
            : "customer-pc-product-order";
    }

    /// <summary>
    /// Priority: kiosk, then an explicit counter or customer-pc origin, then a counter customer
    /// type or the counter seat label. Anything else is treated as customer-pc.
    /// </summary>
    private static string ResolveProductOriginChannel(ProductOrderRecordSnapshot order, bool isKiosk)
    {
        if (isKiosk)
        {
            return "kiosk";
        }

        var normalizedOriginChannel = ProductOrderOriginChannels.Normalize(order.OriginChannel);
        if (string.Equals(normalizedOriginChannel, "counter", StringComparison.OrdinalIgnoreCase))
        {
            return "counter";
        }

        if (string.Equals(normalizedOriginChannel, "customer-pc", StringComparison.OrdinalIgnoreCase))
        {
            return "customer-pc";
        }

        return string.Equals(order.OrderedByCustomerType, "counter", StringComparison.OrdinalIgnoreCase)
            || string.Equals(order.SeatLabel, "카운터", StringComparison.OrdinalIgnoreCase)
                ? "counter"
                : "customer-pc";
    }

    private static bool IsKioskProductOrder(ProductOrderRecordSnapshot order)
    {
        return string.Equals(ProductOrderOriginChannels.Normalize(order.OriginChannel), "kiosk", StringComparison.OrdinalIgnoreCase)
            || ContainsKioskToken(order.SeatLabel, order.OrderedByName, order.OrderedByCustomerType);
    }

    /// <summary>
    /// Blank values are skipped before joining, and the check is a case-insensitive substring match
    /// on the listed words, so a kiosk word anywhere in any field counts.
    /// </summary>
    private static bool ContainsKioskToken(params string[] values)
    {
        var text = string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
        return text.Contains("kiosk", StringComparison.OrdinalIgnoreCase)
            || text.Contains("키오스크", StringComparison.OrdinalIgnoreCase)
            || text.Contains("キオスク", StringComparison.OrdinalIgnoreCase)
            || text.Contains("自助机", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsImportedManagementCoupon(TimeCouponSnapshot coupon)
    {
        return (coupon.PaymentMethod + " " + coupon.PlanName + " " + coupon.Note)
            .Contains("관리프로그램 시간 이전", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both a withdrawal word and a mileage word must appear somewhere in title plus detail. They
    /// may appear in different fields.
    /// </summary>
    private static bool ContainsWithdrawalMarker(OperationLogSnapshot log)
    {
        var text = log.Title + " " + log.Detail;
        var hasWithdrawalMarker = text.Contains("출금", StringComparison.OrdinalIgnoreCase)
            || text.Contains("withdraw", StringComparison.OrdinalIgnoreCase);
        var hasMileageMarker = text.Contains("마일리지", StringComparison.OrdinalIgnoreCase)
            || text.Contains("mileage", StringComparison.OrdinalIgnoreCase);
        return hasWithdrawalMarker && hasMileageMarker;
    }

    /// <summary>
    /// A parsable completion time always wins. A selling equipment rental uses the persistence time
    /// when allowed, otherwise its ordered time, then the fallback. Every other order, prepaid or
    /// not, uses its ordered time, then the fallback.
    /// </summary>
    private static DateTime ResolveProductSaleOccurredAtUtc(
        ProductOrderRecordSnapshot order,
        DateTime fallbackUtc,
        bool allowEquipmentSellingPersistenceTime)
    {
        if (TryParseUtc(order.CompletedAtUtc, out var completedAtUtc))
        {
            return completedAtUtc;
        }

        if (string.Equals(order.OrderKind, "equipment-rental", StringComparison.OrdinalIgnoreCase)
            && string.Equals(order.Status, "selling", StringComparison.OrdinalIgnoreCase))
        {
            return allowEquipmentSellingPersistenceTime
                ? fallbackUtc
                : TryParseUtc(order.OrderedAtUtc, out var rentalOrderedAtUtc)
                    ? rentalOrderedAtUtc
                    : fallbackUtc;
        }

        return order.IsPrepaid && TryParseUtc(order.OrderedAtUtc, out var orderedAtUtc)
            ? orderedAtUtc
            : TryParseUtc(order.OrderedAtUtc, out var legacyOrderedAtUtc)
                ? legacyOrderedAtUtc
                : fallbackUtc;
    }

    /// <summary>
    /// With allowPersistedPurchaseTime the stored text is ignored. Otherwise the text is read as
    /// machine-local time, and false means the caller must omit the sale entry.
    /// </summary>
    private static bool TryResolvePurchasedAtUtc(
        string purchasedAtLocal,
        DateTime fallbackUtc,
        bool allowPersistedPurchaseTime,
        out DateTime purchasedAtUtc)
    {
        if (allowPersistedPurchaseTime)
        {
            purchasedAtUtc = NormalizeUtc(fallbackUtc);
            return true;
        }

        if (!DateTime.TryParse(
            purchasedAtLocal,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out var parsedLocal))
        {
            purchasedAtUtc = default;
            return false;
        }

        // UTC-marked text is shifted to local time first, and text without a zone is assumed
        // local, so both then convert uniformly to UTC.
        var localTime = parsedLocal.Kind switch
        {
            DateTimeKind.Utc => parsedLocal.ToLocalTime(),
            DateTimeKind.Local => parsedLocal,
            _ => DateTime.SpecifyKind(parsedLocal, DateTimeKind.Local),
        };
        purchasedAtUtc = localTime.ToUniversalTime();
        return true;
    }

    private static DateTime ResolveUtc(string? value, DateTime fallbackUtc)
    {
        return TryParseUtc(value, out var parsed) ? parsed : NormalizeUtc(fallbackUtc);
    }

    /// <summary>
    /// RoundtripKind keeps a "Z" or offset from the text. Text without zone information stays
    /// Unspecified and NormalizeUtc then treats it as UTC, unlike TryResolvePurchasedAtUtc, which
    /// assumes local time.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTime parsedUtc)
    {
        if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            parsedUtc = default;
            return false;
        }

        parsedUtc = NormalizeUtc(parsed);
        return true;
    }

    /// <summary>
    /// Unspecified values are labelled UTC without shifting the clock reading. Local values are
    /// converted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
    }

    private static bool IsAccountTransferPayment(string paymentMethod)
    {
        var compact = Compact(paymentMethod);
        return compact.Contains("계좌", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("무통장", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("이체", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("bank", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("account", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("transfer", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCardPayment(string paymentMethod)
    {
        // A method counts as card if the VAN helper requires authorisation or the compacted text
        // contains a card word.
        return VanPaymentMethods.RequiresVanAuthorization(paymentMethod)
            || Compact(paymentMethod).Contains("카드", StringComparison.OrdinalIgnoreCase)
            || Compact(paymentMethod).Contains("card", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMixedPayment(string paymentMethod)
    {
        var compact = Compact(paymentMethod);
        return compact.Contains("복합", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("mixed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A mixed method mentioning mileage is not mileage-only, so it can still carry cash.
    /// </summary>
    private static bool IsMileageOnlyPayment(string paymentMethod)
    {
        var compact = Compact(paymentMethod);
        return !IsMixedPayment(paymentMethod)
            && (compact.Contains("마일리지", StringComparison.OrdinalIgnoreCase)
                || compact.Contains("mileage", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsServicePayment(string paymentMethod)
    {
        var compact = Compact(paymentMethod);
        return compact.Contains("서비스", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("service", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank method counts as cash, so orders with no recorded method are treated as paid in
    /// cash.
    /// </summary>
    private static bool IsCashPayment(string paymentMethod)
    {
        var compact = Compact(paymentMethod);
        return string.IsNullOrWhiteSpace(compact)
            || compact.Contains("현금", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("cash", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches "pay" anywhere, ignoring case, so any method text containing that substring is
    /// treated as non-cash.
    /// </summary>
    private static bool IsNonCashPayPayment(string paymentMethod)
    {
        var compact = Compact(paymentMethod);
        return compact.Contains("페이", StringComparison.OrdinalIgnoreCase)
            || compact.Contains("pay", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes ordinary spaces only, so keyword checks match spaced variants of the same word.
    /// </summary>
    private static string Compact(string? value)
    {
        return (value ?? string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
    }

    private static string ChooseText(string? preferred, string? fallback)
    {
        return string.IsNullOrWhiteSpace(preferred) ? fallback ?? string.Empty : preferred;
    }

    /// <summary>
    /// Unlike ChooseText, this also treats "-" as missing, because CreateEntry writes "-" for blank
    /// PC numbers and member ids.
    /// </summary>
    private static string ChooseIdentifier(string? preferred, string? fallback)
    {
        return !string.IsNullOrWhiteSpace(preferred) && !string.Equals(preferred, "-", StringComparison.Ordinal)
            ? preferred
            : fallback ?? string.Empty;
    }
}
