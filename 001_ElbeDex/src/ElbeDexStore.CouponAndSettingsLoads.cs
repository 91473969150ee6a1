/*
 * Reads records and settings back from PostgreSQL for the store. Each public loader first calls
 * EnsureCreated, takes the current encryption key and opens its own connection. It then selects
 * encrypted JSON payloads, decrypts them and deserializes them with the shared SerializerOptions.
 * The list loaders keep the SQL row order and skip payloads that deserialize to null. The
 * time-coupon loaders narrow rows in SQL by owner or purchase date and may filter again in memory.
 * Each settings loader reads one meta row by key, returns defaults when it is missing or blank,
 * and parses the stored text as plain JSON if decryption or parsing of the decrypted text throws.
 */
using Npgsql;
using System.Text.Json;
using NpgsqlTypes;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Matches a phone-style keyword against the digits of a value. The keyword may hold only ASCII
    /// digits, whitespace, parentheses, plus and minus, and must contain at least two digits. For
    /// example, keyword "(12) 34" reduces to "1234". A value whose normalized form has the digits
    /// "01012345678" then matches, because "1234" appears in it as a contiguous run.
    /// </summary>
    private static bool ContainsMemberPhoneSearchText(string value, string keyword)
    {
        // A blank value, or a keyword with any letter or other symbol, returns false before any
        // digit work is done. An empty keyword passes the All check but is stopped by the length
        // test below.
        if (string.IsNullOrWhiteSpace(value) ||
            !keyword.All(character => char.IsAsciiDigit(character) ||
                                      char.IsWhiteSpace(character) ||
                                      character is '(' or ')' or '+' or '-'))
        {
            return false;
        }

        // Only digits are compared on both sides, so "+1 (234)" and "1-234" both reduce to "1234".
        var phoneKeyword = new string(keyword.Where(char.IsAsciiDigit).ToArray());
        // With zero or one digit left, the keyword never matches, so a single digit doesn't hit
        // every phone number.
        if (phoneKeyword.Length < 2)
        {
            return false;
        }

        // The value goes through the same normalization as the plain text search before its digits
        // are taken.
        var normalizedPhone = new string(NormalizeMemberSearchText(value).Where(char.IsAsciiDigit).ToArray());
        return normalizedPhone.Contains(phoneKeyword, StringComparison.Ordinal);
    }

    /// <summary>
    /// Plain text match: the value is normalized but the keyword is used as given. The comparison
    /// is ordinal and ignores case, and a blank value never matches.
    /// </summary>
    private static bool ContainsMemberSearchText(string value, string keyword)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               NormalizeMemberSearchText(value).Contains(keyword, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both search helpers route through this one call, so they apply identical normalization to
    /// stored values.
    /// </summary>
    private static string NormalizeMemberSearchText(string value)
    {
        return InputSecurity.NormalizeMemberSearchText(value);
    }

    /// <summary>
    /// Returns every mileage grant, ordered by expiry with undated grants last, then by update
    /// time, and then by row_key so ties keep a fixed order. Each non-null grant passes through
    /// NormalizeMemberMileageGrant before it is added.
    /// </summary>
    public IReadOnlyList<MemberMileageGrantSnapshot> LoadMemberMileageGrants()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var grants = new List<MemberMileageGrantSnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM member_mileage_grants
ORDER BY expires_at_utc ASC NULLS LAST, updated_at_utc ASC, row_key ASC;
""";

        using var reader = command.ExecuteReader();
        // One JsonDecryptReader bound to the key serves the whole loop and is disposed when the
        // method returns.
        using var decryptReader = new EncryptionServices.JsonDecryptReader(encryptionKey);
        while (reader.Read())
        {
            var json = reader.GetString(0);
            var grant = decryptReader.Deserialize<MemberMileageGrantSnapshot>(json, SerializerOptions);
            if (grant is not null)
            {
                grants.Add(NormalizeMemberMileageGrant(grant));
            }
        }

        return grants;
    }

    /// <summary>
    /// Returns every rate plan in sort_order, with row_key breaking ties. Each row is decrypted
    /// with EncryptionServices.Decrypt before deserialization, and null results are dropped.
    /// </summary>
    public IReadOnlyList<RatePlanSnapshot> LoadRatePlans()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var plans = new List<RatePlanSnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM rate_plans
ORDER BY sort_order ASC, row_key ASC;
""";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = reader.GetString(0);
            json = EncryptionServices.Decrypt(json, encryptionKey);
            var plan = JsonSerializer.Deserialize<RatePlanSnapshot>(json, SerializerOptions);
            if (plan is not null)
            {
                plans.Add(plan);
            }
        }

        return plans;
    }

    /// <summary>
    /// Uses a predicate that accepts every coupon, so only payloads that deserialize to null are
    /// skipped.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCoupons()
    {
        return LoadTimeCoupons(_ => true);
    }

    /// <summary>
    /// The predicate runs in memory after decryption, because the payload is encrypted in the table
    /// and its content can't be filtered in SQL. Rows are read in sort_order, then row_key.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCoupons(Func<TimeCouponSnapshot, bool> predicate)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var coupons = new List<TimeCouponSnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM time_coupons
