/*
 * Ends seat sessions whose prepaid time has run out, or that must end now, and settles billing for
 * each one. The result is a new list of seat snapshots, an updated coupon list and one settlement
 * record per ended seat. The main entry first expires coupons at the reference time, then walks
 * the seats in order, resolving each seat's owner from its member id. For each owner it picks one
 * case in a fixed order: zero-balance-only mode, a due lock reservation, an exhausted balance, a
 * disconnect timeout, then a depletion check that uses the entry clock, pending deductions or the
 * client's own display. Each ended seat's updated coupons are passed on to the next seat's
 * evaluation, so seat order affects the result. Ended seats are rebuilt by
 * CreateExpiredSeatSnapshot, and the many text parsers at the bottom turn display strings into
 * times and amounts.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElbeDex;

public static class SeatSessionExpirationEnforcer
{
    /// <summary>
    /// Convenience overload for callers that don't need the settlement records; it runs the full
    /// enforcement and throws the settlements away.
    /// </summary>
    public static bool TryForceEndExpiredSessions(
        IEnumerable<SeatLayoutSnapshot> seats,
        IEnumerable<TimeCouponSnapshot> coupons,
        out IReadOnlyList<SeatLayoutSnapshot> updatedSeats,
        out IReadOnlyList<TimeCouponSnapshot> updatedCoupons,
        DateTime? now = null,
        int minimumChargeMinutes = 0,
        DateTime? utcNow = null,
        ClientOperationSettingsSnapshot? clientOperationSettings = null,
        IReadOnlySet<string>? disconnectedSeatNumbers = null,
        bool authoritativeZeroBalanceOnly = false,
        Func<SeatLayoutSnapshot, IReadOnlyList<int>>? pendingDeductionResolver = null)
    {
        // Forwards every argument unchanged and discards the settlements through the `out _` slot.
        return TryForceEndExpiredSessions(
            seats,
            coupons,
            out updatedSeats,
            out updatedCoupons,
            out _,
            now,
            minimumChargeMinutes,
            utcNow,
            clientOperationSettings,
            disconnectedSeatNumbers,
            authoritativeZeroBalanceOnly,
            pendingDeductionResolver);
    }

    /// <summary>
    /// Returns true when anything changed, meaning a coupon expired or at least one seat was ended.
    /// The output lists are always assigned, even when nothing changed.
    /// </summary>
    public static bool TryForceEndExpiredSessions(
        IEnumerable<SeatLayoutSnapshot> seats,
        IEnumerable<TimeCouponSnapshot> coupons,
        out IReadOnlyList<SeatLayoutSnapshot> updatedSeats,
        out IReadOnlyList<TimeCouponSnapshot> updatedCoupons,
        out IReadOnlyList<SeatSessionExpirationSettlementSnapshot> expirationSettlements,
        DateTime? now = null,
        int minimumChargeMinutes = 0,
        DateTime? utcNow = null,
        ClientOperationSettingsSnapshot? clientOperationSettings = null,
        IReadOnlySet<string>? disconnectedSeatNumbers = null,
        bool authoritativeZeroBalanceOnly = false,
        Func<SeatLayoutSnapshot, IReadOnlyList<int>>? pendingDeductionResolver = null)
    {
        // The UTC reference comes from utcNow; if that is absent, it comes from now converted to
        // universal time. If both are absent it falls back to DateTime.MinValue, which the check
        // below rejects. NormalizeUtc only relabels the Kind and never shifts the clock reading.
        DateTime referenceUtc = NormalizeUtc(utcNow ?? now?.ToUniversalTime() ?? DateTime.MinValue);
        // When only utcNow is given, the "local" reference is the same clock reading marked
        // Unspecified, so local and UTC times coincide. Example: utcNow 12:00Z gives referenceTime
        // 12:00.
        DateTime referenceTime = now ?? DateTime.SpecifyKind(referenceUtc, DateTimeKind.Unspecified);
        // Both references must be real times; guessing a time here could end sessions at the wrong
        // moment, so the method throws instead.
        if (referenceUtc == DateTime.MinValue || referenceTime == DateTime.MinValue)
        {
            throw new InvalidOperationException("Authoritative server time is required to enforce seat session expiration.");
        }

        // The coupons are turned into a list once, because they are read twice: by
        // ExpireExpiredCoupons and by the SequenceEqual comparison below.
        IReadOnlyList<TimeCouponSnapshot> couponList = coupons as IReadOnlyList<TimeCouponSnapshot>
            ?? coupons.ToList();
        // Coupons are expired before any seat is evaluated, so every seat sees the same
        // post-expiry balances.
        IReadOnlyList<TimeCouponSnapshot> nextCoupons = TimeBillingCalculator
            .ExpireExpiredCoupons(couponList, referenceTime);
        // Settings are normalized once here so the per-seat checks don't need to handle a null
        // settings object.
        ClientOperationSettingsSnapshot normalizedClientOperationSettings =
            ClientOperationSettingsDefaults.Normalize(clientOperationSettings);
        List<SeatLayoutSnapshot> nextSeats = [];
        List<SeatSessionExpirationSettlementSnapshot> nextExpirationSettlements = [];
        // An expiry alone counts as a change, even if no seat ends afterwards.
        bool changed = !couponList.SequenceEqual(nextCoupons);

        // The seats are processed in input order, and the output keeps that order. Coupons updated
        // by one ended seat are what the following seats are checked against.
        foreach (SeatLayoutSnapshot seat in seats)
        {
            if (TryForceEndExpiredSession(
                    seat,
                    nextCoupons,
                    referenceTime,
                    referenceUtc,
                    minimumChargeMinutes,
                    normalizedClientOperationSettings,
                    disconnectedSeatNumbers,
                    authoritativeZeroBalanceOnly,
                    pendingDeductionResolver,
                    out SeatLayoutSnapshot updatedSeat,
                    out IReadOnlyList<TimeCouponSnapshot> newCoupons,
                    out SeatSessionExpirationSettlementSnapshot? expirationSettlement))
            {
                nextSeats.Add(updatedSeat);
                // Threads the deducted coupons forward; without this, a later seat sharing the
                // same owner would be settled against balances that had already been charged.
                nextCoupons = newCoupons;
                if (expirationSettlement is not null)
                {
                    nextExpirationSettlements.Add(expirationSettlement);
                }
                changed = true;
                continue;
            }

            // Seats that keep running are passed through unchanged, in their original position.
            nextSeats.Add(seat);
        }

        updatedSeats = nextSeats;
        updatedCoupons = nextCoupons;
        expirationSettlements = nextExpirationSettlements;
        return changed;
    }

    /// <summary>
    /// Ends every eligible session right away, whatever its balance, and tags each settlement with
    /// the caller's reason. Unlike the main entry, it does not expire coupons first and uses
    /// localNow directly, with no UTC reference. It returns true only when at least one settlement
    /// was produced.
    /// </summary>
    public static bool TryForceEndSessionsNow(
        IEnumerable<SeatLayoutSnapshot> seats,
        IEnumerable<TimeCouponSnapshot> coupons,
        DateTime localNow,
        int minimumChargeMinutes,
        Func<SeatLayoutSnapshot, IReadOnlyList<int>>? pendingDeductionResolver,
        string reason,
        out IReadOnlyList<SeatLayoutSnapshot> updatedSeats,
        out IReadOnlyList<TimeCouponSnapshot> updatedCoupons,
        out IReadOnlyList<SeatSessionExpirationSettlementSnapshot> settlements)
    {
        IReadOnlyList<TimeCouponSnapshot> nextCoupons = coupons as IReadOnlyList<TimeCouponSnapshot>
            ?? coupons.ToList();
        List<SeatLayoutSnapshot> nextSeats = [];
        List<SeatSessionExpirationSettlementSnapshot> nextSettlements = [];

        foreach (SeatLayoutSnapshot seat in seats)
        {
            // The conditions are evaluated left to right and stop at the first false one. A seat
            // is settled only when it has a resolvable owner, is not an exempt test member and has
            // coupon history. The settlement must also be non-null; otherwise the original seat is
            // kept.
            if (TryResolveOwner(seat, out string ownerType, out string ownerId) &&
                !IsSessionExpirationExemptTestMember(ownerType, ownerId) &&
                TimeBillingCalculator.HasCouponHistory(nextCoupons, ownerType, ownerId) &&
                TryForceEndSessionNow(
                    seat,
                    nextCoupons,
                    localNow,
                    minimumChargeMinutes,
                    ownerType,
                    ownerId,
                    pendingDeductionResolver,
                    reason,
                    out SeatLayoutSnapshot updatedSeat,
                    out IReadOnlyList<TimeCouponSnapshot> newCoupons,
                    out SeatSessionExpirationSettlementSnapshot? expirationSettlement) &&
                expirationSettlement is not null)
            {
                nextSeats.Add(updatedSeat);
                nextCoupons = newCoupons;
                nextSettlements.Add(expirationSettlement);
                continue;
            }

            nextSeats.Add(seat);
        }

        updatedSeats = nextSeats;
        updatedCoupons = nextCoupons;
        settlements = nextSettlements;
        return nextSettlements.Count > 0;
    }

    /// <summary>
    /// Settles one seat at localNow with no balance or timing checks. It charges the used minutes,
    /// the clamped minimum charge, the already-settled minutes and the normalized pending
    /// deductions through TimeBillingCalculator. The only case it refuses is a guest session with
    /// no recorded usage.
    /// </summary>
    private static bool TryForceEndSessionNow(
        SeatLayoutSnapshot seat,
        IReadOnlyList<TimeCouponSnapshot> coupons,
        DateTime localNow,
        int minimumChargeMinutes,
        string ownerType,
        string ownerId,
        Func<SeatLayoutSnapshot, IReadOnlyList<int>>? pendingDeductionResolver,
        string reason,
        out SeatLayoutSnapshot updatedSeat,
        out IReadOnlyList<TimeCouponSnapshot> updatedCoupons,
        out SeatSessionExpirationSettlementSnapshot? expirationSettlement)
    {
        updatedSeat = seat;
        updatedCoupons = coupons;
        expirationSettlement = null;

        // Used minutes come from the entry time when it parses, and otherwise from the
        // UsageDuration text.
        int actualUsedMinutes = GetActualUsedMinutes(seat, localNow);
        if (IsGuestSessionWithoutRecordedUsage(seat, ownerType))
        {
            return false;
        }

        // The raw amounts come from the resolver, or from the seat's deduction text when there is
        // none. Normalization may zero the paid-game slot or drop all amounts, depending on the
        // owner's coupons.
        IReadOnlyList<int> pendingDeductionAmounts = NormalizePendingDeductionAmounts(
            coupons,
            ownerType,
            ownerId,
            ResolvePendingDeductionAmounts(seat, pendingDeductionResolver),
            localNow);
        // The minimum charge is clamped to the range 0 to 525,600 minutes (365 × 24 × 60), and
        // negative settled minutes are read as zero.
        TimeRemainingProjection projection = TimeBillingCalculator.CreateRemainingProjection(
            coupons,
            ownerType,
            ownerId,
            actualUsedMinutes,
            Math.Clamp(minimumChargeMinutes, 0, 525_600),
            Math.Max(0, seat.CouponSettledMinutes),
            pendingDeductionAmounts,
            now: localNow);

        // The coupons after pending deductions are applied become the output coupons; the seat is
        // then cleared and a settlement is recorded under the caller's reason.
        updatedCoupons = projection.PendingDeduction.Coupons;
        updatedSeat = CreateExpiredSeatSnapshot(seat);
        expirationSettlement = CreateExpirationSettlement(
            seat,
            updatedSeat,
            ownerType,
            ownerId,
            localNow,
            actualUsedMinutes,
            Math.Max(0, seat.CouponSettledMinutes),
            pendingDeductionAmounts,
            projection,
            reason);
        return true;
    }

    /// <summary>
    /// Decides whether one seat's session must end now, in this order: no owner, exempt owner or no
    /// coupon history means no change. Zero-balance-only mode ends only exhausted balances. A due
    /// lock reservation settles at the reservation time, and an exhausted balance settles at zero.
    /// An overdue disconnect settles immediately. Otherwise the session ends only when used time or
    /// pending deductions have consumed the available time and there is clock evidence for it.
    /// </summary>
    private static bool TryForceEndExpiredSession(
        SeatLayoutSnapshot seat,
        IReadOnlyList<TimeCouponSnapshot> coupons,
        DateTime localNow,
        DateTime utcNow,
        int minimumChargeMinutes,
        ClientOperationSettingsSnapshot clientOperationSettings,
        IReadOnlySet<string>? disconnectedSeatNumbers,
        bool authoritativeZeroBalanceOnly,
        Func<SeatLayoutSnapshot, IReadOnlyList<int>>? pendingDeductionResolver,
        out SeatLayoutSnapshot updatedSeat,
        out IReadOnlyList<TimeCouponSnapshot> updatedCoupons,
        out SeatSessionExpirationSettlementSnapshot? expirationSettlement)
    {
        updatedSeat = seat;
        updatedCoupons = coupons;
        expirationSettlement = null;

        // Seats without a usable member id (blank, "-" or a guest id with no digits) are left
        // alone.
        if (!TryResolveOwner(seat, out string ownerType, out string ownerId))
        {
            return false;
        }

        if (IsSessionExpirationExemptTestMember(ownerType, ownerId))
        {
            return false;
        }

        // With no coupon history for this owner there is no balance to enforce.
        if (!TimeBillingCalculator.HasCouponHistory(coupons, ownerType, ownerId))
        {
            return false;
        }

        // Remaining coupon time at the local reference, computed once and used by the branches
        // below.
        long remainingSeconds = TimeBillingCalculator.GetRemainingSeconds(coupons, ownerType, ownerId, localNow);
        // In zero-balance-only mode, positive balances are never ended. Lock reservations,
        // disconnect timeouts and depletion estimates are all skipped.
        if (authoritativeZeroBalanceOnly)
        {
            if (remainingSeconds > 0)
            {
                return false;
            }

            return TryForceEndAuthoritativeZeroBalanceSession(
                seat,
                coupons,
                localNow,
                minimumChargeMinutes,
                ownerType,
                ownerId,
                out updatedSeat,
                out updatedCoupons,
                out expirationSettlement);
        }

        // A due explicit lock reservation takes priority over all balance-based checks below.
        if (TryGetDueExplicitLockReservationTime(
                seat,
                localNow,
                utcNow,
                out DateTime reservationLocalTime))
        {
            // The settlement point is the earlier of the reservation time and now. Example:
            // reserved for 14:00 and checked at 14:03, usage is charged up to 14:00. A reservation
            // up to one second ahead of now is accepted by the helper, and this line clamps it
            // back to now.
            DateTime reservedSettlementPoint = reservationLocalTime > localNow ? localNow : reservationLocalTime;
            int reservedActualUsedMinutes = GetActualUsedMinutes(seat, reservedSettlementPoint);
            int reservedSettledMinutes = Math.Max(0, seat.CouponSettledMinutes);
            // Checked only after the usage numbers are computed; a guest with no recorded usage is
            // not settled even when the reservation is due.
            if (IsGuestSessionWithoutRecordedUsage(seat, ownerType))
            {
                return false;
            }

            // The pending deductions are judged at the reservation time, so coupon state is read
            // as of that moment.
            IReadOnlyList<int> reservedPendingDeductionAmounts = NormalizePendingDeductionAmounts(
                coupons,
                ownerType,
                ownerId,
                ResolvePendingDeductionAmounts(seat, pendingDeductionResolver),
                reservedSettlementPoint);
            TimeRemainingProjection reservedProjection = TimeBillingCalculator.CreateRemainingProjection(
                coupons,
                ownerType,
                ownerId,
                reservedActualUsedMinutes,
                Math.Clamp(minimumChargeMinutes, 0, 525_600),
                reservedSettledMinutes,
                reservedPendingDeductionAmounts,
                now: reservedSettlementPoint);

            updatedCoupons = reservedProjection.PendingDeduction.Coupons;
            updatedSeat = CreateExpiredSeatSnapshot(seat);
            expirationSettlement = CreateExpirationSettlement(
                seat,
                updatedSeat,
                ownerType,
                ownerId,
                reservedSettlementPoint,
                reservedActualUsedMinutes,
                reservedSettledMinutes,
                reservedPendingDeductionAmounts,
                reservedProjection,
                "explicit-lock-reservation");
            return true;
        }

        // An exhausted balance is settled with no pending deductions; see
        // TryForceEndAuthoritativeZeroBalanceSession.
        if (remainingSeconds <= 0)
        {
            return TryForceEndAuthoritativeZeroBalanceSession(
                seat,
                coupons,
                localNow,
                minimumChargeMinutes,
                ownerType,
                ownerId,
                out updatedSeat,
                out updatedCoupons,
                out expirationSettlement);
        }

        // When the caller supplies a set of disconnected seat numbers, only that set decides.
        // Otherwise an "Offline" status counts as disconnected.
        bool isDisconnectedSeat = IsDisconnectedSeat(seat, disconnectedSeatNumbers);
        // A seat disconnected longer than the configured delay is ended at once through the
        // unconditional path, with its own reason.
        if (IsDisconnectedAutoSettlementDue(
                seat,
                clientOperationSettings,
                isDisconnectedSeat,
                utcNow))
        {
            return TryForceEndSessionNow(
                seat,
                coupons,
                localNow,
                minimumChargeMinutes,
                ownerType,
                ownerId,
                pendingDeductionResolver,
                "disconnected-auto-settlement",
                out updatedSeat,
                out updatedCoupons,
                out expirationSettlement);
        }

        int settledMinutes = Math.Max(0, seat.CouponSettledMinutes);
        // The available time is the already-settled minutes plus the remaining coupon time.
        // Example: 10 settled minutes and 30 remaining seconds give 630 seconds.
        long remainingServiceSeconds = ((long)settledMinutes * 60L) + remainingSeconds;
        // Rounds up to whole minutes. For 630 seconds this gives (630 + 59) / 60 = 11. The Min
        // with int.MaxValue keeps the cast from overflowing.
        int availableMinutesCap = (int)Math.Min(int.MaxValue, (remainingServiceSeconds + 59L) / 60L);
        int actualUsedMinutes = GetActualUsedMinutes(seat, localNow);
        // The used duration keeps its seconds so the comparison with the available seconds below
        // is exact; the minute count is floored.
        TimeSpan actualUsedDuration = GetActualUsedDuration(seat, localNow);
        if (IsGuestSessionWithoutRecordedUsage(seat, ownerType))
        {
            return false;
        }

        // A parseable entry time counts as an authoritative session clock. Without one, used time
        // comes only from the client-reported usage text.
        bool hasAuthoritativeSessionClock = HasAuthoritativeSessionClock(seat, localNow);
        // Offline deadline fallback: it applies only to a disconnected seat that has no entry
        // clock and no control marker line. The last synced remaining-time display must also have
        // fully elapsed since that sync.
        bool useElapsedRemainingDeadline = isDisconnectedSeat &&
                                           !hasAuthoritativeSessionClock &&
                                           !HasExpirationFallbackBlockingMarker(seat.GameUsageInfo) &&
                                           HasElapsedServerRemainingDeadline(seat, utcNow);
        if (remainingServiceSeconds <= 0)
        {
            return false;
        }

        IReadOnlyList<int>? pendingDeductionAmounts = null;
        bool usedPendingDeductionDepletion = false;
        // If used time has not yet reached the available time, only pending deductions can end the
        // session. With no positive pending amount, or with time still left after the deductions,
        // the seat keeps running.
        if (actualUsedDuration.TotalSeconds < remainingServiceSeconds && !useElapsedRemainingDeadline)
        {
            pendingDeductionAmounts = NormalizePendingDeductionAmounts(
                coupons,
                ownerType,
                ownerId,
                ResolvePendingDeductionAmounts(seat, pendingDeductionResolver),
                localNow);
            if (!pendingDeductionAmounts.Any(static amount => amount > 0))
            {
                return false;
            }

            // Recomputes the live remaining time with the pending deductions applied; only a
            // result of zero or less counts as depletion.
            TimeSpan deductionRemaining = LiveRemainingTime.Calculate(
                coupons,
                ownerType,
                ownerId,
                actualUsedDuration,
                settledMinutes,
                pendingDeductionAmounts,
                localNow,
                out _);
            if (deductionRemaining > TimeSpan.Zero)
            {
                return false;
            }

            // Recorded so the settlement reason can tell deduction depletion apart from plain time
            // depletion.
            usedPendingDeductionDepletion = true;
        }

        if (useElapsedRemainingDeadline)
        {
            // When the offline deadline has elapsed, the session is charged at least the full
            // available time. Example: 5 used minutes with a cap of 11 charges 11.
            actualUsedMinutes = Math.Max(actualUsedMinutes, availableMinutesCap);
        }

        // A connected seat without an entry clock needs fresh evidence of depletion: a client sync
        // within two minutes whose remaining-time display shows one minute or less. Without it the
        // seat keeps running.
        if (!isDisconnectedSeat &&
            !hasAuthoritativeSessionClock &&
            !HasFreshDepletedClientRemainingDisplay(seat, localNow, utcNow))
        {
            return false;
        }

        // Reuses the amounts normalized in the deduction check when that branch ran; otherwise
        // they are computed now.
        pendingDeductionAmounts ??= NormalizePendingDeductionAmounts(
            coupons,
            ownerType,
            ownerId,
            ResolvePendingDeductionAmounts(seat, pendingDeductionResolver),
            localNow);
        TimeRemainingProjection projection = TimeBillingCalculator.CreateRemainingProjection(
            coupons,
            ownerType,
            ownerId,
            actualUsedMinutes,
            Math.Clamp(minimumChargeMinutes, 0, 525_600),
            settledMinutes,
            pendingDeductionAmounts,
            now: localNow);

        updatedCoupons = projection.PendingDeduction.Coupons;
        // ClearTinyRemainingBalance is applied to the coupons after deductions, with its own
        // history label, so a small leftover can be cleared when the session ends.
        updatedCoupons = TimeBillingCalculator.ClearTinyRemainingBalance(
            updatedCoupons,
            ownerType,
            ownerId,
            1,
            "session expiration tiny balance clear",
            localNow);
        updatedSeat = CreateExpiredSeatSnapshot(seat);
        // The remaining minutes and value are re-read from the cleared coupons, because the
        // projection was computed before the clearing.
        int clearedRemainingMinutes = TimeBillingCalculator.GetRemainingMinutes(
            updatedCoupons,
            ownerType,
            ownerId,
            localNow);
        int clearedRemainingValueAmount = TimeBillingCalculator.GetRemainingValueAmount(
            updatedCoupons,
            ownerType,
            ownerId,
            localNow);
        // The projection's remaining figures are overwritten with the cleared values, so the
        // settlement agrees with the coupons that are actually returned.
        projection = projection with
        {
            ExpectedRemainingMinutes = clearedRemainingMinutes,
            ProjectedRemainingValueAmount = clearedRemainingValueAmount,
            DisplayRemainingMinutes = clearedRemainingMinutes
        };
        // Reason priority: the offline deadline wins over deduction depletion, which wins over
        // plain time depletion.
        string depletionReason = useElapsedRemainingDeadline
            ? "offline-server-deadline-depleted"
            : usedPendingDeductionDepletion
                ? "deduction-depleted"
                : "time-depleted";
        expirationSettlement = CreateExpirationSettlement(
            seat,
            updatedSeat,
            ownerType,
            ownerId,
            localNow,
            actualUsedMinutes,
            settledMinutes,
            pendingDeductionAmounts,
            projection,
            depletionReason);
        return true;
    }

    /// <summary>
    /// Settles a seat whose coupon balance is already exhausted. The projection is computed with no
    /// pending deductions. The output coupons are the input coupons passed through
    /// ClearTinyRemainingBalance, not the projection's coupons. The same guest rule as the other
    /// paths can still refuse settlement.
    /// </summary>
    private static bool TryForceEndAuthoritativeZeroBalanceSession(
        SeatLayoutSnapshot seat,
        IReadOnlyList<TimeCouponSnapshot> coupons,
        DateTime localNow,
        int minimumChargeMinutes,
        string ownerType,
        string ownerId,
        out SeatLayoutSnapshot updatedSeat,
        out IReadOnlyList<TimeCouponSnapshot> updatedCoupons,
        out SeatSessionExpirationSettlementSnapshot? expirationSettlement)
    {
        updatedSeat = seat;
        updatedCoupons = coupons;
        expirationSettlement = null;

        int actualUsedMinutes = GetActualUsedMinutes(seat, localNow);
        int settledMinutes = Math.Max(0, seat.CouponSettledMinutes);
        if (IsGuestSessionWithoutRecordedUsage(seat, ownerType))
        {
            return false;
        }

        // The projection is used only for the settlement record; its coupon list is not returned.
        TimeRemainingProjection projection = TimeBillingCalculator.CreateRemainingProjection(
            coupons,
            ownerType,
            ownerId,
            actualUsedMinutes,
            Math.Clamp(minimumChargeMinutes, 0, 525_600),
            settledMinutes,
            Array.Empty<int>(),
            now: localNow);

        updatedCoupons = TimeBillingCalculator.ClearTinyRemainingBalance(
            coupons,
            ownerType,
            ownerId,
            1,
            "session expiration tiny balance clear",
            localNow);
        updatedSeat = CreateExpiredSeatSnapshot(seat);
        expirationSettlement = CreateExpirationSettlement(
            seat,
            updatedSeat,
            ownerType,
            ownerId,
            localNow,
            actualUsedMinutes,
            settledMinutes,
            Array.Empty<int>(),
            projection,
            "balance-depleted");
        return true;
    }

    /// <summary>
    /// A guest session counts as having no usage when it has no settled minutes and its
    /// UsageDuration text yields zero minutes. The entry time is not consulted, so a guest with an
    /// entry time but blank usage text is still skipped.
    /// </summary>
    private static bool IsGuestSessionWithoutRecordedUsage(
        SeatLayoutSnapshot seat,
        string ownerType)
    {
        return string.Equals(ownerType, "Guest", StringComparison.OrdinalIgnoreCase) &&
               Math.Max(0, seat.CouponSettledMinutes) <= 0 &&
               ParseUsageDurationMinutes(seat.UsageDuration) <= 0;
    }

    /// <summary>
    /// Builds the settlement record, clamping negative minutes and amounts to zero. The
    /// session-start used value is taken from the source seat, because the expired snapshot resets
    /// it to zero. The pending amounts are copied into a new list with negatives zeroed.
    /// </summary>
    private static SeatSessionExpirationSettlementSnapshot CreateExpirationSettlement(
        SeatLayoutSnapshot sourceSeat,
        SeatLayoutSnapshot expiredSeat,
        string ownerType,
        string ownerId,
        DateTime settlementLocalTime,
        int actualUsedMinutes,
        int settledMinutes,
        IReadOnlyList<int> pendingDeductionAmounts,
        TimeRemainingProjection projection,
        string reason)
    {
        return new SeatSessionExpirationSettlementSnapshot(
            sourceSeat,
            expiredSeat,
            ownerType,
            ownerId,
            settlementLocalTime,
            Math.Max(0, actualUsedMinutes),
            Math.Max(0, settledMinutes),
            Math.Max(0, sourceSeat.SessionStartUsedValueAmount),
            pendingDeductionAmounts.Select(amount => Math.Max(0, amount)).ToList(),
            projection,
            reason);
    }

    private static bool IsDisconnectedSeat(
        SeatLayoutSnapshot seat,
        IReadOnlySet<string>? disconnectedSeatNumbers)
    {
        // The PC number is trimmed before the set lookup; matching then follows the set's own
        // comparer.
        string seatNumber = (seat.PcNumber ?? string.Empty).Trim();
        if (disconnectedSeatNumbers is not null)
        {
            // A supplied set is authoritative: even an empty set makes every seat count as
            // connected, whatever its status says.
            return !string.IsNullOrWhiteSpace(seatNumber) && disconnectedSeatNumbers.Contains(seatNumber);
        }

        return string.Equals(seat.Status, "Offline", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Due only when the seat is disconnected, the shutdown feature is on, the seat is not excluded
    /// and it has a parseable last-sync time. That last sync is taken as the moment the disconnect
    /// began. Example: a 10-minute delay and a last sync at 12:00Z make the seat due from 12:10Z. A
    /// sync time later than the reference is never due.
    /// </summary>
    private static bool IsDisconnectedAutoSettlementDue(
        SeatLayoutSnapshot seat,
        ClientOperationSettingsSnapshot settings,
        bool isDisconnected,
        DateTime referenceUtc)
    {
        if (!isDisconnected ||
            !settings.DisconnectedUsageAutoShutdownEnabled ||
            ClientDisconnectedUsageShutdownSettings.IsExcludedSeat(
                settings,
                seat.PcNumber,
                SeatDisplayFormatter.ExtractSeatNumberText(seat.PcNumber)) ||
            !TryParseClientSyncUtc(seat.LastClientSyncAtUtc, out DateTime disconnectedSinceUtc))
        {
            return false;
        }

        DateTime normalizedReferenceUtc = NormalizeUtc(referenceUtc);
        int delayMinutes = ClientDisconnectedUsageShutdownSettings.NormalizeDelayMinutes(
            settings.DisconnectedUsageAutoShutdownDelayMinutes);
        return disconnectedSinceUtc <= normalizedReferenceUtc &&
               normalizedReferenceUtc - disconnectedSinceUtc >= TimeSpan.FromMinutes(delayMinutes);
    }

    /// <summary>
    /// A lock reservation is due when the seat has the explicit auto-end flag, looks locked and has
    /// a parseable reservation time no later than one second after the UTC reference. The due time
    /// is returned converted to the local reference clock.
    /// </summary>
    private static bool TryGetDueExplicitLockReservationTime(
        SeatLayoutSnapshot seat,
        DateTime referenceTime,
        DateTime referenceUtc,
        out DateTime reservationLocalTime)
    {
        reservationLocalTime = DateTime.MinValue;
        if (!seat.LockHasExplicitAutoEndReservation ||
            !IsLockedSeatSnapshot(seat) ||
            !TryParseLockReservationUtc(seat.LockAutoSettlementAtUtc, out DateTime reservationUtc))
        {
            return false;
        }

        DateTime normalizedReferenceUtc = NormalizeUtc(referenceUtc);
        // The one-second tolerance lets a reservation that lands right at the reference time count
        // as due despite sub-second differences.
        if (reservationUtc > normalizedReferenceUtc.AddSeconds(1))
        {
            return false;
        }

        reservationLocalTime = ConvertUtcToReferenceLocal(reservationUtc, referenceTime, normalizedReferenceUtc);
        return true;
    }

    /// <summary>
    /// The seat counts as locked when CurrentGame or PauseTime equals one of the fixed lock labels.
    /// GameUsageInfo can also mark it: either a line beginning with "__LOCK__|" or an exact,
    /// case-insensitive match with a lock label.
    /// </summary>
    private static bool IsLockedSeatSnapshot(SeatLayoutSnapshot seat)
    {
        if (string.Equals(seat.CurrentGame?.Trim(), "화면 잠금", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(seat.PauseTime?.Trim(), "잠금 중", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string usageInfo = (seat.GameUsageInfo ?? string.Empty).Trim();
        return usageInfo.StartsWith("__LOCK__|", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(usageInfo, "화면 잠금", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(usageInfo, "screen lock", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(usageInfo, "locked", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the reservation text while keeping any zone designator; NormalizeParsedUtc then turns
    /// the result into a UTC value.
    /// </summary>
    private static bool TryParseLockReservationUtc(string? value, out DateTime reservationUtc)
    {
        reservationUtc = DateTime.MinValue;
        if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime parsed))
        {
            return false;
        }

        reservationUtc = NormalizeParsedUtc(value, parsed);
        return true;
    }

    /// <summary>
    /// Slot order matters: index 0 holds the paid-game deduction and index 1 the seat deduction.
    /// NormalizePendingDeductionAmounts treats index 0 specially.
    /// </summary>
    private static IReadOnlyList<int> ExtractPendingDeductionAmounts(SeatLayoutSnapshot seat)
    {
        return
        [
            ExtractPendingDeductionAmount(seat.PaidGameDeduction),
            ExtractPendingDeductionAmount(seat.SeatDeduction)
        ];
    }

    /// <summary>
    /// A resolver result that is not null replaces text parsing entirely; a null result falls back
    /// to the seat's deduction strings.
    /// </summary>
    private static IReadOnlyList<int> ResolvePendingDeductionAmounts(
        SeatLayoutSnapshot seat,
        Func<SeatLayoutSnapshot, IReadOnlyList<int>>? pendingDeductionResolver)
    {
        IReadOnlyList<int>? resolved = pendingDeductionResolver?.Invoke(seat);
        return resolved ?? ExtractPendingDeductionAmounts(seat);
    }

    /// <summary>
    /// Sums every amount that follows the pending-marker word in the text, with commas stripped.
    /// Example: two matches of "1,500" and "500" give 2000. Text with no match gives 0.
    /// </summary>
    private static int ExtractPendingDeductionAmount(string? text)
    {
        string source = text ?? string.Empty;
        int total = 0;
        foreach (Match match in Regex.Matches(source, @"대기\s*([\d,]+)\s*(?:원|KRW)?", RegexOptions.IgnoreCase))
        {
            total += ParseInvariantNumber(match.Groups[1].Value);
        }

        return Math.Max(0, total);
    }

    /// <summary>
    /// Cleans up pending amounts in three steps. Negatives become zero, and the paid-game slot is
    /// zeroed when the calculator says to discard it. If the calculator says the owner's pending
    /// value is unbillable, every amount is dropped. Finally, trailing zeros are trimmed while
    /// leading zeros stay to keep slot positions. Example: [500, 0] becomes [500], [0, 300] stays
    /// as it is, and [0, 0] becomes empty.
    /// </summary>
    private static IReadOnlyList<int> NormalizePendingDeductionAmounts(
        IEnumerable<TimeCouponSnapshot> coupons,
        string ownerType,
        string ownerId,
        IEnumerable<int> pendingDeductionAmounts,
        DateTime localNow)
    {
        List<int> normalized = (pendingDeductionAmounts ?? Array.Empty<int>())
            .Select(amount => Math.Max(0, amount))
            .ToList();
        if (normalized.Count == 0)
        {
            return Array.Empty<int>();
        }

        if (normalized[0] > 0 &&
            TimeBillingCalculator.ShouldDiscardPaidGamePendingValueDeduction(
                coupons,
                ownerType,
                ownerId,
                localNow))
        {
            normalized[0] = 0;
        }

        if (normalized.Any(amount => amount > 0) &&
            TimeBillingCalculator.ShouldDiscardUnbillablePendingValueDeduction(
                coupons,
                ownerType,
                ownerId,
                localNow))
        {
            return Array.Empty<int>();
        }

        while (normalized.Count > 0 && normalized[^1] <= 0)
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        return normalized;
    }

    /// <summary>
    /// True when the client synced within the last two minutes, at most one minute ahead of the
    /// server, and its displayed remaining time parses to one minute or less. Example: synced at
    /// 12:00:30Z, checked at 12:02:00Z, showing "0:00:45" gives true. The referenceTime parameter
    /// does not affect the result.
    /// </summary>
    private static bool HasFreshDepletedClientRemainingDisplay(
        SeatLayoutSnapshot seat,
        DateTime referenceTime,
        DateTime referenceUtc)
    {
        if (!TryParseClientSyncUtc(seat.LastClientSyncAtUtc, out DateTime lastClientSyncAtUtc))
        {
            return false;
        }

        DateTime normalizedReferenceUtc = NormalizeUtc(referenceUtc);
        if (lastClientSyncAtUtc > normalizedReferenceUtc.AddMinutes(1) ||
            normalizedReferenceUtc - lastClientSyncAtUtc > FreshClientSyncThreshold)
        {
            return false;
        }

        if (!TryParseRemainingTimeText(seat.RemainingTime, out TimeSpan remainingTime))
        {
            return false;
        }

        return remainingTime <= DepletedRemainingDisplayThreshold;
    }

    /// <summary>
    /// Only whether the entry time parses matters; the parsed value is discarded.
    /// </summary>
    private static bool HasAuthoritativeSessionClock(
        SeatLayoutSnapshot seat,
        DateTime referenceTime)
    {
        return TryParseEntryTime(seat.EntryTime, referenceTime, out _);
    }

    /// <summary>
    /// Treats the last synced display as a countdown: the deadline is the sync time plus the
    /// displayed remaining time. Example: a sync at 12:00Z showing "0:15:00" expires at 12:15Z, so
    /// a 12:16Z reference gives true. Syncs more than one minute in the future and remaining times
    /// over 525,600 minutes are rejected.
    /// </summary>
    private static bool HasElapsedServerRemainingDeadline(
        SeatLayoutSnapshot seat,
        DateTime referenceUtc)
    {
        if (!TryParseClientSyncUtc(seat.LastClientSyncAtUtc, out DateTime observedAtUtc) ||
            !TryParseRemainingTimeText(seat.RemainingTime, out TimeSpan displayedRemaining))
        {
            return false;
        }

        DateTime normalizedReferenceUtc = NormalizeUtc(referenceUtc);
        DateTime normalizedObservedAtUtc = NormalizeUtc(observedAtUtc);
        if (normalizedObservedAtUtc > normalizedReferenceUtc.AddMinutes(1))
        {
            return false;
        }

        TimeSpan safeRemaining = displayedRemaining < TimeSpan.Zero
            ? TimeSpan.Zero
            : displayedRemaining;
        if (safeRemaining > TimeSpan.FromMinutes(525_600))
        {
            return false;
        }

        return normalizedReferenceUtc >= normalizedObservedAtUtc.Add(safeRemaining);
    }

    /// <summary>
    /// Uses the same parse-and-normalize rules as the lock reservation: text with no zone is read
    /// as UTC.
    /// </summary>
    private static bool TryParseClientSyncUtc(string? value, out DateTime utc)
    {
        utc = DateTime.MinValue;
        if (!DateTime.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime parsed))
        {
            return false;
        }

        utc = NormalizeParsedUtc(value, parsed);
        return true;
    }

    /// <summary>
    /// Shifts a UTC time by the offset between the local and UTC references. Example: local 14:00
    /// against 12:00Z is +2h, so a reservation at 11:30Z becomes 13:30. The result is Unspecified,
    /// to match the local reference.
    /// </summary>
    private static DateTime ConvertUtcToReferenceLocal(
        DateTime utcTime,
        DateTime referenceLocal,
        DateTime referenceUtc)
    {
        DateTime normalizedReferenceUtc = NormalizeUtc(referenceUtc);
        DateTime normalizedUtcTime = NormalizeUtc(utcTime);
        TimeSpan referenceOffset = DateTime.SpecifyKind(referenceLocal, DateTimeKind.Unspecified) - normalizedReferenceUtc;
        return DateTime.SpecifyKind(normalizedUtcTime + referenceOffset, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// A value with no zone designator is assumed to be UTC. With RoundtripKind, an explicit offset
    /// produces a value converted into the machine's local time. Re-parsing as a DateTimeOffset
    /// recovers the exact UTC instant without depending on that conversion.
    /// </summary>
    private static DateTime NormalizeParsedUtc(string? value, DateTime parsed)
    {
        if (parsed.Kind == DateTimeKind.Unspecified)
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        if (!DateTimeOffset.TryParse(
                value ?? string.Empty,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTimeOffset offset))
        {
            return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
        }

        return offset.UtcDateTime;
    }

    /// <summary>
    /// Only the Kind label is changed; a Local or Unspecified value keeps its clock reading and is
    /// not converted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc
            ? value
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Only Member owners whose trimmed id is "test" followed by 1 to 50 are exempt, compared
    /// case-insensitively. NumberStyles.None rejects signs and spaces in the suffix. The rebuilt
    /// comparison rejects leading zeros: "test05" parses as 5, but "test5" does not equal "test05".
    /// </summary>
    private static bool IsSessionExpirationExemptTestMember(string ownerType, string? ownerId)
    {
        if (!string.Equals(ownerType, "Member", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string normalized = (ownerId ?? string.Empty).Trim();
        if (!normalized.StartsWith("test", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string suffix = normalized["test".Length..];
        if (!int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out int number) ||
            number < 1 ||
            number > 50)
        {
            return false;
        }

        string expected = "test" + number.ToString(CultureInfo.InvariantCulture);
        return string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// How recent a client sync must be for its remaining-time display to count as evidence.
    /// </summary>
    private static readonly TimeSpan FreshClientSyncThreshold = TimeSpan.FromMinutes(2);
    /// <summary>
    /// A displayed remaining time at or below this counts as depleted.
    /// </summary>
    private static readonly TimeSpan DepletedRemainingDisplayThreshold = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The text is split into trimmed, non-empty lines; the marker must equal an entire line
    /// exactly, with case-sensitive ordinal comparison.
    /// </summary>
    private static bool HasControlMarker(string? text, string marker)
    {
        return (text ?? string.Empty)
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(line => string.Equals(line, marker, StringComparison.Ordinal));
    }

    /// <summary>
    /// Any of these control markers as a whole line, or any line that begins with the
    /// final-settlement-owner prefix, blocks the offline deadline fallback. Despite the array's
    /// name, its entries are matched as whole lines, not as prefixes.
    /// </summary>
    private static bool HasExpirationFallbackBlockingMarker(string? text)
    {
        string[] markerPrefixes =
        {
            "__REMOTE_SETTLE__",
            "__SESSION_EXPIRED__",
            "__SESSION_MOVED__",
            "__SEAT_MOVE_ALLOWED__",
            "__SEAT_MOVE_CONFIRMED__",
            "__CLIENT_USAGE_ENDED_SETTLEMENT__"
        };
        string[] lines = (text ?? string.Empty)
            .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return markerPrefixes.Any(marker => HasControlMarker(text, marker)) ||
               lines.Any(line => line.StartsWith("__FINAL_SETTLEMENT_OWNER__|", StringComparison.Ordinal));
    }

    /// <summary>
    /// AssignedMember's id is preferred over MemberId. A blank id or "-" means no owner, which
    /// matches what CreateExpiredSeatSnapshot writes. A "GUEST-" id becomes a Guest owner keyed
    /// only by its digits: "GUEST-A12-3" gives "123", and an id with no digits gives no owner.
    /// </summary>
    private static bool TryResolveOwner(
        SeatLayoutSnapshot seat,
        out string ownerType,
        out string ownerId)
    {
        string storedMemberId = (seat.AssignedMember?.MemberId ?? seat.MemberId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(storedMemberId) || storedMemberId == "-")
        {
            ownerType = string.Empty;
            ownerId = string.Empty;
            return false;
        }

        const string guestPrefix = "GUEST-";
        if (storedMemberId.StartsWith(guestPrefix, StringComparison.OrdinalIgnoreCase))
        {
            ownerType = "Guest";
            ownerId = new string(storedMemberId[guestPrefix.Length..].Where(char.IsDigit).ToArray());
            return !string.IsNullOrWhiteSpace(ownerId);
        }

        ownerType = "Member";
        ownerId = storedMemberId;
        return true;
    }

    /// <summary>
    /// Whole minutes since the entry time, floored and never negative. Example: entered at 13:00:00
    /// and checked at 14:29:59 gives 89. Without a parseable entry time it falls back to the
    /// UsageDuration text.
    /// </summary>
    private static int GetActualUsedMinutes(SeatLayoutSnapshot seat, DateTime referenceTime)
    {
        if (TryParseEntryTime(seat.EntryTime, referenceTime, out DateTime entryTime))
        {
            TimeSpan used = referenceTime - entryTime;
            if (used < TimeSpan.Zero)
            {
                used = TimeSpan.Zero;
            }

            return Math.Max(0, (int)Math.Floor(used.TotalMinutes));
        }

        return ParseUsageDurationMinutes(seat.UsageDuration);
    }

    /// <summary>
    /// Like GetActualUsedMinutes, but it keeps the seconds. Clock or labelled usage text is used
    /// directly before the minute-only fallback.
    /// </summary>
    private static TimeSpan GetActualUsedDuration(SeatLayoutSnapshot seat, DateTime referenceTime)
    {
        if (TryParseEntryTime(seat.EntryTime, referenceTime, out DateTime entryTime))
        {
            TimeSpan used = referenceTime - entryTime;
            return used < TimeSpan.Zero ? TimeSpan.Zero : used;
        }

        if (TryParseClockDuration(seat.UsageDuration, out TimeSpan parsedDuration) ||
            TryParseKoreanDuration(seat.UsageDuration, out parsedDuration))
        {
            return parsedDuration;
        }

        return TimeSpan.FromMinutes(ParseUsageDurationMinutes(seat.UsageDuration));
    }

    /// <summary>
    /// Tries the fixed date-and-time formats first, then a general invariant parse. A parse of
    /// time-only text fills in the current date.
    /// </summary>
    private static bool TryParseEntryTime(string? entryTimeText, DateTime referenceTime, out DateTime entryTime)
    {
        string[] formats =
        {
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm",
            "yyyy-M-d HH:mm:ss",
            "yyyy-M-d HH:mm"
        };

        if (DateTime.TryParseExact(
                entryTimeText ?? string.Empty,
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out entryTime))
        {
            return true;
        }

        if (DateTime.TryParse(
                entryTimeText,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out entryTime))
        {
            // Time-only text that would fall more than a minute after the reference is taken as
            // yesterday. Example: at 00:10, an entry of "23:50" parses as today 23:50, which is
            // later, so it becomes the previous day's 23:50.
            if (IsTimeOnlyText(entryTimeText) && entryTime > referenceTime.AddMinutes(1))
            {
                entryTime = entryTime.AddDays(-1);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// With NoCurrentDateDefault, text containing no date parses to 0001-01-01, which identifies
    /// time-only input.
    /// </summary>
    private static bool IsTimeOnlyText(string? text)
    {
        return DateTime.TryParse(
                   text,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.NoCurrentDateDefault,
                   out DateTime parsed) &&
               parsed.Date == DateTime.MinValue.Date;
    }

    /// <summary>
    /// Tries, in order, exact hh:mm:ss, exact hh:mm (hours 0–23), the open-ended clock form and the
    /// labelled form. As a last resort it joins all digits and reads them as minutes: "90min" gives
    /// 90. Blank text or "-" gives 0.
    /// </summary>
    private static int ParseUsageDurationMinutes(string? usageDuration)
    {
        string normalized = (usageDuration ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
        {
            return 0;
        }

        if (TimeSpan.TryParseExact(normalized, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out TimeSpan usage))
        {
            return Math.Max(0, (int)Math.Floor(usage.TotalMinutes));
        }

        if (TimeSpan.TryParseExact(normalized, @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan hoursMinutes))
        {
            return Math.Max(0, (int)Math.Floor(hoursMinutes.TotalMinutes));
        }

        if (TryParseClockDuration(normalized, out TimeSpan parsedUsage) ||
            TryParseKoreanDuration(normalized, out parsedUsage))
        {
            return Math.Max(0, (int)Math.Floor(parsedUsage.TotalMinutes));
        }

        return int.TryParse(
                new string(normalized.Where(char.IsDigit).ToArray()),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int minutes)
            ? Math.Max(0, minutes)
            : 0;
    }

    /// <summary>
    /// A blank or "-" display means nothing is known, so it fails rather than reporting zero
    /// remaining time.
    /// </summary>
    private static bool TryParseRemainingTimeText(string? text, out TimeSpan remainingTime)
    {
        remainingTime = TimeSpan.Zero;
        string normalized = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
        {
            return false;
        }

        return TryParseClockDuration(normalized, out remainingTime) ||
               TryParseKoreanDuration(normalized, out remainingTime);
    }

    /// <summary>
    /// Accepts H:MM or H:MM:SS with any number of hours and minutes or seconds from 0 to 59, with
    /// the leading digit optional. Example: "125:05" is 125 hours 5 minutes, and "2:5" is 2 hours 5
    /// minutes. Hours too large for an int fail.
    /// </summary>
    private static bool TryParseClockDuration(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        Match match = Regex.Match(
            (text ?? string.Empty).Trim(),
            @"^(\d+):([0-5]?\d)(?::([0-5]?\d))?$");
        if (!match.Success ||
            !int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hours) ||
            !int.TryParse(match.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes))
        {
            return false;
        }

        int seconds = match.Groups[3].Success &&
                      int.TryParse(match.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedSeconds)
            ? parsedSeconds
            : 0;
        return TryCreateDuration(hours, minutes, seconds, out duration);
    }

    private static bool TryCreateDuration(int hours, int minutes, int seconds, out TimeSpan duration)
    {
        // The sum is built in long, and negative parts are clamped to zero before summing.
        long totalSeconds = ((long)Math.Max(0, hours) * 3_600L) +
                            ((long)Math.Max(0, minutes) * 60L) +
                            Math.Max(0, seconds);
        // Rejects totals that would overflow TimeSpan when converted to ticks.
        if (totalSeconds > TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerSecond)
        {
            duration = TimeSpan.Zero;
            return false;
        }

        duration = TimeSpan.FromTicks(totalSeconds * TimeSpan.TicksPerSecond);
        return true;
    }

    private static bool TryParseKoreanDuration(string? text, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        // Every part is optional, so the first match always starts at the beginning of the trimmed
        // text and may be empty. Labelled values are read only when they lead the text. An empty
        // match is rejected by the group check below.
        Match match = Regex.Match(
            (text ?? string.Empty).Trim(),
            @"(?:(?<hours>[\d,]+)\s*시간)?\s*(?:(?<minutes>[\d,]+)\s*분)?\s*(?:(?<seconds>[\d,]+)\s*초)?");
        if (!match.Success || (!match.Groups["hours"].Success && !match.Groups["minutes"].Success && !match.Groups["seconds"].Success))
        {
            return false;
        }

        int hours = ParseInvariantNumber(match.Groups["hours"].Value);
        int minutes = ParseInvariantNumber(match.Groups["minutes"].Value);
        int seconds = ParseInvariantNumber(match.Groups["seconds"].Value);
        return TryCreateDuration(hours, minutes, seconds, out duration);
    }

    /// <summary>
    /// Commas are removed before parsing. Negative, unparseable or out-of-range text yields 0.
    /// </summary>
    private static int ParseInvariantNumber(string? text)
    {
        return int.TryParse(
                   (text ?? string.Empty).Replace(",", string.Empty, StringComparison.Ordinal).Trim(),
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out int number)
            ? Math.Max(0, number)
            : 0;
    }

    /// <summary>
    /// Rebuilds the seat as an ended, ownerless session. Identity, timing, deduction and usage
    /// fields are reset to placeholders or zero. GameUsageInfo gets the session-expired control
    /// marker that HasExpirationFallbackBlockingMarker recognizes. Both AssignedMember and MemberId
    /// are cleared, so TryResolveOwner finds no owner on the next pass, and RequiresCleanup flags
    /// the seat for follow-up.
    /// </summary>
    private static SeatLayoutSnapshot CreateExpiredSeatSnapshot(SeatLayoutSnapshot seat)
    {
        return seat with
        {
            RemainingTime = "시간 만료",
            CurrentGame = "자동 종료",
            Status = "Offline",
            CurrentUserName = "-",
            MemberId = "-",
            BirthDate = "-",
            MembershipGrade = "-",
            Age = "-",
            EntryTime = "-",
            UsageDuration = "-",
            ServiceTime = "00:00",
            PauseTime = "00:00",
            TodayOrderAmount = "0원",
            PaidGameDuration = "-",
            PaidGameDeduction = "0분",
            ProductPurchaseDeduction = "0분",
            WeekdayDeduction = "0분",
            SeatDeduction = "0분",
            PaidGameHistory = "이용 내역 없음",
            RunningProcesses = "실행중인 프로세스 없음",
            GameUsageInfo = "__SESSION_EXPIRED__",
            AssignedMember = null,
            CouponSettledMinutes = 0,
            RemainingCouponValueAmount = 0,
            LastClientSyncAtUtc = string.Empty,
            SessionStartUsedValueAmount = 0,
            RequiresCleanup = true
        };
    }
}
