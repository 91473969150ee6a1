/*
 * Decides whether a kiosk may cancel a guest's or member's time-coupon payment, builds the voided
 * and restored coupon records for that cancel, and supplies the kiosk's status messages. A failure
 * tracker counts wrong-credential attempts per guest number and across the whole store, and
 * evictions and pruning keep that state bounded. A separate policy turns the process's private
 * memory size and kiosk activity into a collect, wait or restart decision. The refund helpers
 * share their rules: both coupon evaluators reuse the unused-coupon and payment-method checks. The
 * guard policy only returns decisions and takes no action itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

public static class KioskGuestRefundPolicy
{
    public static bool IsCashPayment(string paymentMethod) =>
        string.Equals((paymentMethod ?? string.Empty).Trim(), "현금", StringComparison.Ordinal);

    /// <summary>
    /// Price and label are checked first, so a zero or negative price or a blank method is never
    /// refundable. An exact cash label passes next. Any other label is refused if it contains one
    /// of the listed keywords, so a combined method that merely mentions cash still fails.
    /// </summary>
    public static bool IsKioskRefundablePayment(string paymentMethod, int price)
    {
        var normalized = (paymentMethod ?? string.Empty).Trim();
        if (price <= 0 || normalized.Length == 0)
        {
            return false;
        }

        if (IsCashPayment(normalized))
        {
            return true;
        }

        return !normalized.Contains("현금", StringComparison.Ordinal)
            && !normalized.Contains("계좌", StringComparison.Ordinal)
            && !normalized.Contains("이체", StringComparison.Ordinal)
            && !normalized.Contains("복합", StringComparison.Ordinal)
            && !normalized.Contains("마일리지", StringComparison.Ordinal)
            && !normalized.Contains("무료", StringComparison.Ordinal)
            && !normalized.Contains("쿠폰", StringComparison.Ordinal);
    }

    /// <summary>
    /// A coupon counts as unused only when every usage and void field is zero or less, nothing has
    /// been taken from the granted minutes, and no last-use time is set.
    /// </summary>
    public static bool IsUnused(TimeCouponSnapshot coupon) =>
        coupon.UsedMinutes <= 0 &&
        coupon.UsedAmount <= 0 &&
        coupon.RemainingMinutes >= coupon.GrantedMinutes &&
        coupon.VoidedMinutes <= 0 &&
        coupon.VoidedAmount <= 0 &&
        string.IsNullOrWhiteSpace(coupon.LastUsedAtLocal);

    /// <summary>
    /// Uncanceled coupons are sorted by purchase text, newest first by ordinal comparison, and
    /// latestPaid receives the first one. The checks run in a fixed order and the first match wins.
    /// Two paid coupons return "multiple" even when the seat is also occupied, and a reservation by
    /// someone else is reported only once every other check has passed.
    /// </summary>
    public static string EvaluateCoupons(
        IEnumerable<TimeCouponSnapshot> ownerCoupons,
        bool seatOccupied,
        bool reservedByOther,
        DateTime localNow,
        out TimeCouponSnapshot? latestPaid)
    {
        var paid = ownerCoupons
            .Where(coupon => !coupon.IsPaymentCanceled && string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc))
            .OrderByDescending(coupon => coupon.PurchasedAtLocal, StringComparer.Ordinal)
            .ToList();
        latestPaid = paid.FirstOrDefault();
        if (latestPaid == null)
        {
            return "canceled";
        }
        if (paid.Count > 1)
        {
            return "multiple";
        }
        if (seatOccupied)
        {
            return "in-use";
        }
        if (TimeBillingCalculator.IsCouponExpired(latestPaid, localNow))
        {
            return "expired";
        }
        if (!IsUnused(latestPaid))
        {
            return "used";
        }
        if (!IsKioskRefundablePayment(latestPaid.PaymentMethod, latestPaid.Price))
        {
            return "unsupported";
        }

        return reservedByOther ? "in-progress" : "refundable";
    }

    /// <summary>
    /// Example: a coupon with Price 5000, UsedAmount 0, RemainingMinutes 120, VoidedMinutes 0 and
    /// MutationVersion 3 becomes VoidedAmount 5000, VoidedMinutes 120, RemainingMinutes 0 and
    /// MutationVersion 4. Expiry and last-use are both set to now, which also makes IsUnused false
    /// for the result.
    /// </summary>
    public static TimeCouponSnapshot CreateVoidedCoupon(TimeCouponSnapshot coupon, DateTime localNow, DateTime utcNow)
    {
        var localText = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        return coupon with
        {
            RemainingMinutes = 0,
            RemainingSecondsRemainder = 0,
            VoidedMinutes = Math.Max(0, coupon.VoidedMinutes) + Math.Max(0, coupon.RemainingMinutes),
            VoidedAmount = Math.Max(0, coupon.Price - coupon.UsedAmount),
            ExpiresAtLocal = localText,
            LastUsedAtLocal = localText,
            IsPaymentCanceled = true,
            PaymentCanceledAtUtc = utcNow.ToString("O", CultureInfo.InvariantCulture),
            Note = AppendNote(coupon.Note, "키오스크 결제취소"),
            MutationVersion = Math.Max(0L, coupon.MutationVersion) + 1L
        };
    }

    /// <summary>
    /// The cancel timestamp serves as the marker for this particular void, so a saved copy counts
    /// as applied only if it carries the same timestamp.
    /// </summary>
    public static bool IsVoidApplied(TimeCouponSnapshot saved, TimeCouponSnapshot voided) =>
        saved.IsPaymentCanceled &&
        string.Equals(saved.PaymentCanceledAtUtc, voided.PaymentCanceledAtUtc, StringComparison.Ordinal);

    /// <summary>
    /// Restoring is allowed only while the stored coupon still holds this void's timestamp and
    /// version and its usage matches the original. Any later write changes the version and blocks
    /// the restore.
    /// </summary>
    public static bool CanRestore(TimeCouponSnapshot? current, TimeCouponSnapshot original, TimeCouponSnapshot voided) =>
        current != null &&
        current.IsPaymentCanceled &&
        string.Equals(current.PaymentCanceledAtUtc, voided.PaymentCanceledAtUtc, StringComparison.Ordinal) &&
        current.UsedMinutes == original.UsedMinutes &&
        current.UsedAmount == original.UsedAmount &&
        current.MutationVersion == voided.MutationVersion;

    /// <summary>
    /// The version moves past both copies, so an original at 3 and a current at 4 give 5 and the
    /// restore reads as a newer write.
    /// </summary>
    public static TimeCouponSnapshot CreateRestoredCoupon(TimeCouponSnapshot original, TimeCouponSnapshot current) =>
        original with { MutationVersion = Math.Max(current.MutationVersion, original.MutationVersion) + 1L };

    /// <summary>
    /// Duplicates are not appended, so "A" plus "B" gives "A / B", and appending "B" again returns
    /// "A / B" unchanged. The duplicate check is a substring match on the trimmed note.
    /// </summary>
    public static string AppendNote(string? note, string addition)
    {
        var normalized = (note ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return addition;
        }

        return normalized.Contains(addition, StringComparison.Ordinal)
            ? normalized
            : normalized + " / " + addition;
    }

    /// <summary>
    /// The attempt count is shown only when positive and is paired with MaxFailedAttempts. Any
    /// unknown status, including an empty one, falls through to the prompt asking for the number
    /// and password.
    /// </summary>
    public static string CreateMessage(string status, int failedAttempts = 0, string seatNumber = "") =>
        status switch
        {
            "refundable" => "아래 내역을 확인하고 취소 버튼을 눌러주세요.",
            "not-found" or "wrong-password" => failedAttempts > 0
                ? $"비회원번호 또는 비밀번호가 맞지 않아요. ({failedAttempts}/{MaxFailedAttempts}회)"
                : "비회원번호 또는 비밀번호가 맞지 않아요.",
            "unsupported" => "이 결제수단은 키오스크에서 취소할 수 없어요. 카운터에 문의해주세요.",
            "too-old" => "결제한 지 30일이 지나 키오스크에서 취소할 수 없어요. 카운터에 문의해주세요.",
            "throttled" => "잘못된 입력이 많아 잠시 결제취소를 멈췄어요. 카운터 호출 버튼을 눌러주세요.",
            "locked" => "비밀번호를 5회 틀려 결제취소가 잠겼어요. 카운터 호출 버튼을 눌러주세요.",
            "used" => "이미 사용한 시간이 있어 키오스크에서 취소할 수 없어요. 부분 환불은 카운터에 문의해주세요.",
            "in-use" => string.IsNullOrWhiteSpace(seatNumber)
                ? "좌석에서 이용 중인 시간이라 키오스크에서 취소할 수 없어요. 카운터에 문의해주세요."
                : $"{seatNumber} 좌석에서 이용 중인 시간이라 키오스크에서 취소할 수 없어요. 카운터에 문의해주세요.",
            "canceled" => "이미 취소된 결제예요.",
            "expired" => "기간이 지난 비회원번호라 키오스크에서 취소할 수 없어요. 카운터에 문의해주세요.",
            "multiple" => "시간 연장 결제가 함께 있어 키오스크에서 취소할 수 없어요. 카운터에 문의해주세요.",
            "in-progress" => "이 결제는 지금 취소가 진행 중이에요. 잠시 후 다시 확인해주세요.",
            _ => "비회원번호 5자리와 비밀번호 4자리를 입력해주세요.",
        };
    public const int MaxFailedAttempts = 5;
    public const int GuestNumberLength = 5;
    public const int PasswordLength = 4;
    public static readonly TimeSpan LockDuration = TimeSpan.FromHours(12);
    public static readonly TimeSpan ReservationLifetime = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan StoreFailureWindow = TimeSpan.FromMinutes(30);
    public const int MaxDetailLength = 300;
    public const int MaxStoreFailuresPerWindow = 20;
    public const int MaxTrackedGuestNumbers = 5000;
    public const int MaxMemberPasswordLength = 64;
    public const int MaxMemberRefundListCount = 20;
    public static readonly TimeSpan MaxMemberRefundAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Because of the prefix, a member key can never equal a five-digit guest number.
    /// </summary>
    public static string MemberAttemptKey(string memberId) =>
        "m:" + (memberId ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Uncanceled, unused coupons are sorted newest first by ordinal purchase text and capped at
    /// MaxMemberRefundListCount, so the oldest are dropped beyond 20.
    /// </summary>
    public static IReadOnlyList<TimeCouponSnapshot> SelectMemberRefundCandidates(
        IEnumerable<TimeCouponSnapshot> ownerCoupons) =>
        ownerCoupons
            .Where(coupon => !coupon.IsPaymentCanceled
                             && string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc)
                             && IsUnused(coupon))
            .OrderByDescending(coupon => coupon.PurchasedAtLocal, StringComparer.Ordinal)
            .Take(MaxMemberRefundListCount)
            .ToList();

    /// <summary>
    /// Unlike the guest path this checks a single coupon, so it has no "multiple" case. The age
    /// limit is checked after the payment method, so a coupon that is old and also paid by an
    /// unsupported method reports "unsupported".
    /// </summary>
    public static string EvaluateMemberCoupon(
        TimeCouponSnapshot coupon,
        bool seatOccupied,
        bool reservedByOther,
        DateTime localNow)
    {
        if (coupon.IsPaymentCanceled
            || !string.IsNullOrWhiteSpace(coupon.PaymentCanceledAtUtc))
        {
            return "canceled";
        }

        if (seatOccupied)
        {
            return "in-use";
        }

        if (TimeBillingCalculator.IsCouponExpired(coupon, localNow))
        {
            return "expired";
        }

        if (!IsUnused(coupon))
        {
            return "used";
        }

        if (!IsKioskRefundablePayment(coupon.PaymentMethod, coupon.Price))
        {
            return "unsupported";
        }

        if (!IsWithinMemberRefundAge(coupon, localNow))
        {
            return "too-old";
        }

        return reservedByOther ? "in-progress" : "refundable";
    }

    /// <summary>
    /// An unparsable purchase time yields false, which EvaluateMemberCoupon reports as "too-old".
    /// The limit is inclusive, so exactly 30 days after purchase still passes.
    /// </summary>
    public static bool IsWithinMemberRefundAge(TimeCouponSnapshot coupon, DateTime localNow) =>
        DateTime.TryParse(
            coupon.PurchasedAtLocal,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var purchased) &&
        localNow - purchased <= MaxMemberRefundAge;

    public static string CreateMemberAuthMessage(string status, int failedAttempts = 0) =>
        status switch
        {
            "refundable" => "취소할 결제를 골라주세요.",
            "no-payments" => "취소할 수 있는 안 쓴 결제가 없어요.",
            "wrong-password" or "not-found" => failedAttempts > 0
                ? $"아이디 또는 비밀번호가 맞지 않아요. ({failedAttempts}/{MaxFailedAttempts}회)"
                : "아이디 또는 비밀번호가 맞지 않아요.",
            "locked" => "비밀번호를 5회 틀려 결제취소가 잠겼어요. 카운터 호출 버튼을 눌러주세요.",
            "throttled" => CreateMessage("throttled"),
            "password-change-required" =>
                "처음 받은 비밀번호로는 결제취소를 할 수 없어요. 좌석에서 로그인해 비밀번호를 바꾼 뒤 이용해주세요.",
            "member-blocked" => "이 아이디는 키오스크에서 결제취소를 할 수 없어요. 카운터에 문의해주세요.",
            _ => "아이디와 비밀번호를 입력해주세요.",
        };

    /// <summary>
    /// The input is trimmed and then needs exactly five ASCII digits, so " 01234 " gives "01234".
    /// On failure the out value is empty rather than the rejected text.
    /// </summary>
    public static bool TryNormalizeGuestNumber(string? value, out string guestNumber)
    {
        guestNumber = (value ?? string.Empty).Trim();
        if (guestNumber.Length != GuestNumberLength || !guestNumber.All(char.IsAsciiDigit))
        {
            guestNumber = string.Empty;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same rule as guest numbers, with exactly four ASCII digits.
    /// </summary>
    public static bool TryNormalizePassword(string? value, out string password)
    {
        password = (value ?? string.Empty).Trim();
        if (password.Length != PasswordLength || !password.All(char.IsAsciiDigit))
        {
            password = string.Empty;
            return false;
        }

        return true;
    }

    /// <summary>
    /// An empty stored or candidate value never matches, so two blanks are not equal.
    /// FixedTimeEquals compares the UTF-8 bytes in a time that does not depend on which byte
    /// differs.
    /// </summary>
    public static bool PasswordMatches(string? storedPassword, string candidate)
    {
        var stored = TimeBillingCalculator.NormalizeGuestSeatMovePassword(storedPassword);
        if (string.IsNullOrEmpty(stored) || string.IsNullOrEmpty(candidate))
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(stored),
            Encoding.UTF8.GetBytes(candidate));
    }
}

/// <summary>
/// Holds in-memory counts only. Per-number lockouts end through Prune after LockDuration, and the
/// store-wide throttle lifts once old failures leave the window.
/// </summary>
public sealed class KioskGuestRefundAttemptTracker
{
    /// <summary>
    /// Maps each guest number to its failure count and the time of its most recent failure, which
    /// both lock expiry and eviction use.
    /// </summary>
    private readonly Dictionary<string, (int Failures, DateTime LastFailureUtc)> _failures =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Failure times across all numbers in arrival order; Prune relies on that order to drop only
    /// from the front.
    /// </summary>
    private readonly Queue<DateTime> _storeFailures = new();

    public int TrackedGuestNumbers => _failures.Count;
    public int StoreFailureCount => _storeFailures.Count;
    /// <summary>
    /// The count includes any expired entries still queued, so the throttle reflects the window
    /// only after Prune has run.
    /// </summary>
    public bool IsStoreThrottled => _storeFailures.Count >= KioskGuestRefundPolicy.MaxStoreFailuresPerWindow;

    public int GetFailures(string guestNumber) =>
        _failures.TryGetValue(guestNumber, out var pair) ? pair.Failures : 0;

    public bool IsLocked(string guestNumber) =>
        GetFailures(guestNumber) >= KioskGuestRefundPolicy.MaxFailedAttempts;

    /// <summary>
    /// Each call adds one to both the per-number and store-wide records and returns the new
    /// per-number count. Above MaxTrackedGuestNumbers the entries with the oldest last failure are
    /// evicted: at 5001 entries exactly one goes, and the entry just written carries the latest
    /// time.
    /// </summary>
    public int RecordFailure(string guestNumber, DateTime utcNow)
    {
        var failures = GetFailures(guestNumber) + 1;
        _failures[guestNumber] = (failures, utcNow);
        _storeFailures.Enqueue(utcNow);

        if (_failures.Count > KioskGuestRefundPolicy.MaxTrackedGuestNumbers)
        {
            foreach (var staleKey in _failures
                         .OrderBy(static pair => pair.Value.LastFailureUtc)
                         .Take(_failures.Count - KioskGuestRefundPolicy.MaxTrackedGuestNumbers)
                         .Select(static pair => pair.Key)
                         .ToList())
            {
                _failures.Remove(staleKey);
            }
        }

        return failures;
    }

    /// <summary>
    /// Only the per-number count is removed; the store-wide failures stay queued.
    /// </summary>
    public void Clear(string guestNumber) => _failures.Remove(guestNumber);

    /// <summary>
    /// Numbers whose last failure is at least LockDuration old are removed entirely, which lifts
    /// their lock. Store failures are dequeued while the oldest is at least StoreFailureWindow old,
    /// and the loop stops at the first recent one.
    /// </summary>
    public void Prune(DateTime utcNow)
    {
        foreach (var staleKey in _failures
                     .Where(pair => utcNow - pair.Value.LastFailureUtc >= KioskGuestRefundPolicy.LockDuration)
                     .Select(static pair => pair.Key)
                     .ToList())
        {
            _failures.Remove(staleKey);
        }

        while (_storeFailures.Count > 0 && utcNow - _storeFailures.Peek() >= KioskGuestRefundPolicy.StoreFailureWindow)
        {
            _storeFailures.Dequeue();
        }
    }
}

/// <summary>
/// Reason is empty whenever Action is None.
/// </summary>
public sealed record KioskMemoryGuardDecision(
    KioskMemoryGuardAction Action,
    string Reason);

public static class KioskMemoryGuardPolicy
{
    public const long X86CollectPrivateMb = 900;
    public const long X86RestartPrivateMb = 1120;
    public const long X86EmergencyPrivateMb = 1240;
    public const long X64CollectPrivateMb = 1536;
    public const long X64RestartPrivateMb = 2560;
    public static readonly TimeSpan X64RestartMinimumInputIdle = TimeSpan.FromMinutes(2);

    public static long GetCollectThresholdMb(bool is64BitProcess) =>
        is64BitProcess ? X64CollectPrivateMb : X86CollectPrivateMb;

    /// <summary>
    /// A zero or negative reading never triggers a collection. This test is separate from the
    /// restart decision in Evaluate.
    /// </summary>
    public static bool ShouldCollect(bool is64BitProcess, long privateMb) =>
        privateMb > 0 && privateMb >= GetCollectThresholdMb(is64BitProcess);

    /// <summary>
    /// A zero or negative reading returns None. For 32-bit processes, 1150 MB with a payment active
    /// gives None, 1150 MB without one restarts, and 1250 MB restarts even during payment. For
    /// 64-bit processes nothing happens below 2560 MB. Above it, the process waits for an active
    /// payment, then for customer activity, then for the watchdog, in that order, and restarts only
    /// when all three clear.
    /// </summary>
    public static KioskMemoryGuardDecision Evaluate(
        bool is64BitProcess,
        long privateMb,
        bool paymentActive,
        bool isIdleForRestart,
        bool watchdogAvailable)
    {
        if (privateMb <= 0)
        {
            return new KioskMemoryGuardDecision(KioskMemoryGuardAction.None, string.Empty);
        }

        if (!is64BitProcess)
        {
            if (privateMb >= X86RestartPrivateMb
                && (!paymentActive || privateMb >= X86EmergencyPrivateMb))
            {
                return new KioskMemoryGuardDecision(
                    KioskMemoryGuardAction.Restart,
                    "x86-private-memory-threshold");
            }

            return new KioskMemoryGuardDecision(KioskMemoryGuardAction.None, string.Empty);
        }

        if (privateMb < X64RestartPrivateMb)
        {
            return new KioskMemoryGuardDecision(KioskMemoryGuardAction.None, string.Empty);
        }

        if (paymentActive)
        {
            return new KioskMemoryGuardDecision(
                KioskMemoryGuardAction.WaitForIdle,
                "payment-active");
        }

        if (!isIdleForRestart)
        {
            return new KioskMemoryGuardDecision(
                KioskMemoryGuardAction.WaitForIdle,
                "customer-active");
        }

        if (!watchdogAvailable)
        {
            return new KioskMemoryGuardDecision(
                KioskMemoryGuardAction.WaitForIdle,
                "watchdog-unavailable");
        }

        return new KioskMemoryGuardDecision(
            KioskMemoryGuardAction.Restart,
            "x64-private-memory-idle-threshold");
    }
}

/// <summary>
/// Both wallet options default to allowed, and the counter mixed-payment flags stay null unless
/// they are given.
/// </summary>
public sealed record KioskPaymentMethodSettingsSnapshot(
    bool AllowKakaoPay = true,
    bool AllowNaverPay = true,
    bool? CounterMixedCardEnabled = null,
    bool? CounterMixedKakaoPayEnabled = null,
    bool? CounterMixedNaverPayEnabled = null,
    bool? CounterMixedBankTransferEnabled = null);