ORDER BY sort_order ASC, row_key ASC;
""";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = reader.GetString(0);
            json = EncryptionServices.Decrypt(json, encryptionKey);
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
            if (coupon is not null && predicate(coupon))
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Loads coupons that may relate to payments in a UTC range. The SQL only prefilters on
    /// purchased_at_local; the predicate makes the final choice.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsForPaymentRange(
        Func<TimeCouponSnapshot, bool> predicate,
        DateTime startUtc,
        DateTime endUtc)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        // Each end of the window is widened by two days, so a coupon whose stored local purchase
        // time sits near the range edge is still fetched.
        const double payloadDateToleranceDays = 2;

        // A Local value is converted to UTC. A Utc or Unspecified value is relabeled as UTC
        // without shifting its clock time.
        var startUtcValue = startUtc.Kind == DateTimeKind.Local
            ? startUtc.ToUniversalTime()
            : DateTime.SpecifyKind(startUtc, DateTimeKind.Utc);
        var endUtcValue = endUtc.Kind == DateTimeKind.Local
            ? endUtc.ToUniversalTime()
            : DateTime.SpecifyKind(endUtc, DateTimeKind.Utc);
        // Example: with startUtc at 00:00 UTC on some day and the machine at UTC+9, the local time
        // is 09:00 that day. Subtracting the tolerance gives 09:00 two days earlier. The
        // Unspecified kind matches the parameter type, which is timestamp without time zone.
        var startLocal = DateTime.SpecifyKind(
            startUtcValue.ToLocalTime() - TimeSpan.FromDays(payloadDateToleranceDays),
            DateTimeKind.Unspecified);
        var endLocal = DateTime.SpecifyKind(
            endUtcValue.ToLocalTime() + TimeSpan.FromDays(payloadDateToleranceDays),
            DateTimeKind.Unspecified);
        var coupons = new List<TimeCouponSnapshot>();

        using var connection = OpenConnection();
        // Until the meta row holds the current backfill version, the column filter is skipped.
        // Every coupon is then scanned through LoadTimeCoupons with the same predicate. That call
        // opens a second connection while this one is still open.
        if (!IsMetaValue(
                connection,
                TimeCouponPaymentCancelStampsBackfilledMetaKey,
                CurrentTimeCouponPaymentCancelStampsBackfillVersion))
        {
            return LoadTimeCoupons(predicate);
        }

        using var command = connection.CreateCommand();
        // Undated rows and rows flagged has_payment_cancel_stamp are returned whatever their date,
        // so the predicate still sees them.
        command.CommandText = """
SELECT payload
FROM time_coupons
WHERE purchased_at_local IS NULL
   OR (purchased_at_local >= @startLocal AND purchased_at_local < @endLocal)
   OR has_payment_cancel_stamp
