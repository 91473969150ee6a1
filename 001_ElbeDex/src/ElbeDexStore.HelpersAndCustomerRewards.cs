/*
 * Holds the static helpers and customer-reward entry points of the store. Cash vault listing
 * starts with NormalizeCashVaultEntryQuery, which turns a loose request into a bounded query
 * record. CountCashVaultEntries, SumCashVaultEntries and LoadCashVaultEntryPage then bind that
 * record's parameters through ApplyCashVaultEntryQueryCommand and share one WHERE clause,
 * decrypting row payloads with the store encryption key. Hardware inventory, heartbeat and ping
 * helpers turn stored rows into snapshots, normalizing text and timestamps with the shared UTC
 * timestamp helpers. The public reward methods call EnsureCreated, open a connection and delegate
 * to reward readers and projections.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;
#nullable disable

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
  /// <summary>
  /// Builds the bounded query from an optional request; a null request yields defaults. With no
  /// dates, the window is the last MaxCashVaultEntryRangeDays ending now. Reversed dates are
  /// swapped, and a window wider than the maximum is shortened from the start, so the end is kept.
  /// </summary>
  private static CashVaultEntryQuery NormalizeCashVaultEntryQuery(CashVaultEntryQueryRequest request)
  {
    var utcNow = DateTime.UtcNow;
    var endAtUtc = TryParseTimestampUtc(request?.EndAtUtc, out var requestedEnd) ? requestedEnd : utcNow;
    var startAtUtc = TryParseTimestampUtc(request?.StartAtUtc, out var requestedStart) ? requestedStart : endAtUtc.AddDays(-MaxCashVaultEntryRangeDays);
    if (startAtUtc > endAtUtc)
    {
      (startAtUtc, endAtUtc) = (endAtUtc, startAtUtc);
    }

    var maximumRange = TimeSpan.FromDays(MaxCashVaultEntryRangeDays);
    if (endAtUtc - startAtUtc > maximumRange)
    {
      startAtUtc = endAtUtc.Subtract(maximumRange);
    }

    // "all" (any case) and blank both become the empty string, which the SQL reads as no
    // entry-kind filter.
    var entryKind = (request?.EntryKind ?? string.Empty).Trim();
    entryKind = string.Equals(entryKind, "all", StringComparison.OrdinalIgnoreCase)
      ? string.Empty
      : InputSecurity.NormalizeIdentifier(entryKind, 80, string.Empty);
    // Any value other than exactly "cash-in" or "cash-out" also becomes empty, so unknown kinds
    // widen the result instead of matching nothing.
    entryKind = entryKind is "cash-in" or "cash-out" ? entryKind : string.Empty;

    // Unlike the entry kind, the source kind is not checked against a list. Any normalized
    // identifier is passed on as a filter.
    var sourceKind = (request?.SourceKind ?? string.Empty).Trim();
    sourceKind = string.Equals(sourceKind, "all", StringComparison.OrdinalIgnoreCase)
      ? string.Empty
      : InputSecurity.NormalizeIdentifier(sourceKind, 80, string.Empty);

    // Search text is split on spaces into at most 8 terms. Because terms never contain a space,
    // one term cannot match across two joined fields in MatchesCashVaultEntrySearch.
    var searchTerms = InputSecurity.NormalizePlainText(request?.SearchText, 200, false)
      .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
      .Take(8)
      .ToArray();
    // The page size is kept between 20 and MaxCashVaultEntryPageSize. For example, a request for 5
    // becomes 20, and a missing size uses DefaultCashVaultEntryPageSize. The page number is at
    // least 1.
    var pageSize = Math.Clamp(request?.PageSize ?? DefaultCashVaultEntryPageSize, 20, MaxCashVaultEntryPageSize);
    var page = Math.Max(1, request?.Page ?? 1);
    return new CashVaultEntryQuery(
      startAtUtc,
      endAtUtc,
      entryKind,
      sourceKind,
      searchTerms,
      request?.CounterDrawerOnly ?? false,
      page,
      pageSize);
  }

  /// <summary>
  /// Counts rows using only the date range, entry kind and source kind in SQL. Search terms and the
  /// counter-drawer flag are not applied here.
  /// </summary>
  private static int CountCashVaultEntries(NpgsqlConnection connection, CashVaultEntryQuery query)
  {
    using var command = connection.CreateCommand();
    ApplyCashVaultEntryQueryCommand(command, query);
    command.CommandText = """
      SELECT COUNT(*)
      FROM cash_vault_entries
      WHERE created_at_utc >= @startAtUtc
        AND created_at_utc <= @endAtUtc
        AND (@entryKind = '' OR entry_kind = @entryKind)
        AND (@sourceKind = '' OR source_kind = @sourceKind);
      """;
    // COUNT(*) comes back as a 64-bit value. ToSafeInt32 clamps it, so a count above int.MaxValue
    // is reported as int.MaxValue.
    return ToSafeInt32(command.ExecuteScalar());
  }

  /// <summary>
  /// Totals cash in and cash out over every row in the query window. It decrypts each payload,
  /// because the amounts exist only inside the encrypted JSON.
  /// </summary>
  private static (int TodayCashIn, int TodayCashOut) SumCashVaultEntries(
    NpgsqlConnection connection,
    string encryptionKey,
    CashVaultEntryQuery query)
  {
    using var command = connection.CreateCommand();
    ApplyCashVaultEntryQueryCommand(command, query);
    command.CommandText = """
      SELECT payload
      FROM cash_vault_entries
      WHERE created_at_utc >= @startAtUtc
        AND created_at_utc <= @endAtUtc
        AND (@entryKind = '' OR entry_kind = @entryKind)
        AND (@sourceKind = '' OR source_kind = @sourceKind);
      """;
    // The totals are summed as long values to avoid overflow across many rows, and they are
    // clamped to the int range only once, at the end.
    long todayCashIn = 0;
    long todayCashOut = 0;
    using var reader = command.ExecuteReader();
    while (reader.Read())
    {
      var entry = ReadCashVaultEntryPayload(reader.GetString(0), encryptionKey);
      // Rows that fail to deserialize, and entries that CashVaultDefaults does not class as
      // counter-drawer reconciliation, add nothing to either total.
      if (entry is null || !CashVaultDefaults.IsCounterDrawerReconciliationEntry(entry))
      {
        continue;
      }

      // Only "cash-out" counts as outgoing. Every other kind, including an empty kind, is added to
      // the cash-in total.
      if (string.Equals(entry.EntryKind, "cash-out", StringComparison.OrdinalIgnoreCase))
      {
        // Negative amounts contribute 0 rather than lowering a total.
        todayCashOut += Math.Max(0, entry.Amount);
      }
      else
      {
        todayCashIn += Math.Max(0, entry.Amount);
      }
    }

    return (
      (int)Math.Clamp(todayCashIn, 0L, int.MaxValue),
      (int)Math.Clamp(todayCashOut, 0L, int.MaxValue));
  }

  /// <summary>
  /// Returns one page of entries, newest first. The caller supplies the row offset.
  /// </summary>
  private static List<CashVaultEntrySnapshot> LoadCashVaultEntryPage(
    NpgsqlConnection connection,
    string encryptionKey,
    CashVaultEntryQuery query,
    int offset)
  {
    var items = new List<CashVaultEntrySnapshot>();
    // An offset of int.MaxValue returns an empty list without running a query.
    if (offset == int.MaxValue)
    {
      return items;
    }

    using var command = connection.CreateCommand();
    ApplyCashVaultEntryQueryCommand(command, query);
    command.Parameters.AddWithValue("limit", query.PageSize);
    command.Parameters.AddWithValue("offset", offset);
    // row_key breaks ties between entries with the same created_at_utc, so pages stay in a fixed
    // order and no row shows up on two pages.
    command.CommandText = """
      SELECT payload
      FROM cash_vault_entries
      WHERE created_at_utc >= @startAtUtc
        AND created_at_utc <= @endAtUtc
        AND (@entryKind = '' OR entry_kind = @entryKind)
        AND (@sourceKind = '' OR source_kind = @sourceKind)
      ORDER BY created_at_utc DESC, row_key DESC
      LIMIT @limit OFFSET @offset;
      """;
    using var reader = command.ExecuteReader();
    while (reader.Read())
    {
      var entry = ReadCashVaultEntryPayload(reader.GetString(0), encryptionKey);
      // Payloads that deserialize to null are dropped, so a page can hold fewer than PageSize
      // items.
      if (entry is not null)
      {
        items.Add(entry);
      }
    }

    return items;
  }

  /// <summary>
  /// Binds the four parameters that appear in the shared WHERE clause. Each SQL command above
  /// relies on these exact names.
  /// </summary>
  private static void ApplyCashVaultEntryQueryCommand(NpgsqlCommand command, CashVaultEntryQuery query)
  {
    command.Parameters.AddWithValue("startAtUtc", query.StartAtUtc);
    command.Parameters.AddWithValue("endAtUtc", query.EndAtUtc);
    command.Parameters.AddWithValue("entryKind", query.EntryKind);
    command.Parameters.AddWithValue("sourceKind", query.SourceKind);
  }

  /// <summary>
  /// Decrypts a stored payload and normalizes it through CashVaultDefaults. Decryption and JSON
  /// errors are not caught here, so they reach the caller.
  /// </summary>
  private static CashVaultEntrySnapshot? ReadCashVaultEntryPayload(string encryptedPayload, string encryptionKey)
  {
    var decrypted = EncryptionServices.Decrypt(encryptedPayload, encryptionKey);
    var entry = JsonSerializer.Deserialize<CashVaultEntrySnapshot>(decrypted, SerializerOptions);
    return entry is null ? null : CashVaultDefaults.NormalizeEntry(entry);
  }

  /// <summary>
  /// An entry matches only when every term appears, case-insensitively, as a substring anywhere in
  /// the joined text of its fields. An empty term list matches every entry.
  /// </summary>
  private static bool MatchesCashVaultEntrySearch(CashVaultEntrySnapshot entry, IEnumerable<string> searchTerms)
  {
    const char Delimiter = ' ';
    var haystack = string.Join(
      Delimiter,
      entry.PcNumber,
      entry.MemberId,
      entry.MemberName,
      entry.Title,
      entry.Detail,
      entry.PaymentMethod,
      entry.CashierStaffName,
      entry.CashierShiftId,
      entry.OriginChannel,
      entry.RelatedEntityId,
      string.Join(
        " ",
        (entry.LineItems ?? Array.Empty<CashVaultLineItemSnapshot>()).Select(item =>
          $"{item.ItemName} {item.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture)} {item.UnitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)} {item.OptionSummary}")),
      entry.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
      entry.EntryKind,
      FormatCashVaultEntryKind(entry.EntryKind),
      entry.SourceKind,
      FormatCashVaultSource(entry.SourceKind));
    return searchTerms.All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// Any kind other than "cash-out", including null, gets the second label.
  /// </summary>
  private static string FormatCashVaultEntryKind(string entryKind)
  {
    return string.Equals(entryKind, "cash-out", StringComparison.OrdinalIgnoreCase)
      ? "출금"
      : "입금";
  }

  private static string FormatCashVaultSource(string sourceKind)
  {
    // The lookup trims and lower-cases the value first, so known codes match regardless of case.
    // An unknown code is returned exactly as given, and a blank or null code shows as "-".
    return (sourceKind ?? string.Empty).Trim().ToLowerInvariant() switch
    {
      "customer-pc-product-order" => "손님자리 주문",
      "counter-product-sale" => "카운터 상품판매",
      "paid-printer-sale" => "프린터 판매",
      "counter-member-time-sale" => "회원 시간판매",
      "counter-guest-time-sale" => "비회원 시간판매",
      "product-payment-cancel" => "결제 취소",
      "mileage-withdraw" => "마일리지 출금",
      "manual" => "수기",
      _ => string.IsNullOrWhiteSpace(sourceKind) ? "-" : sourceKind
    };
  }

  /// <summary>
  /// Null and DBNull become 0. Other values are converted to long and clamped to the int range
  /// instead of throwing on overflow.
  /// </summary>
  private static int ToSafeInt32(object? value)
  {
    if (value is null || value == DBNull.Value)
    {
      return 0;
    }

    return (int)Math.Clamp(Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture), int.MinValue, int.MaxValue);
  }

  /// <summary>
  /// Rebuilds a snapshot with normalized text and timestamps. UpdatedAtUtc falls back to
  /// fallbackUpdatedAtUtc and then to the current time. CapturedAtUtc falls back to the resolved
  /// update time, and unparseable registered or changed times become empty.
  /// </summary>
  private static ClientHardwareInventorySnapshot NormalizeClientHardwareInventorySnapshot(
    ClientHardwareInventorySnapshot snapshot,
    DateTime? fallbackUpdatedAtUtc = null)
  {
    var updatedAtUtc = TryParseTimestampUtc(snapshot.UpdatedAtUtc, out var parsedUpdatedAt)
      ? parsedUpdatedAt
      : NormalizeTimestampUtc(fallbackUpdatedAtUtc ?? DateTime.UtcNow);
    var capturedAtUtc = TryParseTimestampUtc(snapshot.CapturedAtUtc, out var parsedCapturedAt)
      ? FormatTimestampUtc(parsedCapturedAt)
      : FormatTimestampUtc(updatedAtUtc);
    var registeredAtUtc = TryParseTimestampUtc(snapshot.RegisteredAtUtc, out var parsedRegisteredAt)
      ? FormatTimestampUtc(parsedRegisteredAt)
      : string.Empty;
    var changedAtUtc = TryParseTimestampUtc(snapshot.ChangedAtUtc, out var parsedChangedAt)
      ? FormatTimestampUtc(parsedChangedAt)
      : string.Empty;
    var cpuName = NormalizeHardwareInventoryText(snapshot.CpuName);
    var gpuName = NormalizeHardwareInventoryText(snapshot.GpuDeviceName);
    var ramSummary = NormalizeHardwareInventoryText(snapshot.RamSummary);
    var registeredCpuName = NormalizeHardwareInventoryText(snapshot.RegisteredCpuName);
    var registeredGpuName = NormalizeHardwareInventoryText(snapshot.RegisteredGpuDeviceName);
    var registeredRamSummary = NormalizeHardwareInventoryText(snapshot.RegisteredRamSummary);
    // A change is kept only when the flag is set and ChangedAtUtc parses.
    var hasHardwareChange = snapshot.HasHardwareChange && !string.IsNullOrWhiteSpace(changedAtUtc);
    var changeSummary = hasHardwareChange
      ? BuildClientHardwareInventoryChangeSummary(
        registeredCpuName,
        cpuName,
        registeredGpuName,
        gpuName,
        registeredRamSummary,
        ramSummary)
      : string.Empty;
    // The flag is also cleared when the registered and current values turn out equal. For example,
    // if the flag is set but the CPU, GPU and RAM all match, the summary is empty, so the flag,
    // the change time and the summary are all cleared.
    hasHardwareChange = hasHardwareChange && !string.IsNullOrWhiteSpace(changeSummary);
    return new ClientHardwareInventorySnapshot(
      InputSecurity.NormalizeIdentifier(snapshot.PcNumber, 64, string.Empty),
      cpuName,
      gpuName,
      ramSummary,
      capturedAtUtc,
      FormatTimestampUtc(updatedAtUtc),
      registeredCpuName,
      registeredGpuName,
      registeredRamSummary,
      registeredAtUtc,
      hasHardwareChange ? changedAtUtc : string.Empty,
      hasHardwareChange,
      hasHardwareChange ? changeSummary : string.Empty);
  }

  /// <summary>
  /// Normalizes plain text to MaxSeatShortTextLength and collapses runs of whitespace to one space.
  /// For example, "Intel  Core\ti7" becomes "Intel Core i7". A lone "-" placeholder becomes empty.
  /// </summary>
  private static string NormalizeHardwareInventoryText(string? value)
  {
    var normalized = InputSecurity
      .NormalizePlainText(value, MaxSeatShortTextLength, false)
      .Trim();
    if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
    {
      return string.Empty;
    }

    return Regex.Replace(normalized, @"\s+", " ").Trim();
  }

  /// <summary>
  /// Returns the normalized preferred value unless it is empty, otherwise the normalized fallback.
  /// </summary>
  private static string FirstHardwareInventoryValue(string preferred, string fallback)
  {
    var normalizedPreferred = NormalizeHardwareInventoryText(preferred);
    if (!string.IsNullOrWhiteSpace(normalizedPreferred))
    {
      return normalizedPreferred;
    }

    return NormalizeHardwareInventoryText(fallback);
  }

  private static bool IsSameHardwareInventoryValue(string left, string right)
  {
    // When SeatHardwareProfile.Known returns an empty result for both values, they count as equal
    // without comparing their text.
    if (SeatHardwareProfile.Known(left ?? string.Empty).Length == 0 &&
        SeatHardwareProfile.Known(right ?? string.Empty).Length == 0)
    {
      return true;
    }

    return string.Equals(
      NormalizeHardwareInventoryText(left),
      NormalizeHardwareInventoryText(right),
      StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Fingerprints CPU, GPU and RAM text, joined by newlines, as lowercase SHA-256 hex. Upper-casing
  /// first means a difference only in letter case gives the same hash.
  /// </summary>
  private static string CreateClientHardwareInventoryHash(ClientHardwareInventorySnapshot snapshot)
  {
    var value = string.Join(
      "\n",
      NormalizeHardwareInventoryText(snapshot.CpuName).ToUpperInvariant(),
      NormalizeHardwareInventoryText(snapshot.GpuDeviceName).ToUpperInvariant(),
      NormalizeHardwareInventoryText(snapshot.RamSummary).ToUpperInvariant());
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
  }

  private static string BuildClientHardwareInventoryChangeSummary(
    string registeredCpuName,
    string currentCpuName,
    string registeredGpuName,
    string currentGpuName,
    string registeredRamSummary,
    string currentRamSummary)
  {
    var changes = new List<string>();
    AddClientHardwareInventoryChange(changes, "CPU", registeredCpuName, currentCpuName);
    AddClientHardwareInventoryChange(changes, "GPU", registeredGpuName, currentGpuName);
    AddClientHardwareInventoryRamChange(changes, registeredRamSummary, currentRamSummary);
    // The summary has at most three parts, one each for CPU, GPU and RAM, joined by " / ". For
    // example: "CPU: A -> B / RAM: - -> 16 GB".
    return string.Join(" / ", changes.Take(3));
  }

  private static void AddClientHardwareInventoryChange(
    List<string> changes,
    string label,
    string registered,
    string current)
  {
    var registeredValue = NormalizeHardwareInventoryText(registered);
    var currentValue = NormalizeHardwareInventoryText(current);
    // CPU and GPU values count as unchanged when they are equal ignoring case after normalization.
    if (string.Equals(registeredValue, currentValue, StringComparison.OrdinalIgnoreCase))
    {
      return;
    }

    changes.Add($"{label}: {DisplayHardwareInventoryValue(registeredValue)} -> {DisplayHardwareInventoryValue(currentValue)}");
  }

  private static void AddClientHardwareInventoryRamChange(
    List<string> changes,
    string registered,
    string current)
  {
    var registeredValue = NormalizeHardwareInventoryText(registered);
    var currentValue = NormalizeHardwareInventoryText(current);
    // RAM uses ClientHardwareInventoryComparison instead of plain text equality, so two RAM
    // summaries can count as the same even when their text differs.
    if (IsSameRamHardwareInventoryValue(registeredValue, currentValue))
    {
      return;
    }

    changes.Add("RAM: " + DisplayHardwareInventoryValue(registeredValue) + " -> " + DisplayHardwareInventoryValue(currentValue));
  }

  private static bool IsSameRamHardwareInventoryValue(string left, string right)
  {
    return ClientHardwareInventoryComparison.IsSameRamSummary(left, right);
  }

  /// <summary>
  /// Shows an empty value as "-". This is the reverse of NormalizeHardwareInventoryText, which
  /// turns "-" back into empty.
  /// </summary>
  private static string DisplayHardwareInventoryValue(string? value)
  {
    var normalized = NormalizeHardwareInventoryText(value);
    return string.IsNullOrWhiteSpace(normalized) ? "-" : normalized;
  }

  /// <summary>
  /// Any decryption or JSON failure returns null instead of throwing. When the payload has no
  /// parseable UpdatedAtUtc, the current time is used.
  /// </summary>
  private static ClientHardwareInventorySnapshot? ReadClientHardwareInventorySnapshot(string encryptedPayload, string key)
  {
    try
    {
      var decrypted = EncryptionServices.Decrypt(encryptedPayload, key);
      var snapshot = JsonSerializer.Deserialize<ClientHardwareInventorySnapshot>(decrypted, SerializerOptions);
      return snapshot is null ? null : NormalizeClientHardwareInventorySnapshot(snapshot);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Reads columns by position, so the caller's SELECT must list them in this order. Column 5 may
  /// be NULL, which gives an empty string.
  /// </summary>
  private static ClientSeatHeartbeatSnapshot ReadClientSeatHeartbeat(NpgsqlDataReader reader)
  {
    var lastSeenAtUtc = NormalizeTimestampUtc(reader.GetDateTime(4));
    return new ClientSeatHeartbeatSnapshot(
      reader.GetString(0),
      reader.GetString(1),
      reader.GetString(2),
      reader.GetString(3),
      FormatTimestampUtc(lastSeenAtUtc),
      reader.IsDBNull(5) ? string.Empty : FormatTimestampUtc(NormalizeTimestampUtc(reader.GetDateTime(5))));
  }

  /// <summary>
  /// Column 4 may be NULL, which gives an empty string. Columns 2 and 3 are formatted directly as
  /// UTC.
  /// </summary>
  private static NetworkPingTargetSnapshot ReadNetworkPingTarget(NpgsqlDataReader reader)
  {
    return new NetworkPingTargetSnapshot(
      reader.GetString(0),
      reader.GetString(1),
      FormatTimestampUtc(reader.GetDateTime(2)),
      FormatTimestampUtc(reader.GetDateTime(3)),
      reader.IsDBNull(4) ? string.Empty : FormatTimestampUtc(reader.GetDateTime(4)));
  }

  /// <summary>
  /// The ordinals are not in constructor order: column 8 fills the sixth argument, and columns 6, 7
  /// and 9 come after it. A NULL in column 5 gives -1.
  /// </summary>
  private static NetworkPingHistoryEntry ReadNetworkPingHistoryEntry(NpgsqlDataReader reader)
  {
    return new NetworkPingHistoryEntry(
      reader.GetString(0),
      reader.GetString(1),
      FormatTimestampUtc(reader.GetDateTime(2)),
      reader.GetBoolean(3),
      reader.GetDouble(4),
      reader.GetString(8),
      reader.IsDBNull(5) ? -1 : reader.GetInt32(5),
      reader.GetString(6),
      reader.GetString(7),
      reader.GetString(9));
  }

  /// <summary>
  /// Normalizes an entry before it is stored. A blank target host throws ArgumentException, and an
  /// unparseable check time becomes the current time.
  /// </summary>
  private static NetworkPingHistoryEntry NormalizeNetworkPingHistoryEntry(NetworkPingHistoryEntry entry)
  {
    var targetHost = NormalizeNetworkPingTargetHost(entry.TargetHost);
    var checkedAtUtc = TryParseTimestampUtc(entry.CheckedAtUtc, out var parsedCheckedAtUtc)
      ? parsedCheckedAtUtc
      : DateTime.UtcNow;
    // NaN and infinity become -1. Finite latencies are clamped to the range -1 to 60000 and
    // rounded to 3 decimals, so 72000.5 becomes 60000 and 12.34567 becomes 12.346.
    var latencyMilliseconds = double.IsFinite(entry.LatencyMilliseconds)
      ? Math.Round(Math.Clamp(entry.LatencyMilliseconds, -1, 60000), 3)
      : -1;
    return entry with
    {
      WidgetId = InputSecurity.NormalizeIdentifier(entry.WidgetId, 80, string.Empty),
      TargetHost = targetHost,
      CheckedAtUtc = FormatTimestampUtc(checkedAtUtc),
      LatencyMilliseconds = latencyMilliseconds,
      StatusText = InputSecurity.NormalizePlainText(entry.StatusText, 240, false),
      TimeToLive = entry.TimeToLive < 0 ? -1 : Math.Clamp(entry.TimeToLive, 0, 255),
      ResponseAddress = InputSecurity.NormalizePlainText(entry.ResponseAddress, 64, false),
      IpStatus = InputSecurity.NormalizeIdentifier(entry.IpStatus, 80, string.Empty),
      ErrorText = InputSecurity.NormalizePlainText(entry.ErrorText, 500, false),
    };
  }

  /// <summary>
  /// Throws if the host is empty after normalization and trimming. This makes the host required for
  /// every ping history entry.
  /// </summary>
  private static string NormalizeNetworkPingTargetHost(string targetHost)
  {
    var normalized = InputSecurity
      .NormalizePlainText(targetHost, 64, false)
      .Trim();
    if (string.IsNullOrWhiteSpace(normalized))
    {
      throw new ArgumentException("Network ping target host is required.", nameof(targetHost));
    }

    return normalized;
  }

  /// <summary>
  /// Returns null on any decryption or JSON failure. Unlike the hardware reader, it does not
  /// normalize the result.
  /// </summary>
  private static RemoteControlClientSnapshot? ReadRemoteControlClientSnapshot(string encryptedPayload, string key)
  {
    try
    {
      var decrypted = EncryptionServices.Decrypt(encryptedPayload, key);
      return JsonSerializer.Deserialize<RemoteControlClientSnapshot>(decrypted, SerializerOptions);
    }
    catch
    {
      return null;
    }
  }

  /// <summary>
  /// Marks the value as UTC by kind only. Local and Unspecified values keep their clock reading and
  /// are just relabelled.
  /// </summary>
  private static DateTime NormalizeTimestampUtc(DateTime value)
  {
    return value.Kind switch
    {
      DateTimeKind.Utc => value,
      DateTimeKind.Local => DateTime.SpecifyKind(value, DateTimeKind.Utc),
      _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
  }

  /// <summary>
  /// Uses the round-trip "O" format. Because the kind is always set to UTC first, the text ends in
  /// "Z".
  /// </summary>
  private static string FormatTimestampUtc(DateTime value)
  {
    return NormalizeTimestampUtc(value).ToString("O", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// On failure, parsedUtc is DateTime.MinValue with Unspecified kind. A null value simply fails to
  /// parse.
  /// </summary>
  private static bool TryParseTimestampUtc(string value, out DateTime parsedUtc)
  {
    if (DateTime.TryParse(
      value,
      CultureInfo.InvariantCulture,
      DateTimeStyles.RoundtripKind,
      out var parsed))
    {
      parsedUtc = NormalizeParsedTimestampUtc(value, parsed);
      return true;
    }

    parsedUtc = DateTime.MinValue;
    return false;
  }

  /// <summary>
  /// Any sender kind other than "counter" or "client" falls back to "counter".
  /// </summary>
  private static string NormalizeMessageSenderKind(string senderKind)
  {
    var normalized = (senderKind ?? string.Empty).Trim().ToLowerInvariant();
    return normalized is "counter" or "client" ? normalized : "counter";
  }

  /// <summary>
  /// Any source other than "counter", "client" or "server" falls back to "server".
  /// </summary>
  private static string
    NormalizeOperationLogSource(string source)
  {
    var normalized = (source ?? string.Empty).Trim().ToLowerInvariant();
    return normalized is "counter" or "client" or "server" ? normalized : "server";
  }

  /// <summary>
  /// Unlike TryParseTimestampUtc, this never fails: unparseable text returns DateTime.MinValue
  /// marked as UTC.
  /// </summary>
  private static DateTime ParseTimestampUtc(string value)
  {
    if (!DateTime.TryParse(
      value,
      CultureInfo.InvariantCulture,
      DateTimeStyles.RoundtripKind,
      out var parsed))
    {
      return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    }

    return NormalizeParsedTimestampUtc(value, parsed);
  }

  /// <summary>
  /// Text without an offset parses with Unspecified kind and is taken to be UTC as written. Text
  /// with an offset is parsed again as a DateTimeOffset to get the true UTC instant; for example,
  /// 10:00+09:00 becomes 01:00 UTC.
  /// </summary>
  private static DateTime NormalizeParsedTimestampUtc(string value, DateTime parsed)
  {
    if (parsed.Kind == DateTimeKind.Unspecified)
    {
      return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }

    return DateTimeOffset.TryParse(
      value ?? string.Empty,
      CultureInfo.InvariantCulture,
      DateTimeStyles.None,
      out var offsetParsed)
      ? offsetParsed.UtcDateTime
      : DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
  }

  /// <summary>
  /// Inserts the key or overwrites its value. It runs inside the caller's transaction, so the write
  /// commits or rolls back with that transaction.
  /// </summary>
  private static void UpsertMeta(
    NpgsqlConnection connection,
    NpgsqlTransaction transaction,
    string key,
    string value)
  {
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = """
      INSERT INTO meta (meta_key, meta_value)
      VALUES (@key, @value)
      ON CONFLICT (meta_key) DO UPDATE SET meta_value = EXCLUDED.meta_value;
      """;
    command.Parameters.AddWithValue("key", key);
    command.Parameters.AddWithValue("value", value);
    command.ExecuteNonQuery();
  }

  /// <summary>
  /// A blank or invalid member id returns an empty history before the schema check and before
  /// opening a connection. Each returned payout goes through
  /// MarketingSettingsDefaults.NormalizePayout.
  /// </summary>
  public MarketingRewardPayoutHistorySnapshot LoadCustomerEventCouponPayoutHistory(string memberId)
  {
    var normalizedMemberId = InputSecurity.NormalizeMemberIdentifier(memberId, 100, string.Empty);
    if (string.IsNullOrWhiteSpace(normalizedMemberId))
    {
      return new MarketingRewardPayoutHistorySnapshot(Array.Empty<MarketingRewardPayoutSnapshot>());
    }

    EnsureCreated();
    var encryptionKey = GetCurrentEncryptionKey();
    using var connection = OpenConnection();
    return new MarketingRewardPayoutHistorySnapshot(ReadRewardPayoutRows(connection, null, encryptionKey, normalizedMemberId)
      .Select(MarketingSettingsDefaults.NormalizePayout)
      .ToList());
  }

  public CustomerMemberAppLinkEligibility ResolveCustomerMemberAppLinkEligibility(
    MemberProfileSnapshot member,
    DateTime nowUtc)
  {
    // The member must not be null. The reward document is read with only the "trustedLinks"
    // section for this member before the eligibility rules are applied.
    ArgumentNullException.ThrowIfNull(member);
    EnsureCreated();
    using var connection = OpenConnection();
    var state = ReadRewardHistoryDocument(
      connection,
      null,
      GetCurrentEncryptionKey(),
      RewardMarketingMetaKey,
      "reward",
      RewardMarketingRules.CreateState(),
      RewardHistorySections,
      ["trustedLinks"],
      member.MemberId);
    return CustomerMemberAppLinkRules.Eligibility(state, member, nowUtc);
  }

  /// <summary>
  /// Loads the member's reward state with only the log, observation, mileage exchange and expiry
  /// notice sections. The member id is passed through without normalization.
  /// </summary>
  public JsonObject LoadCustomerRewardState(string memberId)
  {
    EnsureCreated();
    using var connection = OpenConnection();
    return ReadRewardHistoryDocument(
      connection,
      null,
      GetCurrentEncryptionKey(),
      RewardMarketingMetaKey,
      "reward",
      RewardMarketingRules.CreateState(),
      RewardHistorySections,
      ["logs", "observations", "mileageExchanges", "mileageExpiryNotices"],
      memberId);
  }

  public IReadOnlyList<MemberMileageGrantSnapshot> LoadCustomerRewardMileageGrants(string memberId)
  {
    EnsureCreated();
    using var connection = OpenConnection();
    return LoadRewardMileageOwnerGrants(connection, GetCurrentEncryptionKey(), [memberId]);
  }

  public ProductMileageLedgerSnapshot LoadCustomerProductMileageLedger(string memberId)
  {
    EnsureCreated();
    using var connection = OpenConnection();
    return ReadProductMileageLedger(connection, null, GetCurrentEncryptionKey(), memberId);
  }

  /// <summary>
  /// The reference depends on the current encryption key, so changing the key changes the
  /// references produced.
  /// </summary>
  public string CustomerRewardMemberReference(string memberId)
  {
    return CustomerRewardProjection.MemberReference(GetCurrentEncryptionKey(), memberId);
  }

  public string CustomerRewardClaimKey(
    string memberId,
    JsonNode campaign,
    JsonObject state,
    DateTime nowUtc)
  {
    return CustomerRewardProjection.ClaimKey(GetCurrentEncryptionKey(), memberId, campaign, state, nowUtc);
  }

  public CustomerRewardMissions ProjectCustomerRewardMissions(
    JsonObject state,
    MemberProfileSnapshot member,
    DateTime nowUtc,
    string? month = null)
  {
    // Takes the latest consent time among this member's granted, unrevoked records, compared
    // ignoring case, or null when there are none. The whole consent history is loaded on each
    // call.
    var consentedAt = (LoadMarketingPrivacyConsentHistory().Records ?? Array.Empty<MarketingPrivacyConsentRecordSnapshot>())
      .Where(r =>
        string.Equals(r.MemberId, member.MemberId, StringComparison.OrdinalIgnoreCase) &&
        r.Status == "granted" && string.IsNullOrWhiteSpace(r.RevokedAtUtc))
      .Select(r => (DateTime?)RewardMarketingRules.Utc(r.ConsentedAtUtc))
      .Max();
    return CustomerRewardProjection.Missions(
      state,
      member,
      nowUtc,
      GetCurrentEncryptionKey(),
      month,
      consentedAt);
  }
}
