using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// The lock key of one coupon owner. Type and id go through the same normalization as the
    /// time_coupons lookup columns, so "guest-12" and "12" of a guest share one key.
    /// </summary>
    private static string CreateFinalSettlementOwnerLockKey(string? ownerType, string? ownerId)
    {
        var normalizedType = NormalizeTimeCouponLookupOwnerType(ownerType);
        var normalizedId = NormalizeTimeCouponLookupOwnerId(normalizedType, ownerId);
        return "owner:" + normalizedType + ":" + normalizedId.ToUpperInvariant();
    }

    /// <summary>
    /// Takes a transaction-scoped advisory lock for one settlement id or owner key. It is held
    /// until the transaction ends.
    /// </summary>
    private static void AcquireFinalSettlementCommitLock(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        string? lockKey)
    {
        var key = (lockKey ?? string.Empty).Trim();
        if (key.Length == 0)
        {
            return;
        }

        using var command = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtext(@key));", connection, transaction);
        command.Parameters.AddWithValue("key", "final-settlement-commit:" + key);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes several settlement locks, deduplicated and in ordinal order, so two transactions
    /// locking overlapping sets always lock in the same order and cannot deadlock.
    /// </summary>
    private static void AcquireFinalSettlementCommitLocks(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        IEnumerable<string> lockKeys)
    {
        foreach (var key in lockKeys
                     .Select(key => (key ?? string.Empty).Trim())
                     .Where(key => key.Length > 0)
                     .Distinct(StringComparer.Ordinal)
                     .OrderBy(key => key, StringComparer.Ordinal))
        {
            AcquireFinalSettlementCommitLock(connection, transaction, key);
        }
    }

    /// <summary>
    /// The lock every time-coupon writer passes. Owner-scoped writers take it shared
    /// (enforcementMode true) next to their owner locks; a writer that touches all owners at once,
    /// such as key rotation, takes it exclusive (false) and so waits for and blocks them all.
    /// </summary>
    private static void AcquireTimeCouponGlobalLock(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        bool enforcementMode)
    {
        using var command = new NpgsqlCommand(
            enforcementMode
                ? "SELECT pg_advisory_xact_lock_shared(@lockClass, @lockId);"
                : "SELECT pg_advisory_xact_lock(@lockClass, @lockId);",
            connection,
            transaction);
        command.Parameters.AddWithValue("lockClass", NpgsqlDbType.Integer, TimeCouponGlobalLockClass);
        command.Parameters.AddWithValue("lockId", NpgsqlDbType.Integer, TimeCouponGlobalLockId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Locks the owners of the given coupons (the same keys final settlement locks), so reads and
    /// writes of one owner's coupons are serialized. Beyond MaxIndividualTimeCouponOwnerLocks
    /// distinct owners the global lock is taken exclusive instead of one lock per owner.
    /// </summary>
    private static void AcquireTimeCouponOwnerLocks(
        NpgsqlConnection connection,
        NpgsqlTransaction? transaction,
        IEnumerable<TimeCouponSnapshot?> coupons)
    {
        var ownerKeys = coupons
            .Where(coupon => coupon is not null)
            .Select(coupon => CreateFinalSettlementOwnerLockKey(coupon!.OwnerType, coupon.OwnerId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ownerKeys.Count == 0)
        {
            return;
        }

        if (ownerKeys.Count > MaxIndividualTimeCouponOwnerLocks)
        {
            AcquireTimeCouponGlobalLock(connection, transaction, enforcementMode: false);
            return;
        }

        AcquireTimeCouponGlobalLock(connection, transaction, enforcementMode: true);
        AcquireFinalSettlementCommitLocks(connection, transaction, ownerKeys);
    }

    private static bool IsSameTimeCouponOwner(TimeCouponSnapshot coupon, string? ownerType, string? ownerId)
    {
        return string.Equals(
            CreateFinalSettlementOwnerLockKey(coupon.OwnerType, coupon.OwnerId),
            CreateFinalSettlementOwnerLockKey(ownerType, ownerId),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// A stored coupon keeps its owner: a write that would move it to another owner is refused.
    /// </summary>
    private static void EnsureTimeCouponOwnerIsImmutable(TimeCouponSnapshot? existing, TimeCouponSnapshot requested)
    {
        if (existing is not null && !IsSameTimeCouponOwner(requested, existing.OwnerType, existing.OwnerId))
        {
            throw new InvalidOperationException("Time coupon owner cannot be changed: " + requested.CouponId);
        }
    }
}
