/*
 * Saves settings snapshots, payment and marketing histories and the product catalog to PostgreSQL.
 * Most save methods run the same steps: ensure the schema exists, get the current encryption key,
 * normalize the snapshot, rewrite its rows inside one transaction, stamp a matching last-saved
 * meta key with a round-trip UTC timestamp, then commit. The CCTV and climate-automation saves
 * first take a transaction-scoped advisory lock on their meta key and read the stored revision so
 * they can assign the next one. Payout and cancel-request saves merge with what is stored instead
 * of replacing it. Catalog saves also externalize images, build thumbnails and prune unreferenced
 * images after the commit.
 */
using System.Text.Json;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Builds the paid-game settings to store. When per-rule flags are incomplete it merges with
    /// the stored settings, and when the incoming snapshot has no games it keeps the stored games
    /// list.
    /// </summary>
    private PaidGameSettingsSnapshot NormalizePaidGameSettingsForSave(PaidGameSettingsSnapshot settings)
    {
        // True when the top-level flag is null or any rule lacks either per-rule flag; a null
        // Games list counts as empty here. For example, enabled = true with one rule whose
        // NexonPremiumPlus is null gives true, so the stored values are merged in.
        var includesNexonPremiumPlusFlags = !settings.NexonPremiumPlusEnabled.HasValue ||
            (settings.Games ?? new List<PaidGameRuleSnapshot>()).Any(rule => !rule.NexonPremiumPlus.HasValue || !rule.UsesSharedCouponRule.HasValue);
        if (settings.Games is { Count: > 0 })
        {
            return PaidGameSettingsDefaults.Normalize(includesNexonPremiumPlusFlags
                ? PaidGameNexonPremiumPlus.MergeForSave(settings, LoadPaidGameSettings())
                : settings);
        }

        // Loaded on this path whether or not a merge follows, because the stored games list is
        // needed below.
        var existing = LoadPaidGameSettings();
        if (includesNexonPremiumPlusFlags)
        {
            settings = PaidGameNexonPremiumPlus.MergeForSave(settings, existing);
        }
        // Both incoming and stored have no games, so the incoming (possibly merged) settings are
        // normalized as they are.
        if (existing.Games.Count == 0)
        {
            return PaidGameSettingsDefaults.Normalize(settings);
        }

        // A save that carries no games keeps a copy of the stored games instead of clearing them.
        return PaidGameSettingsDefaults.Normalize(settings with { Games = existing.Games.ToList() });
    }

    /// <summary>
    /// The timestamp stamp runs in the same transaction as the rewrite. If either throws, the
    /// transaction is disposed without Commit and neither change is kept.
    /// </summary>
    public void SaveSeatChargeSettings(SeatChargeSettingsSnapshot settings)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = SeatChargeSettingsDefaults.Normalize(settings);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteSeatChargeSettings(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastSeatChargeSettingsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    public void SaveKioskPaymentMethodSettings(KioskPaymentMethodSettingsSnapshot settings)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = KioskPaymentMethodSettingsDefaults.Normalize(settings);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteKioskPaymentMethodSettings(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastKioskPaymentMethodSettingsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Unlike the sibling saves, the snapshot goes to the rewrite as given, with no defaults
    /// normalization step.
    /// </summary>
    public void SaveProductDisplaySettings(ProductDisplaySettingsSnapshot settings)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteProductDisplaySettings(connection, transaction, settings, encryptionKey);
        UpsertMeta(connection, transaction, LastProductDisplaySettingsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    public void SaveVanPaymentSettings(VanPaymentSettingsSnapshot settings)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = VanPaymentDefaults.Normalize(settings);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteVanPaymentSettings(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastVanPaymentSettingsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
        // Runs only after the commit, with the normalized snapshot that was written.
        VerifyVanPaymentSettingsSaved(normalized);
    }

    public void SaveIotIntegrationSettings(IotIntegrationSettingsSnapshot settings)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = IotIntegrationDefaults.Normalize(settings);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteIotIntegrationSettings(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastIotIntegrationSettingsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Returns the snapshot as written, with its assigned revision and update time, so the caller
    /// can see the new revision.
    /// </summary>
    public CctvIntegrationSettingsSnapshot SaveCctvIntegrationSettings(CctvIntegrationSettingsSnapshot settings)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        // The advisory lock is keyed on a hash of the meta key. It makes concurrent CCTV saves
        // wait for each other and is released when this transaction commits or is rolled back.
        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", CctvIntegrationSettingsMetaKey);
            lockCommand.ExecuteNonQuery();
        }

        var currentRevision = 0;
        using (var readCommand = connection.CreateCommand())
        {
            readCommand.Transaction = transaction;
            // FOR UPDATE also locks the stored meta row, if there is one, until the commit.
            readCommand.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            readCommand.Parameters.AddWithValue("key", CctvIntegrationSettingsMetaKey);
            // A missing, non-string or blank value leaves the current revision at 0.
            if (readCommand.ExecuteScalar() is string currentValue && !string.IsNullOrWhiteSpace(currentValue))
            {
                try
                {
                    // The value is first treated as encrypted. If decrypting or parsing fails, it
                    // is read as plain JSON, and if that also fails the revision falls back to 0.
                    var currentJson = EncryptionServices.Decrypt(currentValue, encryptionKey);
                    currentRevision = CctvIntegrationDefaults.Normalize(JsonSerializer.Deserialize<CctvIntegrationSettingsSnapshot>(currentJson, SerializerOptions)).Revision;
                }
                catch
                {
                    try
                    {
                        currentRevision = CctvIntegrationDefaults.Normalize(JsonSerializer.Deserialize<CctvIntegrationSettingsSnapshot>(currentValue, SerializerOptions)).Revision;
                    }
                    catch
                    {
                        currentRevision = 0;
                    }
                }
            }
        }

        // Revision = max(stored, max(0, supplied)) + 1. For example, stored 5 and supplied 3 gives
        // 6; stored 2 and supplied 7 gives 8; nothing stored and supplied -1 gives 1.
        var normalized = CctvIntegrationDefaults.Normalize(settings) with
        {
            Revision = Math.Max(currentRevision, Math.Max(0, settings.Revision)) + 1,
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        };
        RewriteCctvIntegrationSettings(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastCctvIntegrationSettingsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
        return normalized;
    }

    /// <summary>
    /// When expectedRevision is given, the save succeeds only if it equals the stored revision,
    /// which makes this an optimistic concurrency check on top of the advisory lock.
    /// </summary>
    public IotClimateAutomationSettingsSnapshot SaveIotClimateAutomationSettings(
        IotClimateAutomationSettingsSnapshot settings,
        int? expectedRevision = null)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var lockCommand = connection.CreateCommand())
        {
            lockCommand.Transaction = transaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", IotClimateAutomationSettingsMetaKey);
            lockCommand.ExecuteNonQuery();
        }

        var currentRevision = 0;
        using (var readCommand = connection.CreateCommand())
        {
            readCommand.Transaction = transaction;
            readCommand.CommandText = "SELECT meta_value FROM meta WHERE meta_key = @key FOR UPDATE;";
            readCommand.Parameters.AddWithValue("key", IotClimateAutomationSettingsMetaKey);
            // Without a stored value the current revision is 0, so a first save must pass 0 or
            // null as expectedRevision.
            if (readCommand.ExecuteScalar() is string currentValue && !string.IsNullOrWhiteSpace(currentValue))
            {
                try
                {
                    var currentJson = EncryptionServices.Decrypt(currentValue, encryptionKey);
                    currentRevision = IotClimateAutomationDefaults.Normalize(
                        JsonSerializer.Deserialize<IotClimateAutomationSettingsSnapshot>(currentJson, SerializerOptions)).Revision;
                }
                catch
                {
                    // This plain-JSON fallback has no further catch, so its exception propagates
                    // and the transaction is never committed.
                    currentRevision = IotClimateAutomationDefaults.Normalize(
                        JsonSerializer.Deserialize<IotClimateAutomationSettingsSnapshot>(currentValue, SerializerOptions)).Revision;
                }
            }
        }

        // For example, expected 4 with stored 5 throws with both numbers. A null expectedRevision
        // skips the check.
        if (expectedRevision is int expected && expected != currentRevision)
        {
            throw new IotClimateAutomationConcurrencyException(expected, currentRevision);
        }

        // checked makes int.MaxValue + 1 throw OverflowException instead of wrapping to a negative
        // revision.
        var normalized = IotClimateAutomationDefaults.Normalize(settings) with
        {
            Revision = checked(currentRevision + 1),
            UpdatedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
        };
        // The whole snapshot is encrypted into the meta key itself, so the next save reads its
        // revision from here. No separate last-saved stamp is written.
        var payloadJson = JsonSerializer.Serialize(normalized, SerializerOptions);
        var encrypted = EncryptionServices.Encrypt(payloadJson, encryptionKey);
        UpsertMeta(connection, transaction, IotClimateAutomationSettingsMetaKey, encrypted);
        transaction.Commit();
        return normalized;
    }

    public void SaveMarketingSettings(MarketingSettingsSnapshot settings)
    {
        SaveGameMissionMarketingSettings(settings);
    }


    /// <summary>
    /// Merges the supplied payouts into the stored ones. A supplied entry replaces a stored entry
    /// with the same payout key.
    /// </summary>
    public void SaveMarketingRewardPayoutHistory(MarketingRewardPayoutHistorySnapshot history)
    {
        EnsureCreated();
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // The lock is taken before the stored rows are read, so two concurrent merges cannot both
        // start from the same old rows.
        AcquireRewardMarketingTransactionLock(connection, transaction);
        var encryptionKey = GetCurrentEncryptionKey();
        var existingPayouts = ReadRewardPayoutRows(connection, transaction, encryptionKey);
        var suppliedPayouts = MarketingSettingsDefaults.NormalizePayoutHistory(history).Payouts ?? Array.Empty<MarketingRewardPayoutSnapshot>();
        // Keys are compared case-insensitively, so "ab" and "AB" count as the same payout.
        var suppliedIds = suppliedPayouts.Select(payout => payout.PayoutKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Supplied payouts come first, followed by stored payouts whose key was not supplied, and
        // the result is normalized again. For example, stored A and B with supplied b2 (key "b")
        // and C gives b2, C, A.
        var merged = MarketingSettingsDefaults.NormalizePayoutHistory(new MarketingRewardPayoutHistorySnapshot(suppliedPayouts.Concat(existingPayouts.Where(payout => !suppliedIds.Contains(payout.PayoutKey))).ToList()));
        WriteRewardMarketingPayouts(connection, transaction, encryptionKey, merged.Payouts ?? Array.Empty<MarketingRewardPayoutSnapshot>());
        UpsertMeta(connection, transaction, LastMarketingRewardPayoutsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// The whole normalized history is stored as one encrypted value in a meta key. Serialization
    /// and encryption happen before any connection is opened.
    /// </summary>
    public void SaveMarketingPrivacyConsentHistory(MarketingPrivacyConsentHistorySnapshot history)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = MarketingSettingsDefaults.NormalizePrivacyConsentHistory(history);
        var payloadJson = JsonSerializer.Serialize(normalized, SerializerOptions);
        var encrypted = EncryptionServices.Encrypt(payloadJson, encryptionKey);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        UpsertMeta(connection, transaction, MarketingPrivacyConsentsMetaKey, encrypted);
        UpsertMeta(connection, transaction, LastMarketingPrivacyConsentsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    public void SaveVanTransactionHistory(VanPaymentTransactionHistorySnapshot history)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = VanPaymentDefaults.NormalizeHistory(history);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteVanTransactionHistory(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastVanTransactionsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// Upserts a single transaction row instead of rewriting the history, and returns the
    /// normalized transaction.
    /// </summary>
    public VanPaymentTransactionSnapshot AppendVanTransaction(VanPaymentTransactionSnapshot transactionSnapshot)
    {
        EnsureCreated();
        var normalizedTransaction = VanPaymentDefaults.NormalizeTransaction(transactionSnapshot);
        var encryptionKey = GetCurrentEncryptionKey();
        using var connection = OpenConnection();
        // This check runs on the connection before the write transaction begins.
        if (!AreVanTransactionRowsBackfilled(connection))
        {
            // A fresh/unmigrated database must not look like an empty history.
            throw new InvalidOperationException("VAN transaction rows are not initialized.");
        }
        using var transaction = connection.BeginTransaction();
        UpsertVanTransactionRow(connection, transaction, normalizedTransaction, encryptionKey);
        UpsertMeta(connection, transaction, LastVanTransactionsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
        return normalizedTransaction;
    }

    public void SaveAppPaymentCancelRequestHistory(AppPaymentCancelRequestHistorySnapshot history)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = VanPaymentDefaults.NormalizeCancelRequestHistory(history);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteAppPaymentCancelRequestHistory(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastAppPaymentCancelRequestsSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();
    }

    /// <summary>
    /// If the order already has an active cancel request, that request is returned instead of
    /// storing the new one, and any other active requests for the same order are closed as failed.
    /// </summary>
    public AppPaymentCancelRequestSnapshot SubmitAppPaymentCancelRequest(AppPaymentCancelRequestSnapshot requestSnapshot)
    {
        EnsureCreated();
        var normalizedRequest = VanPaymentDefaults.NormalizeCancelRequest(requestSnapshot);
        // Held until this method returns, so concurrent submissions load, merge and save one at a time.
        using var lockConnection = OpenConnection();
        // This transaction is never committed. Disposing it on return rolls it back, which
        // releases the advisory lock; the load and the save below use their own connections.
        using var lockTransaction = lockConnection.BeginTransaction();
        using (var lockCommand = lockConnection.CreateCommand())
        {
            lockCommand.Transaction = lockTransaction;
            lockCommand.CommandText = "SELECT pg_advisory_xact_lock(hashtext(@key));";
            lockCommand.Parameters.AddWithValue("key", AppPaymentCancelRequestsMetaKey);
            lockCommand.ExecuteNonQuery();
        }
        var current = LoadAppPaymentCancelRequestHistory();
        var requests = current.Requests.ToList();
        // Ranks active requests for the same order: the same target device first, then pending
        // before processing, then the earliest request time (an unparseable time sorts as the
        // current time), then list position.
        var activeSameOrder = requests
            .Select((request, index) => new { request, index })
            .Where(item =>
                string.Equals(item.request.OrderId, normalizedRequest.OrderId, StringComparison.OrdinalIgnoreCase) &&
                IsActiveAppPaymentCancelRequest(item.request))
            .OrderBy(item => string.Equals(item.request.TargetDeviceId, normalizedRequest.TargetDeviceId, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(item => string.Equals(item.request.Status, "pending", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(item => DateTime.TryParse(item.request.RequestedAtUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed) ? parsed : DateTime.UtcNow)
            .ThenBy(item => item.index)
            .Select(item => item.index)
            .ToList();

        // For example, with a pending request on D1 and a processing request on D2, a new request
        // for D2 keeps the D2 request, because a device match outranks status, and marks the D1
        // request failed.
        if (activeSameOrder.Count > 0)
        {
            var primaryIndex = activeSameOrder[0];
            for (var duplicateIndex = 1; duplicateIndex < activeSameOrder.Count; duplicateIndex++)
            {
                var index = activeSameOrder[duplicateIndex];
                // Each duplicate is closed with status failed, a completion time and a fixed
                // message, then normalized again.
                requests[index] = VanPaymentDefaults.NormalizeCancelRequest(requests[index] with
                {
                    Status = "failed",
                    CompletedAtUtc = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    Message = "같은 주문의 중복 결제취소 요청으로 종료되었습니다."
                });
            }

            // The history is written back only when at least one duplicate was changed.
            if (activeSameOrder.Count > 1)
            {
                SaveAppPaymentCancelRequestHistory(new AppPaymentCancelRequestHistorySnapshot(requests));
            }

            return requests[primaryIndex];
        }

        // Any stored request with the same RequestId (compared case-insensitively) is replaced,
        // and the new request goes to the front of the list.
        requests.RemoveAll(request => string.Equals(request.RequestId, normalizedRequest.RequestId, StringComparison.OrdinalIgnoreCase));
        requests.Insert(0, normalizedRequest);
        SaveAppPaymentCancelRequestHistory(new AppPaymentCancelRequestHistorySnapshot(requests));
        return normalizedRequest;
    }

    /// <summary>
    /// Only pending and processing, compared case-insensitively, count as active; a null or other
    /// status does not.
    /// </summary>
    private static bool IsActiveAppPaymentCancelRequest(AppPaymentCancelRequestSnapshot request)
    {
        return string.Equals(request.Status, "pending", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(request.Status, "processing", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Images are moved out of the snapshot first, and stats and co-order recommendations are
    /// cleared so they are not stored with the catalog.
    /// </summary>
    public void SaveProductCatalog(ProductCatalogSnapshot catalog)
    {
        EnsureCreated();
        var encryptionKey = GetCurrentEncryptionKey();
        var normalized = ProductCatalogDefaults.NormalizeCatalog(ProductImageAssetStore.ExternalizeCatalogImages(catalog, out _))
            with { ProductStats = null, CoOrderRecommendations = null };
        ProductImageAssetStore.EnsureCatalogImageThumbnails(normalized);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        RewriteProductCatalog(connection, transaction, normalized, encryptionKey);
        UpsertMeta(connection, transaction, LastProductCatalogSavedKey, DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        transaction.Commit();

        // Pruning runs only after a successful commit, so an earlier exception leaves existing
        // image files in place.
        ProductImageAssetStore.PruneUnreferencedLocalProductImages(normalized);
    }

    /// <summary>
    /// Loads the stored catalog, merges in the layout fields, and saves the whole catalog through
    /// SaveProductCatalog. The load and the save are not in one transaction.
    /// </summary>
    public void SaveProductCatalogLayoutSettings(ProductCatalogLayoutSettingsSnapshot settings)
    {
        var normalizedSettings = ProductCatalogDefaults.NormalizeLayoutSettings(settings);
        var existing = LoadProductCatalog();
        var updated = existing with
        {
            ProductMenuLayouts = ProductMenuTileLayout.PreserveExistingTiles(normalizedSettings.ProductMenuLayouts, existing.ProductMenuLayouts),
            ProductMenuColumnCount = normalizedSettings.ProductMenuColumnCount,
            ProductOrderLayout = normalizedSettings.ProductOrderLayout,
            UnmannedProductMenuLayouts = ProductMenuTileLayout.PreserveExistingTiles(normalizedSettings.UnmannedProductMenuLayouts, existing.UnmannedProductMenuLayouts),
            UnmannedProductMenuColumnCount = normalizedSettings.UnmannedProductMenuColumnCount,
            ProductMenuSortMode = normalizedSettings.ProductMenuSortMode ?? existing.ProductMenuSortMode
        };
        SaveProductCatalog(updated);
    }

    /// <summary>
    /// Normalizes a loaded catalog and writes it back only when images had to be externalized; that
    /// save also prunes. Otherwise it only prunes unreferenced images.
    /// </summary>
    private ProductCatalogSnapshot NormalizeAndMigrateProductCatalog(ProductCatalogSnapshot snapshot)
    {
        var migrated = ProductImageAssetStore.ExternalizeCatalogImages(snapshot, out var changed);
        // Runs on every call, whether or not this catalog changed.
        ProductImageAssetStore.EnsureThumbnailsForExistingAssets();
        var normalized = ProductCatalogDefaults.NormalizeCatalog(migrated);
        ProductImageAssetStore.EnsureCatalogImageThumbnails(normalized);
        if (changed)
        {
            SaveProductCatalog(normalized);
        }
        else
        {
            ProductImageAssetStore.PruneUnreferencedLocalProductImages(normalized);
        }

        return normalized;
    }

    /// <summary>
    /// Writes the history back only when normalization dropped orders. For example, 10 loaded
    /// orders that normalize to 8 are saved, while a null snapshot counts as 0 and is never saved.
    /// </summary>
    private ProductOrderHistorySnapshot NormalizeAndMigrateProductOrderHistory(ProductOrderHistorySnapshot snapshot)
    {
        var normalized = ProductOrderDefaults.NormalizeHistory(snapshot);
        if ((snapshot?.Orders?.Count ?? 0) > normalized.Orders.Count)
        {
            SaveProductOrderHistory(normalized);
        }

        return normalized;
    }
}