ORDER BY sort_order ASC, row_key ASC;
""";
        command.Parameters.Add("startLocal", NpgsqlDbType.Timestamp).Value = startLocal;
        command.Parameters.Add("endLocal", NpgsqlDbType.Timestamp).Value = endLocal;

        using var reader = command.ExecuteReader();
        using var decryptReader = new EncryptionServices.JsonDecryptReader(encryptionKey);
        while (reader.Read())
        {
            var coupon = decryptReader.Deserialize<TimeCouponSnapshot>(reader.GetString(0), SerializerOptions);
            if (coupon is not null && predicate(coupon))
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Returns rows whose owner_type is not exactly "Member". A row with a NULL owner_type is
    /// excluded too, since a comparison with NULL is not true in SQL.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsPossiblyOwnedByGuests()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var coupons = new List<TimeCouponSnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM time_coupons
WHERE owner_type <> @memberOwnerType
ORDER BY sort_order ASC, row_key ASC;
""";
        command.Parameters.AddWithValue("memberOwnerType", "Member");

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = reader.GetString(0);
            json = EncryptionServices.Decrypt(json, encryptionKey);
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
            if (coupon is not null)
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Returns coupons whose payload purchase time lies in the half-open range [start,
    /// endExclusive), newest first. Both bounds are normalized the same way as the stored values
    /// before they are compared.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsPurchasedBetween(
        DateTime startLocal,
        DateTime endExclusiveLocal)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var start = NormalizeTimeCouponPurchasedAtLocal(startLocal);
        var endExclusive = NormalizeTimeCouponPurchasedAtLocal(endExclusiveLocal);
        // Reversed bounds are swapped rather than rejected: start 10:00 and end 08:00 become the
        // range [08:00, 10:00).
        if (endExclusive < start)
        {
            (start, endExclusive) = (endExclusive, start);
        }

        // Equal bounds form an empty half-open range, so an empty array is returned without
        // opening a connection.
        if (endExclusive == start)
        {
            return Array.Empty<TimeCouponSnapshot>();
        }

        var coupons = new List<TimeCouponSnapshot>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Undated rows are fetched here, but the in-memory check below drops them unless their
        // payload carries a parsable time in range.
        command.CommandText = """
SELECT payload
FROM time_coupons
WHERE (purchased_at_local >= @startLocal AND purchased_at_local < @endExclusiveLocal)
   OR purchased_at_local IS NULL
ORDER BY purchased_at_local DESC NULLS LAST, row_key DESC;
""";
        command.Parameters.Add("startLocal", NpgsqlDbType.Timestamp).Value = start;
        command.Parameters.Add("endExclusiveLocal", NpgsqlDbType.Timestamp).Value = endExclusive;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
            // The payload's PurchasedAtLocal decides inclusion, not the column. A coupon whose
            // time can't be parsed, or falls outside the range, is left out even if SQL returned
            // it.
            if (coupon is not null &&
                TryParseTimeCouponPurchasedAtLocal(coupon.PurchasedAtLocal, out var purchasedAtLocal) &&
                purchasedAtLocal >= start &&
                purchasedAtLocal < endExclusive)
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Returns coupons with purchased_at_local at or after the normalized cutoff, plus every
    /// undated row, newest first with undated rows last. Unlike the range loader, the payload date
    /// is not checked again here.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsPurchasedSinceOrUndated(DateTime cutoffLocal)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var coupons = new List<TimeCouponSnapshot>();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM time_coupons
WHERE purchased_at_local >= @cutoffLocal
   OR purchased_at_local IS NULL
