/*
 * Persists and reads seat, settlement, time-coupon, member and mileage-grant data in PostgreSQL
 * through Npgsql, and reads the clock in the database session's time zone. Every write method
 * calls EnsureCreated, normalizes its input, opens one connection and one transaction, writes data
 * rows plus a meta timestamp, and commits, so a failure before Commit leaves nothing written. The
 * two final-settlement commits run a set of commit-lock calls, then three lookups for an existing
 * non-canceled settlement, and return that one instead of writing when found. The login
 * cancellation reverses a stored settlement: it checks seat baselines against the database,
 * restores coupon minutes at database time, and rewrites the resume seat, the source seat and the
 * settlement detail together.
 */
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Asks PostgreSQL for LOCALTIMESTAMP as text at whole-second precision and parses it back, so
    /// the result is the wall-clock time in the database session's time zone, not the host's.
    /// Fractional seconds never reach .NET because the to_char pattern has no fraction field.
    /// </summary>
    public DateTime GetDatabaseLocalNow()
    {
        EnsureCreated();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // This to_char pattern and the parse pattern below must stay in step: 'YYYY-MM-DD
        // HH24:MI:SS' produces text such as "2024-03-05 14:07:09", which only "yyyy-MM-dd
        // HH:mm:ss" accepts.
        command.CommandText = "SELECT to_char(LOCALTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS');";

        // A null or DBNull scalar converts to an empty string. That string fails TryParseExact and
        // raises the exception below rather than returning DateTime.MinValue.
        var localValue = Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        if (!DateTime.TryParseExact(
                localValue,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var localTime))
        {
            throw new InvalidOperationException("Database local time is unavailable.");
        }

        // The value is returned as Unspecified because it belongs to the database zone. Marking it
        // Local would make a later ToUniversalTime apply the host's offset instead.
        return DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Normalizes the input to UTC, sends it to PostgreSQL as Unix milliseconds, and lets the
    /// server shift it into its own TIMEZONE setting. An Unspecified input is taken as already UTC.
    /// A Local input is converted with the host's offset, so 18:00 at +09:00 becomes 09:00 UTC.
    /// </summary>
    public DateTime ConvertUtcToDatabaseLocal(DateTime utcTime)
    {
        EnsureCreated();

        var normalizedUtcTime = utcTime.Kind switch
        {
            DateTimeKind.Utc => utcTime,
            DateTimeKind.Local => utcTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(utcTime, DateTimeKind.Utc)
        };
        // With Kind set to Utc the DateTimeOffset has a zero offset, so the epoch value is exact
        // to the millisecond. For example, 1970-01-01 00:00:01.5Z gives 1500, and any ticks below
        // a millisecond are dropped.
        var epochMilliseconds = new DateTimeOffset(DateTime.SpecifyKind(normalizedUtcTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // to_timestamp takes seconds, so the millisecond count is cast to double precision and
        // divided by 1000.0 to keep the fraction (1500 becomes 1.5). AT TIME ZONE with the session
        // setting turns the timestamptz into a zone-less local timestamp, and to_char then prints
        // it without the fraction.
        command.CommandText = """
            SELECT to_char(
                (to_timestamp((@epochMilliseconds)::double precision / 1000.0)
                    AT TIME ZONE current_setting('TIMEZONE')),
                'YYYY-MM-DD HH24:MI:SS');
            """;
        // The parameter name must match @epochMilliseconds in the SQL. The value is a long, which
        // is why the SQL casts it before dividing.
        command.Parameters.AddWithValue("epochMilliseconds", epochMilliseconds);

        var localValue = Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        if (!DateTime.TryParseExact(
                localValue,
                "yyyy-MM-dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var localTime))
        {
            throw new InvalidOperationException("Database local time conversion is unavailable.");
        }

        return DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Stores the normalized seat together with the LastSeatLayoutsSavedKey meta stamp in one
    /// transaction. It returns the normalized copy, which is what was written, rather than the
    /// caller's object. The encryption key is read before the connection opens.
    /// </summary>
    public SeatLayoutSnapshot SaveSeatLayout(SeatLayoutSnapshot seat)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var storedSeat = NormalizeSeatLayoutForSave(seat);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        UpsertSeatLayout(connection, transaction, storedSeat, encryptionKey, DateTime.UtcNow);
        UpsertMeta(connection, transaction, LastSeatLayoutsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
        return storedSeat;
    }

    /// <summary>
    /// Convenience overload for callers that do not need to know whether an earlier commit already
    /// existed.
    /// </summary>
    public (SeatLayoutSnapshot Seat, SeatSettlementDetailSnapshot SettlementDetail) CommitFinalSettlement(
        IEnumerable<TimeCouponSnapshot> timeCoupons,
        SeatLayoutSnapshot seat,
        SeatSettlementDetailSnapshot settlementDetail)
    {
        return CommitFinalSettlement(timeCoupons, seat, settlementDetail, out _);
    }

    /// <summary>
    /// Commits a final settlement idempotently. After the commit-lock calls, it looks for an
    /// existing non-canceled settlement three ways: by settlement id, by member and session ticks
    /// parsed from that id, and by duplicate content. On a hit it sets alreadyCommitted, writes
    /// nothing, and returns the stored detail with the seat it names. Otherwise it writes coupons,
    /// seat, detail and meta stamps under one commitTimeUtc.
    /// </summary>
    public (SeatLayoutSnapshot Seat, SeatSettlementDetailSnapshot SettlementDetail) CommitFinalSettlement(
        IEnumerable<TimeCouponSnapshot> timeCoupons,
        SeatLayoutSnapshot seat,
        SeatSettlementDetailSnapshot settlementDetail,
        out bool alreadyCommitted)
    {
        alreadyCommitted = false;
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        // The coupons are materialized once because they are used twice, for the lock keys and for
        // the rewrite, and a lazy sequence could yield different items each time.
        var normalizedTimeCoupons = timeCoupons.ToList();
        var storedSeat = NormalizeSeatLayoutForSave(seat);
        var storedSettlementDetail = SeatSettlementDetailDefaults.Normalize(settlementDetail);
        // One timestamp feeds both meta stamps and the seat upsert, so they agree to the tick.
        var commitTimeUtc = DateTime.UtcNow;

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Builds one owner key per coupon, plus the settlement's own owner: "Guest" when
        // IsGuestUser, otherwise "Member", paired with MemberId. These run before any lookup so
        // that the existence checks below happen with them in place.
        AcquireFinalSettlementCommitLocks(
            connection,
            transaction,
            normalizedTimeCoupons
                .Select(coupon => CreateFinalSettlementOwnerLockKey(coupon.OwnerType, coupon.OwnerId))
                .Append(CreateFinalSettlementOwnerLockKey(
                    storedSettlementDetail.IsGuestUser ? "Guest" : "Member",
                    storedSettlementDetail.MemberId)));
        // The settlement-id lock comes after the owner locks. The other two commit methods keep
        // the same order, which stops two of these transactions from each holding a lock the other
        // is waiting for.
        AcquireFinalSettlementCommitLock(connection, transaction, storedSettlementDetail.SettlementId);
        // A canceled settlement with the same id does not count as committed. The call falls
        // through to the write path, and UpsertSeatSettlementDetail stores the new detail under
        // that id.
        if (TryLoadSeatSettlementDetailById(
                connection,
                transaction,
                encryptionKey,
                storedSettlementDetail.SettlementId,
                out var existingSettlementDetail) &&
            !SettlementCancellationPolicy.IsCanceled(existingSettlementDetail))
        {
            alreadyCommitted = true;
            // The seat number comes from the stored detail, with the incoming seat as fallback
            // input. If that seat no longer loads, the normalized incoming seat is returned
            // instead.
            var existingSeatNumber = ResolveFinalSettlementSeatNumber(existingSettlementDetail, storedSeat);
            var existingSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                existingSeatNumber) ?? storedSeat;
            // The transaction is committed even though nothing was written, so the early return
            // ends it normally rather than through a rollback on dispose.
            transaction.Commit();
            return (existingSeat, existingSettlementDetail);
        }

        // This second check runs only when the settlement id parses to session ticks. It catches
        // the same member session already committed under a different settlement id.
        if (TryParseFinalSettlementSessionTicks(storedSettlementDetail.SettlementId, out var sessionTicks) &&
            TryLoadSeatSettlementDetailBySession(
                connection,
                transaction,
                encryptionKey,
                storedSettlementDetail.MemberId,
                sessionTicks,
                out var existingSessionSettlementDetail) &&
            !SettlementCancellationPolicy.IsCanceled(existingSessionSettlementDetail))
        {
            alreadyCommitted = true;
            var existingSeatNumber = ResolveFinalSettlementSeatNumber(existingSessionSettlementDetail, storedSeat);
            var existingSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                existingSeatNumber) ?? storedSeat;
            transaction.Commit();
            return (existingSeat, existingSessionSettlementDetail);
        }

        // The third check matches on the settlement content itself, for a repeat that carries
        // neither the same id nor a parsable session.
        if (TryFindDuplicateSeatSettlementDetail(
                connection,
                transaction,
                encryptionKey,
                storedSettlementDetail,
                out var duplicateSettlementDetail) &&
            !SettlementCancellationPolicy.IsCanceled(duplicateSettlementDetail))
        {
            alreadyCommitted = true;
            var duplicateSeatNumber = ResolveFinalSettlementSeatNumber(duplicateSettlementDetail, storedSeat);
            var duplicateSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                duplicateSeatNumber) ?? storedSeat;
            transaction.Commit();
            return (duplicateSeat, duplicateSettlementDetail);
        }

        // forceRewrite is false. The full coupon list passed here is written through
        // RewriteTimeCoupons rather than through per-coupon upserts.
        RewriteTimeCoupons(connection, transaction, normalizedTimeCoupons, encryptionKey, forceRewrite: false);
        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, commitTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        UpsertSeatLayout(connection, transaction, storedSeat, encryptionKey, commitTimeUtc);
        UpsertMeta(connection, transaction, LastSeatLayoutsSavedKey, commitTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        // The settlement detail is written last, so a failure in the coupon or seat writes aborts
        // the transaction before any detail row exists.
        UpsertSeatSettlementDetail(connection, transaction, storedSettlementDetail, encryptionKey);
        transaction.Commit();
        return (storedSeat, storedSettlementDetail);
    }

    /// <summary>
    /// Overload that discards the alreadyCommitted flag.
    /// </summary>
    public (SeatLayoutSnapshot Seat, SeatSettlementDetailSnapshot SettlementDetail) CommitFinalSettlementForOwnerCoupons(
        IEnumerable<TimeCouponSnapshot> ownerTimeCoupons,
        SeatLayoutSnapshot seat,
        SeatSettlementDetailSnapshot settlementDetail)
    {
        return CommitFinalSettlementForOwnerCoupons(ownerTimeCoupons, seat, settlementDetail, out _);
    }

    /// <summary>
    /// Owner-scoped variant in which the payload holds coupons of the settlement's owner only. It
    /// validates the payload before any I/O and runs the same three idempotency checks. It then
    /// loads the owner's stored coupons and passes them, with the payload, to
    /// EnsureFinalSettlementOwnerCouponsAreCurrent before writing anything. Coupons are upserted
    /// one at a time, so only the ids in the payload are touched.
    /// </summary>
    public (SeatLayoutSnapshot Seat, SeatSettlementDetailSnapshot SettlementDetail) CommitFinalSettlementForOwnerCoupons(
        IEnumerable<TimeCouponSnapshot> ownerTimeCoupons,
        SeatLayoutSnapshot seat,
        SeatSettlementDetailSnapshot settlementDetail,
        out bool alreadyCommitted)
    {
        alreadyCommitted = false;
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedTimeCoupons = ownerTimeCoupons.ToList();
        var storedSettlementDetail = SeatSettlementDetailDefaults.Normalize(settlementDetail);
        // The owner is derived from the settlement detail, never from the coupons, and both parts
        // go through the same normalizers used for the coupon comparison below.
        var ownerType = NormalizeTimeCouponLookupOwnerType(storedSettlementDetail.IsGuestUser ? "Guest" : "Member");
        var ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, storedSettlementDetail.MemberId);

        // The payload is owner-scoped, so duplicates or another owner's coupon should fail before DB I/O.
        var couponIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The checks run in this order: an empty id fails first, then a repeated id (compared
        // case-insensitively, so "A1" and "a1" collide), then a coupon belonging to another owner.
        foreach (var coupon in normalizedTimeCoupons)
        {
            if (string.IsNullOrWhiteSpace(coupon.CouponId))
            {
                throw new InvalidOperationException("Time coupon id cannot be empty.");
            }

            if (!couponIds.Add(coupon.CouponId))
            {
                throw new InvalidOperationException($"Duplicate time coupon id: {coupon.CouponId}");
            }

            if (!IsSameTimeCouponOwner(coupon, ownerType, ownerId))
            {
                throw new InvalidOperationException("Final settlement owner coupon commit contains another owner coupon.");
            }
        }

        var storedSeat = NormalizeSeatLayoutForSave(seat);
        var commitTimeUtc = DateTime.UtcNow;

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // A single owner lock is enough here, because the loop above proved that every coupon has
        // this one owner.
        AcquireFinalSettlementCommitLock(connection, transaction, CreateFinalSettlementOwnerLockKey(ownerType, ownerId));
        AcquireFinalSettlementCommitLock(connection, transaction, storedSettlementDetail.SettlementId);
        if (TryLoadSeatSettlementDetailById(
                connection,
                transaction,
                encryptionKey,
                storedSettlementDetail.SettlementId,
                out var existingSettlementDetail) &&
            !SettlementCancellationPolicy.IsCanceled(existingSettlementDetail))
        {
            alreadyCommitted = true;
            var existingSeatNumber = ResolveFinalSettlementSeatNumber(existingSettlementDetail, storedSeat);
            var existingSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                existingSeatNumber) ?? storedSeat;
            transaction.Commit();
            return (existingSeat, existingSettlementDetail);
        }

        if (TryParseFinalSettlementSessionTicks(storedSettlementDetail.SettlementId, out var sessionTicks) &&
            TryLoadSeatSettlementDetailBySession(
                connection,
                transaction,
                encryptionKey,
                storedSettlementDetail.MemberId,
                sessionTicks,
                out var existingSessionSettlementDetail) &&
            !SettlementCancellationPolicy.IsCanceled(existingSessionSettlementDetail))
        {
            alreadyCommitted = true;
            var existingSeatNumber = ResolveFinalSettlementSeatNumber(existingSessionSettlementDetail, storedSeat);
            var existingSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                existingSeatNumber) ?? storedSeat;
            transaction.Commit();
            return (existingSeat, existingSessionSettlementDetail);
        }

        if (TryFindDuplicateSeatSettlementDetail(
                connection,
                transaction,
                encryptionKey,
                storedSettlementDetail,
                out var duplicateSettlementDetail) &&
            !SettlementCancellationPolicy.IsCanceled(duplicateSettlementDetail))
        {
            alreadyCommitted = true;
            var duplicateSeatNumber = ResolveFinalSettlementSeatNumber(duplicateSettlementDetail, storedSeat);
            var duplicateSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                duplicateSeatNumber) ?? storedSeat;
            transaction.Commit();
            return (duplicateSeat, duplicateSettlementDetail);
        }

        // The stored coupons are read after the locks and idempotency checks, and no write happens
        // until the Ensure call below returns.
        var currentOwnerCoupons = LoadTimeCouponsForOwnerForSettlementCommit(
            connection,
            transaction,
            encryptionKey,
            ownerType,
            ownerId);
        EnsureFinalSettlementOwnerCouponsAreCurrent(currentOwnerCoupons, normalizedTimeCoupons, ownerType, ownerId);

        // Each payload coupon is upserted on its own, so this owner's stored coupons that are
        // absent from the payload are left as they are.
        foreach (var coupon in normalizedTimeCoupons)
        {
            UpsertTimeCoupon(connection, transaction, coupon, encryptionKey);
        }

        UpsertMeta(connection, transaction, LastTimeCouponsSavedKey, commitTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        UpsertSeatLayout(connection, transaction, storedSeat, encryptionKey, commitTimeUtc);
        UpsertMeta(connection, transaction, LastSeatLayoutsSavedKey, commitTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        UpsertSeatSettlementDetail(connection, transaction, storedSettlementDetail, encryptionKey);
        transaction.Commit();
        return (storedSeat, storedSettlementDetail);
    }

    /// <summary>
    /// Reverses a committed settlement when its owner logs in again. It restores coupon minutes and
    /// puts the session back on a resume seat. The baselines are the seats as the caller last read
    /// them, and sourceSeat and resumeSeat are the caller's changes. Both are checked against the
    /// database before merging. If the settlement is already canceled, it sets alreadyCanceled and
    /// returns the current stored state without writing.
    /// </summary>
    public (
        IReadOnlyList<TimeCouponSnapshot> OwnerTimeCoupons,
        SeatLayoutSnapshot SourceSeat,
        SeatLayoutSnapshot ResumeSeat,
        SeatSettlementDetailSnapshot CanceledSettlementDetail
        ) CommitSettlementCancellationForLogin(
            IEnumerable<TimeCouponSnapshot> ownerTimeCoupons,
            string ownerType,
            string ownerId,
            SeatLayoutSnapshot sourceSeatBaseline,
            SeatLayoutSnapshot resumeSeatBaseline,
            SeatLayoutSnapshot sourceSeat,
            SeatLayoutSnapshot resumeSeat,
            SeatSettlementDetailSnapshot canceledSettlementDetail,
            out bool alreadyCanceled)
    {
        alreadyCanceled = false;
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedOwnerType = NormalizeTimeCouponLookupOwnerType(ownerType);
        var normalizedOwnerId = NormalizeTimeCouponLookupOwnerId(normalizedOwnerType, ownerId);
        // An owner id that is blank after normalization is rejected, because it is both the lock
        // key and the value compared against the stored settlement.
        if (string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            throw new InvalidOperationException("Settlement cancellation owner id is required.");
        }

        // A null sequence is treated as empty and null entries are dropped. In the loop below,
        // ownership is checked before id emptiness and duplication.
        var normalizedTimeCoupons = (ownerTimeCoupons ?? Array.Empty<TimeCouponSnapshot>())
            .Where(coupon => coupon is not null)
            .ToList();
        var couponIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var coupon in normalizedTimeCoupons)
        {
            var couponOwnerType = NormalizeTimeCouponLookupOwnerType(coupon.OwnerType);
            var couponOwnerId = NormalizeTimeCouponLookupOwnerId(couponOwnerType, coupon.OwnerId);
            if (!string.Equals(couponOwnerType, normalizedOwnerType, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(couponOwnerId, normalizedOwnerId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Settlement cancellation coupon contains another owner coupon.");
            }

            if (string.IsNullOrWhiteSpace(coupon.CouponId))
            {
                throw new InvalidOperationException("Time coupon id cannot be empty.");
            }

            if (!couponIds.Add(coupon.CouponId))
            {
                throw new InvalidOperationException($"Duplicate time coupon id: {coupon.CouponId}");
            }
        }

        // Each baseline must name the same PC as its requested seat. Otherwise the baseline
        // comparison below would check a different row than the one being written.
        var expectedSourceSeat = NormalizeSeatLayoutForSave(sourceSeatBaseline);
        var expectedResumeSeat = NormalizeSeatLayoutForSave(resumeSeatBaseline);
        var storedSourceSeat = NormalizeSeatLayoutForSave(sourceSeat);
        var storedResumeSeat = NormalizeSeatLayoutForSave(resumeSeat);
        if (!string.Equals(expectedSourceSeat.PcNumber, storedSourceSeat.PcNumber, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(expectedResumeSeat.PcNumber, storedResumeSeat.PcNumber, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Settlement cancellation seat baseline does not match the requested seat.");
        }

        var storedDetail = SeatSettlementDetailDefaults.Normalize(canceledSettlementDetail);
        // The settlement id is both the second lock key and the lookup key, so a blank id stops
        // the method here.
        if (string.IsNullOrWhiteSpace(storedDetail.SettlementId))
        {
            throw new InvalidOperationException("Settlement cancellation id is required.");
        }

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        AcquireFinalSettlementCommitLock(
            connection,
            transaction,
            CreateFinalSettlementOwnerLockKey(normalizedOwnerType, normalizedOwnerId));
        AcquireFinalSettlementCommitLock(connection, transaction, storedDetail.SettlementId);

        if (!TryLoadSeatSettlementDetailById(
                connection,
                transaction,
                encryptionKey,
                storedDetail.SettlementId,
                out var existingDetail))
        {
            throw new InvalidOperationException("The settlement to cancel was not found.");
        }

        // The stored MemberId is normalized with the requested owner type before comparison, so
        // the same spelling rules apply on both sides.
        if (!string.Equals(
                NormalizeTimeCouponLookupOwnerId(normalizedOwnerType, existingDetail.MemberId),
                normalizedOwnerId,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The settlement cancellation owner does not match the stored settlement.");
        }

        // The requested source seat must be the stored settlement's seat, compared trimmed and
        // case-insensitively, so " pc01 " matches "PC01".
        if (!string.Equals(
                (existingDetail.SeatNumber ?? string.Empty).Trim(),
                (storedSourceSeat.PcNumber ?? string.Empty).Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The settlement cancellation source seat does not match the stored settlement.");
        }

        // Already canceled: the method returns what the database holds now and writes nothing. The
        // resume seat number comes from the stored ResumePcNumber, or from the request when that
        // field is blank. A missing seat raises SettlementResumeUnavailableException rather than
        // InvalidOperationException.
        if (SettlementCancellationPolicy.IsCanceled(existingDetail))
        {
            alreadyCanceled = true;
            var canceledSourceSeatNumber = (existingDetail.SeatNumber ?? string.Empty).Trim();
            var canceledResumeSeatNumber = string.IsNullOrWhiteSpace(existingDetail.ResumePcNumber)
                ? (storedResumeSeat.PcNumber ?? string.Empty).Trim()
                : existingDetail.ResumePcNumber.Trim();
            var canceledSourceSeat = LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                canceledSourceSeatNumber)
                ?? throw new SettlementResumeUnavailableException("The already-resumed settlement source seat is no longer available.");
            // When the source and resume numbers are equal, the loaded object is reused instead of
            // loading the same row twice.
            var canceledResumeSeat = string.Equals(
                    canceledSourceSeatNumber,
                    canceledResumeSeatNumber,
                    StringComparison.OrdinalIgnoreCase)
                ? canceledSourceSeat
                : LoadSeatLayoutForSettlementCommit(
                    connection,
                    transaction,
                    encryptionKey,
                    canceledResumeSeatNumber)
                    ?? throw new SettlementResumeUnavailableException("The already-resumed settlement resume seat is no longer available.");
            var canceledOwnerCoupons = LoadTimeCouponsForOwnerForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                normalizedOwnerType,
                normalizedOwnerId);
            transaction.Commit();
            return (canceledOwnerCoupons, canceledSourceSeat, canceledResumeSeat, existingDetail);
        }

        // The current seat is loaded by the baseline's PC number, which the earlier check tied to
        // the requested one.
        var originalSeat = LoadSeatLayoutForSettlementCommit(
            connection,
            transaction,
            encryptionKey,
            expectedSourceSeat.PcNumber)
            ?? throw new InvalidOperationException("Settlement cancellation source seat was not found.");
        var sameSourceAndResumePc = string.Equals(
            expectedSourceSeat.PcNumber,
            expectedResumeSeat.PcNumber,
            StringComparison.OrdinalIgnoreCase);
        var currentResumeSeat = sameSourceAndResumePc
            ? originalSeat
            : LoadSeatLayoutForSettlementCommit(
                connection,
                transaction,
                encryptionKey,
                expectedResumeSeat.PcNumber)
                ?? throw new InvalidOperationException("Settlement cancellation resume seat was not found.");
        // If either stored seat no longer matches what the caller read, the method stops with a
        // retry message, so the caller's changes are not merged onto a different state.
        if (!IsSettlementCancellationSeatBaselineCurrent(expectedSourceSeat, originalSeat) ||
            !IsSettlementCancellationSeatBaselineCurrent(expectedResumeSeat, currentResumeSeat))
        {
            throw new InvalidOperationException("Settlement cancellation seat changed while the login was being prepared. Please retry.");
        }

        // The merged result replaces the resumeSeat parameter. When source and resume are the same
        // PC, the source merge is skipped, because storedSourceSeat is later set to this same
        // merged seat.
        resumeSeat = MergeSettlementCancellationSeatMutation(
            currentResumeSeat,
            expectedResumeSeat,
            storedResumeSeat);
        if (!sameSourceAndResumePc)
        {
            storedSourceSeat = MergeSettlementCancellationSeatMutation(
                originalSeat,
                expectedSourceSeat,
                storedSourceSeat);
        }

        var ownerCoupons = LoadTimeCouponsForOwnerForSettlementCommit(
            connection,
            transaction,
            encryptionKey,
            normalizedOwnerType,
            normalizedOwnerId);
        // Cancellation time is taken from the database inside the transaction. It drives the
        // eligibility check, CanceledAtUtc, and the seat and meta timestamps.
        var cancellationTimeUtc = GetDatabaseUtcNowForSettlementCommit(connection, transaction);
        var restoration = SettlementCancellationPolicy.ResolveLoginResumeRestoration(existingDetail);
        var eligibility = SettlementCancellationPolicy.EvaluateLoginResume(
            existingDetail,
            cancellationTimeUtc,
            resumeSeat.PcNumber,
            restoration.RestoreMinutes);
        if (!eligibility.CanCancel)
        {
            throw new InvalidOperationException($"Settlement cancellation is not allowed: {eligibility.Reason}.");
        }

        // Database-local time drives coupon restoration, the remaining-time figures and the resume
        // seat's EntryTime.
        var cancellationLocalTime = GetDatabaseLocalNowForSettlementCommit(connection, transaction);
        // Usage is measured before any restoration, so SessionStartUsedValueAmount below reflects
        // the coupons as they stood at settlement.
        var originalUsedValueAmount = TimeBillingCalculator.GetUsedValueAmount(
            ownerCoupons,
            normalizedOwnerType,
            normalizedOwnerId);
        // When RestoreMinutes is zero or less, the coupons are copied unchanged and the calculator
        // is not called.
        var restoredOwnerCoupons = restoration.RestoreMinutes > 0
            ? TimeBillingCalculator.RestoreSettlementBaseMinutes(
                    ownerCoupons,
                    normalizedOwnerType,
                    normalizedOwnerId,
                    restoration.RestoreMinutes,
                    cancellationLocalTime)
                .ToList()
            : ownerCoupons.ToList();
        // The counted difference is clamped to between 0 and RestoreMinutes. With RestoreMinutes
        // 30, a count of 45 becomes 30 and a count of -5 becomes 0.
        var restoredMinutes = Math.Clamp(
            TimeBillingCalculator.CountRestoredMinutes(ownerCoupons, restoredOwnerCoupons),
            0,
            restoration.RestoreMinutes);
        // Base charge still owed after the restore, floored at zero. With a base of 60 and 30
        // restored minutes, the result is 30.
        var remainingBaseChargeMinutes = Math.Max(0, restoration.BaseChargeMinutes - restoredMinutes);
        var resumeSeatElapsedMinutes = SettlementCancellationPolicy.ResolveResumeSeatElapsedMinutes(
            restoration.ActualUsedMinutes,
            remainingBaseChargeMinutes);
        var restoredRemainingMinutes = TimeBillingCalculator.GetRemainingMinutes(
            restoredOwnerCoupons,
            normalizedOwnerType,
            normalizedOwnerId,
            cancellationLocalTime);
        // This check runs before any write, so throwing here leaves the transaction uncommitted
        // and it is rolled back on dispose.
        if (restoredRemainingMinutes <= 0)
        {
            throw new SettlementResumeUnavailableException("Settlement resume requires usable remaining time.");
        }

        var restoredRemainingValueAmount = TimeBillingCalculator.GetRemainingValueAmount(
            restoredOwnerCoupons,
            normalizedOwnerType,
            normalizedOwnerId,
            cancellationLocalTime);
        // EntryTime is local now minus the elapsed minutes, so 14:00 with 25 elapsed gives
        // "…13:35:00". SessionStartUsedValueAmount subtracts the settlement's UsedAmount (floored
        // at 0) from the prior usage and floors the result at 0. For example, 5000 minus 3000
        // gives 2000.
        resumeSeat = resumeSeat with
        {
            RemainingTime = FormatSettlementResumeSeatDuration(
                SettlementCancellationPolicy.ResolveResumeSeatRemainingMinutes(
                    remainingBaseChargeMinutes,
                    restoredRemainingMinutes,
                    restoration.ActualUsedMinutes)),
            EntryTime = cancellationLocalTime
                .AddMinutes(-resumeSeatElapsedMinutes)
                .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            UsageDuration = FormatSettlementResumeSeatDuration(resumeSeatElapsedMinutes),
            AssignedMember = resumeSeat.AssignedMember is null
                ? null
                : resumeSeat.AssignedMember with
                {
                    RemainingTime = TimeBillingCalculator.FormatRemainingTimeText(restoredRemainingMinutes)
                },
            RemainingCouponValueAmount = Math.Max(0, restoredRemainingValueAmount),
            CouponSettledMinutes = remainingBaseChargeMinutes,
            SessionStartUsedValueAmount = Math.Max(0, originalUsedValueAmount - Math.Max(0, existingDetail.UsedAmount))
        };
        // The request contributes only CancellationSource, and a blank value defaults to
        // "client-login".
        var cancellationSource = string.IsNullOrWhiteSpace(storedDetail.CancellationSource)
            ? "client-login"
            : storedDetail.CancellationSource;
        // The canceled detail is built from the stored settlement, not from the caller's detail.
        // Only the cancellation fields change.
        var canceledDetail = SeatSettlementDetailDefaults.Normalize(existingDetail with
        {
            CanceledAtUtc = cancellationTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            CancellationSource = cancellationSource,
            ResumePcNumber = resumeSeat.PcNumber,
            RestoredMinutes = restoredMinutes
        });

        // Coupons with blank ids are skipped. ToDictionary throws if two stored ids differ only by
        // case.
        var existingOwnerCouponById = ownerCoupons
            .Where(coupon => !string.IsNullOrWhiteSpace(coupon.CouponId))
            .ToDictionary(coupon => coupon.CouponId, coupon => coupon, StringComparer.OrdinalIgnoreCase);
        var couponsChanged = false;
        // Only coupons that differ from their stored version, or are new, are written. The coupon
        // meta stamp moves only when at least one was written.
        foreach (var restoredCoupon in restoredOwnerCoupons)
        {
            if (existingOwnerCouponById.TryGetValue(restoredCoupon.CouponId, out var existingCoupon) &&
                existingCoupon.Equals(restoredCoupon))
            {
                continue;
            }

            UpsertTimeCoupon(connection, transaction, restoredCoupon, encryptionKey);
            couponsChanged = true;
        }

        if (couponsChanged)
        {
            UpsertMeta(
                connection,
                transaction,
                LastTimeCouponsSavedKey,
                cancellationTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }

        // The resume seat is written first. When it is the same PC as the source, storedSourceSeat
        // becomes that seat, so the row is written once and both returned seats are identical.
        UpsertSeatLayout(connection, transaction, resumeSeat, encryptionKey, cancellationTimeUtc);
        if (sameSourceAndResumePc)
        {
            storedSourceSeat = resumeSeat;
        }
        else
        {
            UpsertSeatLayout(connection, transaction, storedSourceSeat, encryptionKey, cancellationTimeUtc);
        }

        var seatSavedAt = cancellationTimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        UpsertMeta(connection, transaction, LastSeatLayoutsSavedKey, seatSavedAt);
        // The canceled detail is written last in the same transaction, so it only lands together
        // with the coupon and seat changes.
        UpsertSeatSettlementDetail(connection, transaction, canceledDetail, encryptionKey);
        transaction.Commit();
        return (restoredOwnerCoupons, storedSourceSeat, resumeSeat, canceledDetail);
    }

    /// <summary>
    /// Replaces the stored member set through RewriteMembers. It then deletes identity-check
    /// history for the listed member ids and stamps both the save time and the member payload
    /// sanitized version.
    /// </summary>
    public void SaveMembers(
        IEnumerable<MemberProfileSnapshot> members,
        IReadOnlyCollection<string>? resetIdentityCheckHistoryMemberIds = null)
    {
        EnsureCreated();

        var normalizedMembers = members.ToList();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // RewriteMembers takes this lock as well; it is taken here first so that the key is read
        // under it.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var encryptionKey = GetCurrentEncryptionKey();
        RewriteMembers(
            connection,
            transaction,
            normalizedMembers,
            encryptionKey);
        // A null list means no resets. Ids that normalize to empty are skipped, and repeats
        // differing only by case are deleted once.
        foreach (var memberId in (resetIdentityCheckHistoryMemberIds ?? Array.Empty<string>())
                     .Select(memberId => InputSecurity.NormalizeMemberIdentifier(memberId, 100, ""))
                     .Where(memberId => memberId.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            DeleteMemberIdentityCheckHistory(connection, transaction, memberId);
        }
        UpsertMeta(connection, transaction, LastMembersSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        // The sanitized-version meta is stamped on every save, so it records the version of the
        // payload just written.
        UpsertMeta(connection, transaction, MemberPayloadSanitizedVersionMetaKey, CurrentMemberPayloadSanitizedVersion);
        transaction.Commit();
    }

    /// <summary>
    /// Normalizes each grant and keeps only those with a grant id, a member id and a positive
    /// OriginalAmount. A grant of 0 is dropped before it reaches the database. The key is read
    /// before the connection opens.
    /// </summary>
    public void SaveMemberMileageGrants(IEnumerable<MemberMileageGrantSnapshot> grants)
    {
        EnsureCreated();

        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedGrants = grants.Select(NormalizeMemberMileageGrant).Where(grant =>
            !string.IsNullOrWhiteSpace(grant.GrantId) &&
            !string.IsNullOrWhiteSpace(grant.MemberId) &&
            grant.OriginalAmount > 0).ToList();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Only the filtered grants are passed on, so the rewrite sees none of the dropped ones.
        RewriteMemberMileageGrants(connection, transaction, normalizedGrants, encryptionKey);
        UpsertMeta(connection, transaction, LastMemberMileageGrantsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }
}
