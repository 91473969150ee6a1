/*
 * Normalizes kiosk cash-device events, purchase events and event queries into bounded values, and
 * decides which normalized events may be stored. NormalizeEvent is the central step.
 * CreatePurchaseEvent builds a payment snapshot with a deterministic id from CreatePurchaseEventId
 * and runs it through NormalizeEvent. IsPersistableEvent then checks the shape NormalizeEvent
 * produces. Event and query timestamps all pass through NormalizeTimestamp, which rewrites
 * parseable text as a UTC round-trip string and otherwise returns the caller's fallback.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Constants, normalization and persistence rules for KIOSK cash devices.
/// </summary>
public static class KioskCashDeviceDefaults
{
    public const int MaxIdLength = 160;
    public const int MaxKioskIdLength = 80;
    public const int MaxOperatorNameLength = 120;
    public const int MaxNoteLength = 500;
    public const int MaxPaymentIdLength = MaxIdLength;
    public const int MaxBillAmount = 1_000_000;
    public const int MaxCountMagnitude = 100_000;
    public const int MaxAdjustmentLineCount = 20;
    public const int MaxEventsPerSync = 500;

    public static KioskCashEventSnapshot NormalizeEvent(KioskCashEventSnapshot snapshot)
    {
        // The fallback argument is a fresh GUID in "N" form, and it is generated on every call,
        // even when the snapshot already carries an id.
        string eventId = InputSecurity.NormalizeIdentifier(snapshot.EventId, MaxIdLength, Guid.NewGuid().ToString("N"));
        string kioskId = InputSecurity.NormalizeIdentifier(snapshot.KioskId, MaxKioskIdLength);
        string deviceKind = KioskCashDeviceKinds.Normalize(snapshot.DeviceKind);
        string eventKind = KioskCashEventKinds.Normalize(snapshot.EventKind);
        int billAmount = Math.Clamp(snapshot.BillAmount, 0, MaxBillAmount);
        int countDelta = Math.Clamp(snapshot.CountDelta, -MaxCountMagnitude, MaxCountMagnitude);
        bool isPayment = KioskCashEventKinds.IsPurchaseKind(eventKind);
        int purchaseAmount = isPayment ? Math.Max(0, snapshot.PurchaseAmount) : 0;
        int cashReceivedAmount = isPayment ? Math.Max(0, snapshot.CashReceivedAmount) : 0;
        // Expected change is capped at the cash received. For example, 5000 received with 7000
        // expected change yields 5000, and a negative value yields 0.
        int expectedChangeAmount = isPayment ? Math.Clamp(snapshot.ExpectedChangeAmount, 0, cashReceivedAmount) : 0;
        // Purchase events move no bills, so the device kind is forced to "payment" and the bill
        // fields are zeroed. This matches what IsPersistableEvent requires for purchase kinds.
        if (isPayment)
        {
            deviceKind = "payment";
            billAmount = 0;
            countDelta = 0;
        }

        // AmountDelta is multiplied in long and clamped because 1,000,000 × 100,000 overflows int,
        // so that case becomes int.MaxValue. Correlation fields are always reset. An unparseable
        // RecordedAtUtc becomes empty, while CreatedAtUtc falls back to the current time.
        return snapshot with
        {
            EventId = eventId,
            KioskId = kioskId,
            DeviceKind = deviceKind,
            EventKind = eventKind,
            BillAmount = billAmount,
            CountDelta = countDelta,
            AmountDelta = (int)Math.Clamp((long)billAmount * countDelta, int.MinValue, int.MaxValue),
            CreatedAtUtc = NormalizeTimestamp(snapshot.CreatedAtUtc, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)),
            Source = KioskCashEventSources.Normalize(snapshot.Source),
            OperatorName = InputSecurity.NormalizePlainText(snapshot.OperatorName, MaxOperatorNameLength),
            Note = InputSecurity.NormalizePlainText(snapshot.Note, MaxNoteLength),
            PaymentId = InputSecurity.NormalizeIdentifier(snapshot.PaymentId, MaxPaymentIdLength),
            PurchaseAmount = purchaseAmount,
            CashReceivedAmount = cashReceivedAmount,
            ExpectedChangeAmount = expectedChangeAmount,
            CorrelatedCashInAmount = 0,
            CorrelatedCashOutAmount = 0,
            HasCorrelatedCashIn = false,
            HasCorrelatedCashOut = false,
            RecordedAtUtc = NormalizeTimestamp(snapshot.RecordedAtUtc, string.Empty)
        };
    }

    /// <summary>
    /// Expects an already normalized snapshot. Purchase and bill events are held to opposite rules,
    /// so each snapshot must match exactly one shape.
    /// </summary>
    public static bool IsPersistableEvent(KioskCashEventSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot.EventId)
            || string.IsNullOrWhiteSpace(snapshot.KioskId)
            || string.IsNullOrWhiteSpace(snapshot.EventKind))
        {
            return false;
        }

        if (KioskCashEventKinds.IsPurchaseKind(snapshot.EventKind))
        {
            return string.Equals(snapshot.DeviceKind, "payment", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(snapshot.PaymentId)
                && snapshot.PurchaseAmount > 0
                && snapshot.CashReceivedAmount > 0
                && snapshot.BillAmount == 0
                && snapshot.CountDelta == 0
                && snapshot.AmountDelta == 0;
        }

        // A non-purchase event counts only if it has a real bill movement: a positive denomination
        // and a nonzero count on a non-payment device.
        return !string.Equals(snapshot.DeviceKind, "payment", StringComparison.OrdinalIgnoreCase)
            && snapshot.BillAmount > 0
            && snapshot.CountDelta != 0;
    }

    /// <summary>
    /// Because the event id is derived from the kind and the payment id, reporting the same payment
    /// again with the same kind yields the same event id.
    /// </summary>
    public static KioskCashEventSnapshot CreatePurchaseEvent(
        string kioskId,
        string eventKind,
        string paymentId,
        int purchaseAmount,
        int cashReceivedAmount,
        int expectedChangeAmount,
        string note,
        string createdAtUtc)
    {
        string normalizedEventKind = KioskCashEventKinds.Normalize(eventKind);
        string normalizedPaymentId = InputSecurity.NormalizeIdentifier(paymentId, MaxPaymentIdLength);
        return NormalizeEvent(new KioskCashEventSnapshot(
            CreatePurchaseEventId(normalizedEventKind, normalizedPaymentId),
            kioskId,
            "payment",
            normalizedEventKind,
            0,
            0,
            createdAtUtc)
        {
            Source = "device",
            Note = note,
            PaymentId = normalizedPaymentId,
            PurchaseAmount = purchaseAmount,
            CashReceivedAmount = cashReceivedAmount,
            ExpectedChangeAmount = expectedChangeAmount
        });
    }

    /// <summary>
    /// Returns empty for non-purchase kinds or a blank payment id, and NormalizeEvent then replaces
    /// that empty id with a GUID. The newline separator keeps the kind and the payment id from
    /// running together before hashing. The result looks like "purchase:&lt;kind&gt;:" followed by
    /// 64 lowercase hex characters.
    /// </summary>
    public static string CreatePurchaseEventId(string eventKind, string paymentId)
    {
        string normalizedEventKind = KioskCashEventKinds.Normalize(eventKind);
        string normalizedPaymentId = InputSecurity.NormalizeIdentifier(paymentId, MaxPaymentIdLength);
        if (!KioskCashEventKinds.IsPurchaseKind(normalizedEventKind)
            || string.IsNullOrWhiteSpace(normalizedPaymentId))
        {
            return string.Empty;
        }

        byte[] buffer = SHA256.HashData(Encoding.UTF8.GetBytes(
            normalizedEventKind + "\n" + normalizedPaymentId));
        return "purchase:" + normalizedEventKind + ":" + Convert.ToHexString(buffer).ToLowerInvariant();
    }

    public static KioskCashEventQueryRequest NormalizeQuery(KioskCashEventQueryRequest request)
    {
        // Unparseable bounds default to a window from 30 days before now to 1 day after. An
        // unknown device kind clears that filter. Page is at least 1. A zero or negative page size
        // becomes 50, and other values are clamped to 1–200, so 500 becomes 200.
        var normalized = request with
        {
            KioskId = InputSecurity.NormalizeIdentifier(request.KioskId, MaxKioskIdLength),
            StartAtUtc = NormalizeTimestamp(request.StartAtUtc, DateTime.UtcNow.AddDays(-30).ToString("O", CultureInfo.InvariantCulture)),
            EndAtUtc = NormalizeTimestamp(request.EndAtUtc, DateTime.UtcNow.AddDays(1).ToString("O", CultureInfo.InvariantCulture)),
            DeviceKind = KioskCashDeviceKinds.IsKnown(request.DeviceKind)
                ? KioskCashDeviceKinds.Normalize(request.DeviceKind)
                : string.Empty,
            EventKind = KioskCashEventKinds.Normalize(request.EventKind),
            Page = Math.Max(1, request.Page),
            PageSize = Math.Clamp(request.PageSize <= 0 ? 50 : request.PageSize, 1, 200),
            SearchText = InputSecurity.NormalizePlainText(request.SearchText, 200)
        };
        return normalized;
    }

    public static string NormalizeTimestamp(string value, string fallback)
    {
        // RoundtripKind keeps "Z" as UTC and converts offsets. Text with no zone parses as
        // Unspecified, and ToUniversalTime treats that as local time.
        if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime parsed))
        {
            return fallback;
        }

        return parsed.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }
}