ORDER BY purchased_at_local DESC NULLS LAST, row_key DESC;
""";
        command.Parameters.Add("cutoffLocal", NpgsqlDbType.Timestamp).Value =
            NormalizeTimeCouponPurchasedAtLocal(cutoffLocal);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
            if (coupon is not null)
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Returns one owner's coupons in sort_order. The owner type and id are normalized first, and
    /// an id that normalizes to blank gives an empty result without querying.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsForOwner(
        string ownerType,
        string ownerId,
        bool includeCompleted = false)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalizedOwnerType = NormalizeTimeCouponLookupOwnerType(ownerType);
        var normalizedOwnerId = NormalizeTimeCouponLookupOwnerId(normalizedOwnerType, ownerId);
        if (string.IsNullOrWhiteSpace(normalizedOwnerId))
        {
            return Array.Empty<TimeCouponSnapshot>();
        }

        // Now is read once, so every row is judged usable or not at the same instant. Passing
        // includeCompleted skips the IsCouponUsable check entirely.
        var now = DateTime.Now;
        var coupons = new List<TimeCouponSnapshot>();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT payload
FROM time_coupons
WHERE owner_type = @ownerType
  AND owner_id = @ownerId
ORDER BY sort_order ASC, row_key ASC;
""";
        command.Parameters.AddWithValue("ownerType", normalizedOwnerType);
        command.Parameters.AddWithValue("ownerId", normalizedOwnerId);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var json = EncryptionServices.Decrypt(reader.GetString(0), encryptionKey);
            var coupon = JsonSerializer.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
            if (coupon is not null && (includeCompleted || TimeBillingCalculator.IsCouponUsable(coupon, now)))
            {
                coupons.Add(coupon);
            }
        }

        return coupons;
    }

    /// <summary>
    /// Batch form of LoadTimeCouponsForOwner that uses one query for many owners. Coupons come back
    /// grouped by owner in the order owners were first listed, and in sort_order within each owner.
    /// Example: owners (A,1), (B,2), (A,1) reduce to two pairs, giving A's coupons and then B's. A
    /// null list is treated as empty.
    /// </summary>
    public IReadOnlyList<TimeCouponSnapshot> LoadTimeCouponsForOwners(
        IReadOnlyList<(string OwnerType, string OwnerId)> owners,
        bool includeCompleted = false)
    {
        EnsureCreated();
        var normalizedOwners = new List<(string OwnerType, string OwnerId)>();
        var seenOwners = new HashSet<string>(StringComparer.Ordinal);
        // Each pair is normalized exactly as in the single-owner loader, so both methods query
        // with the same owner values.
        foreach (var (ownerTypeValue, ownerIdValue) in owners ?? Array.Empty<(string OwnerType, string OwnerId)>())
        {
            var ownerType = NormalizeTimeCouponLookupOwnerType(ownerTypeValue);
            var ownerId = NormalizeTimeCouponLookupOwnerId(ownerType, ownerIdValue);
            // Blank ids and repeated pairs are dropped. The separator character keeps ("ab","c")
            // and ("a","bc") as different keys.
            if (string.IsNullOrWhiteSpace(ownerId) || !seenOwners.Add(ownerType + "\u001f" + ownerId))
            {
                continue;
            }

            normalizedOwners.Add((ownerType, ownerId));
        }

        // With no usable owners, the method returns before reading the key or opening a
        // connection.
        if (normalizedOwners.Count == 0)
        {
            return Array.Empty<TimeCouponSnapshot>();
        }

        var encryptionKey = GetCurrentEncryptionKey();
        var now = DateTime.Now;
        // Keys in this dictionary are compared ignoring case, while duplicate detection above is
        // case-sensitive.
        var couponsByOwner = new Dictionary<string, List<TimeCouponSnapshot>>(StringComparer.OrdinalIgnoreCase);

        using var connection = OpenConnection();
        // The command and its reader are disposed at the end of this block, before the result is
        // assembled. The connection stays open until the method returns.
        using (var command = connection.CreateCommand())
        {
            // unnest zips the two arrays pairwise into (type, id) rows. The arrays always have
            // equal length because both are built from normalizedOwners.
            command.CommandText = """
SELECT owner_type, owner_id, payload
FROM time_coupons
WHERE (owner_type, owner_id) IN (
    SELECT * FROM unnest(@ownerTypes::text[], @ownerIds::text[])
)
ORDER BY sort_order ASC, row_key ASC;
""";
            command.Parameters.AddWithValue(
                "ownerTypes",
                normalizedOwners.Select(owner => owner.OwnerType).ToArray());
            command.Parameters.AddWithValue(
                "ownerIds",
                normalizedOwners.Select(owner => owner.OwnerId).ToArray());

            using var reader = command.ExecuteReader();
            using var decryptReader = new EncryptionServices.JsonDecryptReader(encryptionKey);
            while (reader.Read())
            {
                // The grouping key is built from the stored column values with the same separator.
                // It is matched against the normalized input pairs when the result is assembled.
                var key = reader.GetString(0) + "\u001f" + reader.GetString(1);
                var json = reader.GetString(2);
                var coupon = decryptReader.Deserialize<TimeCouponSnapshot>(json, SerializerOptions);
                if (coupon is not null && (includeCompleted || TimeBillingCalculator.IsCouponUsable(coupon, now)))
                {
                    if (!couponsByOwner.TryGetValue(key, out var ownerCoupons))
                    {
                        ownerCoupons = new List<TimeCouponSnapshot>();
                        couponsByOwner[key] = ownerCoupons;
                    }

                    ownerCoupons.Add(coupon);
                }
            }
        }

        // Owners with no usable coupons add nothing to the result, and the final list follows the
        // deduplicated input order.
        var result = new List<TimeCouponSnapshot>();
        foreach (var (ownerType, ownerId) in normalizedOwners)
        {
            var key = ownerType + "\u001f" + ownerId;
            if (couponsByOwner.TryGetValue(key, out var coupons))
            {
                result.AddRange(coupons);
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the billing policy from the meta row. A missing or blank value, or JSON that
    /// deserializes to null, yields TimeBillingDefaults.CreateDefaultPolicy.
    /// </summary>
    public TimeBillingPolicySnapshot LoadTimeBillingPolicy()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", TimeBillingPolicyMetaKey);
        // ExecuteScalar gives null for no row and DBNull for a NULL column; the as string cast
        // turns both into null.
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return TimeBillingDefaults.CreateDefaultPolicy();
        }

        // The catch takes any exception from Decrypt or from parsing the decrypted text, and then
        // parses the stored text as plain JSON. An exception in that second parse propagates to
        // the caller.
        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return JsonSerializer.Deserialize<TimeBillingPolicySnapshot>(decryptedJson, SerializerOptions)
                   ?? TimeBillingDefaults.CreateDefaultPolicy();
        }
        catch
        {
            return JsonSerializer.Deserialize<TimeBillingPolicySnapshot>(json, SerializerOptions)
                   ?? TimeBillingDefaults.CreateDefaultPolicy();
        }
    }

    /// <summary>
    /// Same read, decrypt and fallback pattern for the counter board layout. A missing row gives a
    /// disabled layout with two empty strings. Otherwise the deserialized value, which may be null,
    /// goes to NormalizeCounterBoardLayout with true as its second argument.
    /// </summary>
    public CounterBoardLayoutSnapshot LoadCounterBoardLayout()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", CounterBoardLayoutMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return new CounterBoardLayoutSnapshot(false, string.Empty, string.Empty);
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return NormalizeCounterBoardLayout(
                JsonSerializer.Deserialize<CounterBoardLayoutSnapshot>(decryptedJson, SerializerOptions),
                true);
        }
        catch
        {
            return NormalizeCounterBoardLayout(
                JsonSerializer.Deserialize<CounterBoardLayoutSnapshot>(json, SerializerOptions),
                true);
        }
    }

    /// <summary>
    /// Combines the stored client settings with the staff settings JSON through
    /// OwnerAdminPasswordPolicy.Apply, so the returned snapshot reflects both reads.
    /// </summary>
    public ClientOperationSettingsSnapshot LoadClientOperationSettings()
    {
        return OwnerAdminPasswordPolicy.Apply(
            LoadStoredClientOperationSettings(),
            LoadStaffSettingsJson());
    }

    /// <summary>
    /// Reads the raw stored client settings, and every path goes through
    /// ClientOperationSettingsDefaults. The Normalize call receives the deserialized value even
    /// when it is null.
    /// </summary>
    private ClientOperationSettingsSnapshot LoadStoredClientOperationSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", ClientOperationSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return ClientOperationSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return ClientOperationSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<ClientOperationSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return ClientOperationSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<ClientOperationSettingsSnapshot>(json, SerializerOptions));
        }
    }

    /// <summary>
    /// Counter announcement settings follow the same pattern under their own meta key. An empty row
    /// gives the defaults, and every parsed result goes through Normalize.
    /// </summary>
    public CounterAnnouncementSettingsSnapshot LoadCounterAnnouncementSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", CounterAnnouncementSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return CounterAnnouncementSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return CounterAnnouncementSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<CounterAnnouncementSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return CounterAnnouncementSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<CounterAnnouncementSettingsSnapshot>(json, SerializerOptions));
        }
    }

    /// <summary>
    /// Company info settings are read the same way. Parsed values, including a null one, are passed
    /// to CompanyInfoSettingsDefaults.Normalize.
    /// </summary>
    public CompanyInfoSettingsSnapshot LoadCompanyInfoSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", CompanyInfoSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return CompanyInfoSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return CompanyInfoSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<CompanyInfoSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return CompanyInfoSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<CompanyInfoSettingsSnapshot>(json, SerializerOptions));
        }
    }

    /// <summary>
    /// Paid game settings follow the same pattern, falling back to the plain-JSON parse when
    /// decryption or parsing throws.
    /// </summary>
    public PaidGameSettingsSnapshot LoadPaidGameSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", PaidGameSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return PaidGameSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return PaidGameSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<PaidGameSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return PaidGameSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<PaidGameSettingsSnapshot>(json, SerializerOptions));
        }
    }

    /// <summary>
    /// Seat charge settings are read from their meta key, with defaults for a missing or blank row
    /// and Normalize on every parsed value.
    /// </summary>
    public SeatChargeSettingsSnapshot LoadSeatChargeSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", SeatChargeSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return SeatChargeSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return SeatChargeSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<SeatChargeSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return SeatChargeSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<SeatChargeSettingsSnapshot>(json, SerializerOptions));
        }
    }

    /// <summary>
    /// Kiosk payment method settings use the same read, decrypt and fallback steps, normalized
    /// through KioskPaymentMethodSettingsDefaults.
    /// </summary>
    public KioskPaymentMethodSettingsSnapshot LoadKioskPaymentMethodSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", KioskPaymentMethodSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return KioskPaymentMethodSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return KioskPaymentMethodSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<KioskPaymentMethodSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return KioskPaymentMethodSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<KioskPaymentMethodSettingsSnapshot>(json, SerializerOptions));
        }
    }

    /// <summary>
    /// Remote control VNC settings follow the same pattern. A blank row yields
    /// CreateDefaultSettings, and every parsed value goes through Normalize.
    /// </summary>
    public RemoteControlVncSettingsSnapshot LoadRemoteControlVncSettings()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", RemoteControlVncSettingsMetaKey);
        var json = command.ExecuteScalar() as string;
        if (json is null || string.IsNullOrWhiteSpace(json))
        {
            return RemoteControlVncSettingsDefaults.CreateDefaultSettings();
        }

        try
        {
            var decryptedJson = EncryptionServices.Decrypt(json, encryptionKey);
            return RemoteControlVncSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<RemoteControlVncSettingsSnapshot>(decryptedJson, SerializerOptions));
        }
        catch
        {
            return RemoteControlVncSettingsDefaults.Normalize(
                JsonSerializer.Deserialize<RemoteControlVncSettingsSnapshot>(json, SerializerOptions));
        }
    }
}
