namespace ElbeDex;

/// <summary>
/// تقرير «ما تغيّر على مستوى الجهاز» لكل مقعد آلة: (CPU/ذاكرة/أقراص/كرت شاشة…)، مع قائمة التغييرات المسجّلة له.
/// </summary>
public sealed record HardwareChangeSeat(
    string PcNumber,
    string PcName,
    bool IsOnline,
    bool Present,
    string IpAddress,
    string Mac,
    SeatHardwareProfile Hardware,
    DateTime FirstSeenAtUtc,
    DateTime UpdatedAtUtc,
    IReadOnlyList<HardwareChangeEntry> Changes);

/// <summary>
/// لقطة تقرير التغييرات لنطاق زمني (Range) بدءًا من SinceUtc، مع مقاعدها وعدد غير المؤكَّد.
/// </summary>
public sealed record HardwareChangeReport(
    string Range,
    DateTime SinceUtc,
    DateTime GeneratedAtUtc,
    bool AgentOnline,
    int LiveSeats,
    bool Truncated,
    int Unconfirmed,
    DateTime? LatestChangeAtUtc,
    IReadOnlyList<HardwareChangeSeat> Seats,
    bool StorageHealthy = true);

/// <summary>
/// «تأكيد المراجعة»: بمعرّفات التغييرات (Ids)، أو بأرقام الأجهزة (Seats)، أو بكل التغييرات (All).
/// by اختياري لاسم المراجِع.
/// </summary>
public sealed record HardwareChangeConfirmRequest(
    long[]? Ids = null,
    string[]? Seats = null,
    bool All = false,
    string? By = null);

/// <summary>نتيجة التأكيد: عدد ما أُكِّد وعدد ما بقي غير مؤكَّد.</summary>
public sealed record HardwareChangeConfirmResult(int Confirmed, int Unconfirmed);

/// <summary>
/// حساب إطار النطاق: {7d,30d,90d} → since = now − d؛ «all» → 2000-01-01 UTC؛ غير ذلك → null.
/// </summary>
public static class HardwareChangeRanges
{
    /// <summary>
    /// سقف عدد التغييرات في اللقطة الواحدة.
    /// </summary>
    public const int MaxChanges = 5000;

    /// <summary>
    /// since = اللحظة الفعلية − المدة بأيام {7d,30d,90d}؛ «all» = 2000-01-01 UTC؛ أي قيمة أخرى = null.
    /// </summary>
    public static DateTime? Since(string? range, DateTime now) => (range ?? string.Empty) switch
    {
        "7d" => now.AddDays(-7),
        "30d" => now.AddDays(-30),
        "90d" => now.AddDays(-90),
        "all" => new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        _ => null,
    };

    /// <summary>
    /// Lists every range string that Since maps to a non-null start.
    /// </summary>
    public static readonly IReadOnlyList<string> All = ["7d", "30d", "90d", "all"];
}

/// <summary>تغليف تقرير التغييرات للنقل داخل BatteryReportEnvelope (Gzip + Base64) بحدود
/// 8 MiB للنص المرمَّز و32 MiB بعد فك الضغط. Decode يقبل أيضًا التقرير الخام غير المغلّف.
/// </summary>
public static class HardwareChangeReportWire
{
    /// <summary>
    /// Web defaults give camel-case names and case-insensitive reads; Encode and Decode share this
    /// instance so the two sides agree.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static BatteryReportEnvelope Encode(HardwareChangeReport report)
    {
        using var ms = new System.IO.MemoryStream();
        // The gzip stream must be disposed before ToArray so its trailer is flushed; leaveOpen
        // keeps the MemoryStream readable after that.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            System.Text.Json.JsonSerializer.Serialize(gz, report, Json);
        return new BatteryReportEnvelope("gzip-base64", System.Convert.ToBase64String(ms.ToArray()));
    }

    public static HardwareChangeReport Decode(System.Text.Json.JsonElement payload)
    {
        // A raw, unwrapped report is recognised by its "seats" property (camel case, per the Web
        // defaults), and any other object is treated as an envelope.
        if (payload.ValueKind == System.Text.Json.JsonValueKind.Object && payload.TryGetProperty("seats", out _))
            return System.Text.Json.JsonSerializer.Deserialize<HardwareChangeReport>(payload, Json) ?? throw new System.Text.Json.JsonException();

        var envelope = System.Text.Json.JsonSerializer.Deserialize<BatteryReportEnvelope>(payload, Json) ?? throw new System.Text.Json.JsonException();
        // Only the "gzip-base64" encoding is accepted, and the Base64 text is capped at 8 MiB
        // before decoding, so oversized input is rejected without allocating its bytes.
        if (envelope.Encoding != "gzip-base64" || envelope.Data.Length > 8 * 1024 * 1024) throw new System.Text.Json.JsonException();
        byte[] compressed;
        // Malformed Base64 is rethrown as JsonException, so callers handle every bad-payload case
        // through one exception type.
        try { compressed = System.Convert.FromBase64String(envelope.Data); }
        catch (System.FormatException) { throw new System.Text.Json.JsonException(); }

        using var gz = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(compressed), System.IO.Compression.CompressionMode.Decompress);
        using var ms = new System.IO.MemoryStream();
        var buffer = new byte[8192];
        int n;
        while ((n = gz.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked before each write, so the buffer never grows past 32 MiB even when a small
            // compressed payload expands hugely; a breach throws instead of truncating.
            if (ms.Length + n > 32 * 1024 * 1024) throw new System.Text.Json.JsonException();
            ms.Write(buffer, 0, n);
        }
        return System.Text.Json.JsonSerializer.Deserialize<HardwareChangeReport>(ms.ToArray(), Json) ?? throw new System.Text.Json.JsonException();
    }
}
