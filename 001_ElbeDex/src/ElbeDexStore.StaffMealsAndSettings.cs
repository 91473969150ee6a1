/*
 * Keeps encrypted JSON documents in the meta table for seat identity checks, the staff meal ledger
 * and staff settings, and compares a reward-history replacement with the stored observation rows.
 * Staff meal operations all run through WithStaffMeals, which locks the ledger for the
 * transaction, decrypts it, lets a callback change the list, and writes it back only when its
 * serialized form changed. Staff settings go through ChangeStaffSettings, which locks and reads
 * the current document, can migrate a backup file into an empty one, and stamps a new revision on
 * every write. Completing a meal checks card approvals in the VAN history and merges the orders it
 * generates into product order history. ValidateStaffMealAllowanceOrder reads the same ledger and
 * settings keys to reject staff-meal orders that disagree with them.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Buffers;
using System.Text.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.IO.Compression;
using Npgsql;
using NpgsqlTypes;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ElbeDex;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Returns true only when the stored observation rows match the replacement item for item, in
    /// the same order and with the same count. Along the way it records the hash of each row whose
    /// decrypted payload equals its replacement, whose id matches and whose stored hash equals the
    /// decoded one. It throws when the number of stored rows differs from the count kept in the
    /// history envelope.
    /// </summary>
    private static bool RewardMarketingObservationsEqualStoredRows(
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key,
        JsonArray replacement,
        out Dictionary<string, string> validatedUnchangedHashes)
    {
        validatedUnchangedHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        // A missing envelope throws, but an envelope without counts.observations gives 0, so any
        // stored rows then fail the count check below.
        var legacyObservations = (ReadRewardHistoryEnvelope(connection, transaction, key, RewardMarketingMetaKey, null)
            ?? throw new InvalidDataException("리워드 이력 설정이 누락되었습니다."))["counts"]?["observations"]?.GetValue<int>() ?? 0;
        // Maps each replacement id to its position, and TryAdd keeps the first index when ids
        // repeat. Items that are not objects get no entry but still count toward
        // replacement.Count.
        var replacementIndexes = new Dictionary<string, int>(replacement.Count, StringComparer.Ordinal);
        for (var index = 0; index < replacement.Count; index++)
        {
            if (replacement[index] is JsonObject value)
            {
                replacementIndexes.TryAdd(HistoryText(value, "id"), index);
            }
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT record_id,payload_hash,sort_order,payload
FROM pccafe_reward_history_v2
WHERE area='reward' AND section='observations'
ORDER BY sort_order,record_id;
""";
        using var reader = command.ExecuteReader();
        using var decoder = new EncryptionServices.JsonDecryptReader(key);
        var equal = true;
        var storedCount = 0;
        while (reader.Read())
        {
            var recordId = reader.GetString(0);
            // A stored row whose id is not in the replacement is compared against null, so it
            // cannot be recorded as unchanged.
            var matchingReplacement = replacementIndexes.TryGetValue(recordId, out var foundIndex) ? foundIndex : -1;
            JsonNode? expected = matchingReplacement >= 0 ? replacement[matchingReplacement] : null;
            var rowEqual = decoder.JsonEqualsWithHash(reader.GetString(3), expected, out var decodedHash);
            if (rowEqual && expected is JsonObject expectedObject && decodedHash != null && HistoryText(expectedObject, "id") == recordId && decodedHash == reader.GetString(1))
            {
                validatedUnchangedHashes[recordId] = decodedHash;
            }
            // Each row must equal its replacement and sit at the same position. For example,
            // stored rows B then A against replacement [A, B] give B index 1 at position 0, so the
            // result becomes false.
            equal &= rowEqual && matchingReplacement == storedCount;
            storedCount++;
        }
        // This count check runs after the full scan, whether or not the rows matched.
        if (storedCount != legacyObservations)
        {
            throw new InvalidDataException("리워드 이력이 누락되었습니다. 일치하는 전체 백업을 복구해 주세요.");
        }
        // Replacement items with no stored row make the counts differ, which returns false.
        return equal && storedCount == replacement.Count;
    }

    /// <summary>
    /// A missing or blank stored value gives an empty list. Otherwise the document is decrypted,
    /// deserialized and normalized against the current UTC time, so the result depends on when it
    /// is read.
    /// </summary>
    public IReadOnlyList<SeatIdentityCheckSnapshot> LoadSeatIdentityChecks()
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key;";
        command.Parameters.AddWithValue("key", SeatIdentityChecksMetaKey);
        if (command.ExecuteScalar() is not string value || string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<SeatIdentityCheckSnapshot>();
        }
        var document = System.Text.Json.JsonSerializer.Deserialize<SeatIdentityCheckDocument>(EncryptionServices.Decrypt(value, encryptionKey), SerializerOptions);
        return SeatIdentityCheckPolicy.Normalize(document?.Checks, DateTime.UtcNow);
    }

    /// <summary>
    /// Normalizes before encrypting, then stores the document and any member change in one
    /// transaction, so both are kept or neither is. It returns the normalized list, not the input.
    /// </summary>
    public IReadOnlyList<SeatIdentityCheckSnapshot> SaveSeatIdentityChecks(IEnumerable<SeatIdentityCheckSnapshot> checks, MemberIdentityCheckChange? memberChange = null)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = SeatIdentityCheckPolicy.Normalize(checks, DateTime.UtcNow);
        var document = new SeatIdentityCheckDocument(normalized);
        var encrypted = EncryptionServices.Encrypt(System.Text.Json.JsonSerializer.Serialize(document, SerializerOptions), encryptionKey);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        UpsertMeta(connection, transaction, SeatIdentityChecksMetaKey, encrypted);
        if (memberChange != null)
        {
            ApplyMemberIdentityCheckChangeUnsafe(connection, transaction, memberChange);
        }
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// The advisory lock on the hash of the ledger key is held until commit or dispose. This makes
    /// concurrent ledger operations run one at a time, and it is taken before the read so no caller
    /// changes a stale copy. A missing ledger starts as an empty list. If the callback throws, the
    /// transaction is disposed without commit and nothing is written.
    /// </summary>
    private T WithStaffMeals<T>(Func<List<StaffMealPlan>, T> action)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtext(@key));", connection, transaction))
        {
            lockCommand.Parameters.AddWithValue("key", StaffMealsLedgerKey);
            lockCommand.ExecuteNonQuery();
        }
        var encryptionKey = GetCurrentEncryptionKey();
        using var read = new NpgsqlCommand("SELECT meta_value FROM meta WHERE meta_key=@key", connection, transaction);
        read.Parameters.AddWithValue("key", StaffMealsLedgerKey);
        var plans = read.ExecuteScalar() is string v ? System.Text.Json.JsonSerializer.Deserialize<List<StaffMealPlan>>(EncryptionServices.Decrypt(v, encryptionKey), SerializerOptions) : [];
        // Comparing serialized snapshots from before and after the callback avoids a write when a
        // callback only reads.
        var before = System.Text.Json.JsonSerializer.Serialize(plans, SerializerOptions);
        var result = action(plans!);
        var after = System.Text.Json.JsonSerializer.Serialize(plans, SerializerOptions);
        if (before != after)
        {
            UpsertMeta(connection, transaction, StaffMealsLedgerKey, EncryptionServices.Encrypt(after, encryptionKey));
        }
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Only staff-meal orders are checked, and an edit that leaves amount, name and items unchanged
    /// is let through. If the ledger has a plan for the order, the order must match the allowance
    /// amount, the staff name and the items that StaffMealPolicy derives from that plan. Otherwise
    /// it is refused when the settings give that staff member a daily meal allowance.
    /// </summary>
    private void ValidateStaffMealAllowanceOrder(
        ProductOrderRecordSnapshot order,
        ProductOrderRecordSnapshot? previous,
        NpgsqlConnection connection,
        NpgsqlTransaction transaction,
        string key)
    {
        if (order.OrderKind != "staff-meal")
        {
            return;
        }
        // Items are compared by their serialized JSON, so item order and every field count.
        if (previous != null &&
            previous.TotalAmount == order.TotalAmount &&
            previous.OrderedByName == order.OrderedByName &&
            JsonSerializer.Serialize(previous.Items, SerializerOptions) == JsonSerializer.Serialize(order.Items, SerializerOptions))
        {
            return;
        }
        using var mealsCommand = new NpgsqlCommand("SELECT meta_value FROM meta WHERE meta_key=@key", connection, transaction);
        mealsCommand.Parameters.AddWithValue("key", StaffMealsLedgerKey);
        var meals = mealsCommand.ExecuteScalar() is string encrypted
            ? JsonSerializer.Deserialize<List<StaffMealPlan>>(EncryptionServices.Decrypt(encrypted, key), SerializerOptions)
            : [];
        if (meals!.FirstOrDefault(p => p.OrderId == order.OrderId) is { } ledger)
        {
            var expected = ProductOrderDefaults.NormalizeRecord(StaffMealPolicy.Order(ledger, false));
            if (order.TotalAmount == ledger.AllowanceAmount &&
                order.OrderedByName == ledger.StaffName &&
                JsonSerializer.Serialize(expected.Items, SerializerOptions) == JsonSerializer.Serialize(order.Items, SerializerOptions))
            {
                return;
            }
            throw new InvalidOperationException("직원식사 금액이 서버에서 확인한 식대와 다릅니다.");
        }

        // The same command is reused, with only the key parameter changed, to read the staff
        // settings.
        mealsCommand.Parameters["key"].Value = StaffSettingsMetaKey;
        if (mealsCommand.ExecuteScalar() is string settings)
        {
            var document = StaffSettingsProtocol.Parse(EncryptionServices.Decrypt(settings, key), false);
            // Matches the staff member by name ignoring case, the same way the ledger lookups do.
            var staff = ((JsonArray)document["staffMembers"]!)
                .OfType<JsonObject>()
                .FirstOrDefault(person => string.Equals(person["staffName"]?.GetValue<string>(), order.OrderedByName, StringComparison.OrdinalIgnoreCase));
            if (staff?["dailyMealAllowance"] != null)
            {
                throw new InvalidOperationException("식대 한도가 설정된 근무자는 최신 카운터의 직원식사 기능으로 등록해 주세요.");
            }
        }
    }

    /// <summary>
    /// Keeps one plan per staff name (ignoring case) and work date. When a card charge is
    /// requested, the card order must have a successful, uncancelled authorization for exactly
    /// CardAmount before the plan is booked.
    /// </summary>
    public StaffMealPlan PrepareStaffMeal(StaffMealRequest request) => WithStaffMeals(plans =>
    {
        var existing = plans.FirstOrDefault(p => string.Equals(p.StaffName, request.StaffName, StringComparison.OrdinalIgnoreCase) && p.WorkDate == request.WorkDate);
        if (existing != null)
        {
            // A card charge for a day that already has a plan is refused rather than returned, so
            // the extra amount is not booked twice.
            if (request.CardChargeRequested) throw new InvalidOperationException("오늘 식대는 이미 등록되었습니다.");
            // The existing plan stays in the ledger and is returned, so a repeated request
            // neither books a second allowance nor drops a paid or completed plan.
            return existing;
        }
        if (request.CardChargeRequested)
        {
            var snapshot = QueryVanTransactionHistory([StaffMealPolicy.CardOrderId(request.OrderId!)], null, null, null, 0, true);
            var approvals = snapshot.Transactions.Where(t => t.Success).ToList();
            // Successful cancels are collected by the id of the transaction they cancel.
            // Authorizing T1 for 3000 and then cancelling T1 leaves no valid approval.
            var canceled = approvals.Where(t => t.Action == "cancel").Select(t => t.OriginalTransactionId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Any successful cancel without an original transaction id fails the check, because it
            // cannot be tied to a specific authorization.
            if (!approvals.Any(t => t.Action == "authorize" && t.Amount == request.CardAmount && VanPaymentMethods.RequiresVanAuthorization(t.PaymentMethod) && !canceled.Contains(t.TransactionId)) || approvals.Any(t => t.Action == "cancel" && string.IsNullOrWhiteSpace(t.OriginalTransactionId)))
            {
                throw new InvalidOperationException("초과 식대의 카드 승인을 확인하지 못했습니다. 다시 결제하지 말고 승인 내역을 확인해 주세요.");
            }
        }
        var plan = new StaffMealPlan(request.OrderId, request.StaffName, request.WorkDate, request.RequestedAtUtc, request.TotalAmount, request.AllowanceAmount, request.CardAmount, request.Items, false, false, "");
        plans.Add(plan);
        return plan;
    });

    /// <summary>
    /// Ties a plan to the first device that starts its payment. The same device can call again,
    /// comparing ids without case, but another device is refused once payment has started.
    /// </summary>
    public StaffMealPlan StartStaffMealPayment(string id, string deviceId) => WithStaffMeals(plans =>
    {
        if (string.IsNullOrWhiteSpace(deviceId)) throw new InvalidOperationException("결제를 진행할 카운터 정보가 없습니다.");
        var index = plans.FindIndex(p => p.OrderId == id);
        if (index < 0) throw new InvalidOperationException("직원식사 신청을 찾을 수 없습니다.");
        if (plans[index].PaymentStarted && !string.Equals(plans[index].PaymentDeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("다른 카운터에서 결제를 시작한 신청입니다. 처음 결제한 카운터에서 승인 결과를 확인해 주세요.");
        return plans[index] = plans[index] with { PaymentStarted = true, PaymentDeviceId = deviceId };
    });

    /// <summary>
    /// Treats an unknown id as already released and returns true. Plans whose payment started or
    /// that are completed stay in the ledger, because their card result still has to be confirmed.
    /// </summary>
    public bool AbandonStaffMeal(string id) => WithStaffMeals(plans =>
    {
        var plan = plans.FirstOrDefault(p => p.OrderId == id);
        if (plan is null) return true;
        if (plan.PaymentStarted || plan.Completed) throw new InvalidOperationException("결제 결과 확인이 필요한 직원식사는 해제할 수 없습니다.");
        plans.Remove(plan);
        return true;
    });

    /// <summary>
    /// Calling it again on a completed plan returns that plan unchanged. Any card portion is
    /// checked the same way PrepareStaffMeal checks it before any orders are written.
    /// </summary>
    public StaffMealPlan CompleteStaffMeal(string id) => WithStaffMeals(plans =>
    {
        var index = plans.FindIndex(p => p.OrderId == id);
        if (index < 0) throw new InvalidOperationException("직원식사 신청을 찾을 수 없습니다.");
        var plan = plans[index];
        if (plan.Completed) return plan;
        if (plan.CardAmount > 0)
        {
            var snapshot = QueryVanTransactionHistory([StaffMealPolicy.CardOrderId(id)], null, null, null, 0, true);
            var approvals = snapshot.Transactions.Where(t => t.Success).ToList();
            var canceled = approvals.Where(t => t.Action == "cancel").Select(t => t.OriginalTransactionId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!approvals.Any(t => t.Action == "authorize" && t.Amount == plan.CardAmount && VanPaymentMethods.RequiresVanAuthorization(t.PaymentMethod) && !canceled.Contains(t.TransactionId)) || approvals.Any(t => t.Action == "cancel" && string.IsNullOrWhiteSpace(t.OriginalTransactionId)))
            {
                throw new InvalidOperationException("초과 식대의 카드 승인을 확인하지 못했습니다. 다시 결제하지 말고 승인 내역을 확인해 주세요.");
            }
        }
        // Always builds the allowance order, and adds a card order only when CardAmount is above
        // zero.
        List<ProductOrderRecordSnapshot> orders = [StaffMealPolicy.Order(plan, false), .. plan.CardAmount > 0 ? [StaffMealPolicy.Order(plan, true)] : Array.Empty<ProductOrderRecordSnapshot>()];
        var changed = orders.Select(o => o.OrderId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Loads the full history, drops orders whose ids are about to be written (ignoring case)
        // and appends the new ones. A retry after a failed ledger commit therefore replaces those
        // orders instead of adding them again.
        var merged = QueryProductOrderHistory(null, null, null, null, null, null, 0, false, null, false).Orders.Where(o => !changed.Contains(o.OrderId)).Concat(orders).ToList();
        SaveProductOrderHistory(new ProductOrderHistorySnapshot(merged, null), changed);
        // The plan is marked completed only after the history save returns. If that save throws,
        // the ledger transaction is not committed.
        plans[index] = plan with { Completed = true };
        return plans[index];
    });

    /// <summary>
    /// Runs under the ledger lock even though it only reads, and the callback does not change
    /// plans, so nothing is written. History orders counted as staff meals for this staff member
    /// that are not cancelled and not in the ledger are added as plans. Each one uses its total as
    /// the allowance amount, 0 as the card amount, and a work date worked out from the cash vault
    /// shifts.
    /// </summary>
    public IReadOnlyList<StaffMealPlan> LoadStaffMeals(string staffName)
    {
        return WithStaffMeals<IReadOnlyList<StaffMealPlan>>(plans =>
        {
            var plansForStaff = plans.Where(p => string.Equals(p.StaffName, staffName, StringComparison.OrdinalIgnoreCase)).ToList();
            var ids = plans.Select(p => p.OrderId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shifts = LoadCashVaultShiftSnapshots();
            foreach (var order in QueryProductOrderHistory(null, null, null, null, null, null, 0, false, null, false).Orders.Where(o =>
            {
                var payment = ProductOrderPaymentPolicy.CreateFacts(o);
                return ProductOrderPaymentPolicy.IsStaffMealOrder(payment) && o.Status != "canceled" && string.Equals(o.OrderedByName, staffName, StringComparison.OrdinalIgnoreCase) && !ids.Contains(o.OrderId);
            }))
            {
                // The stored timestamp is parsed and then turned back into UTC before the work
                // date is looked up.
                plansForStaff.Add(new StaffMealPlan(order.OrderId, staffName, StaffMealPolicy.WorkDate(DateTime.Parse(order.OrderedAtUtc).ToUniversalTime(), shifts, staffName), order.OrderedAtUtc, order.TotalAmount, order.TotalAmount, 0, order.Items, true, false, ""));
            }
            return plansForStaff;
        });
    }

    /// <summary>
    /// Loading passes no JSON and initializes only, so it returns the current document, possibly
    /// migrated, or null when none has members. Initializing writes only when no document with
    /// members exists. Saving needs a matching revision.
    /// </summary>
    public string LoadStaffSettingsJson() => ChangeStaffSettings(null, true)!;
    public string InitializeStaffSettingsJson(string json) => ChangeStaffSettings(json, true)!;
    public string SaveStaffSettingsJson(string json) => ChangeStaffSettings(json, false)!;

    private string? ChangeStaffSettings(string? json, bool initializeOnly)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using (var gate = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtext(@key));", connection, transaction))
        {
            gate.Parameters.AddWithValue("key", StaffSettingsMetaKey);
            gate.ExecuteNonQuery();
        }
        var encryptionKey = GetCurrentEncryptionKey();
        string? currentJson;
        // Both the advisory lock and FOR UPDATE are held until commit, so two callers cannot read
        // the same revision and then both save.
        using (var read = new NpgsqlCommand("SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;", connection, transaction))
        {
            read.Parameters.AddWithValue("key", StaffSettingsMetaKey);
            currentJson = read.ExecuteScalar() is string encrypted ? EncryptionServices.Decrypt(encrypted, encryptionKey) : null;
        }
        var current = currentJson == null ? null : StaffSettingsProtocol.Parse(currentJson, true);
        // When the database copy has no members, a backup file that does have members is stored
        // with a fresh revision. This happens even on a plain load.
        if (!StaffSettingsProtocol.HasMembers(current))
        {
            var settingsPath = Path.Combine(BackupStorageDirectory, "staff-settings.json");
            var file = SettingsFileStore.TryReadAllText(settingsPath);
            var migrated = string.IsNullOrWhiteSpace(file) ? null : StaffSettingsProtocol.Parse(file, true);
            if (StaffSettingsProtocol.HasMembers(migrated))
            {
                current = migrated;
                current!["revision"] = Guid.NewGuid().ToString("N");
                currentJson = current.ToJsonString();
                UpsertMeta(connection, transaction, StaffSettingsMetaKey, EncryptionServices.Encrypt(currentJson, encryptionKey));
            }
        }

        // Initializing never overwrites existing members. The stored document is returned and the
        // given JSON is ignored.
        if (initializeOnly && StaffSettingsProtocol.HasMembers(current))
        {
            transaction.Commit();
            return currentJson;
        }
        if (json == null)
        {
            transaction.Commit();
            return null;
        }
        var document = StaffSettingsProtocol.Parse(json, false);
        // A save needs existing members and a non-blank revision equal to the current one. For
        // example, if two clients both read r1 and one saves (which creates r2), the other's save
        // with r1 fails.
        if (!initializeOnly)
        {
            if (!StaffSettingsProtocol.HasMembers(current) ||
                string.IsNullOrWhiteSpace(StaffSettingsProtocol.Revision(document)) ||
                StaffSettingsProtocol.Revision(document) != StaffSettingsProtocol.Revision(current))
            {
                throw new StaffSettingsConflictException();
            }
        }
        // Removing names takes the cash vault lock and reads the shifts, so staff who are still
        // working cannot be dropped.
        if (current != null && StaffSettingsProtocol.RemovedStaffNames(document, current).Count > 0)
        {
            AcquireCashVaultLedgerTransactionLock(connection, transaction);
            var shifts = LoadCashVaultShiftSnapshots(connection, transaction, encryptionKey);
            StaffSettingsProtocol.EnsureNoWorkingStaffRemoved(document, current, shifts);
        }
        // Passwords that were redacted in the incoming document are copied back from the current
        // one before it is stored.
        StaffSettingsProtocol.RestoreRedactedPasswords(document, current);
        // Every write gets a new revision, so any copy a client read earlier now conflicts.
        document["revision"] = Guid.NewGuid().ToString("N");
        document["updatedAtUtc"] = DateTime.UtcNow.ToString("O");
        var result = document.ToJsonString();
        UpsertMeta(connection, transaction, StaffSettingsMetaKey, EncryptionServices.Encrypt(result, encryptionKey));
        transaction.Commit();
        return result;
    }

}
