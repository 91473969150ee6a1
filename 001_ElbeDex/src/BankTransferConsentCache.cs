/*
 * Holds the bank-transfer privacy consent text shown to customers. It starts from a built-in
 * default and, at construction, swaps in a locally cached JSON copy; newer versions fetched over
 * HTTPS replace it later. Every candidate must pass IsValid, whose SHA-256 check ties the body to
 * its declared hash. Remember accepts only a higher version and persists it through a temporary
 * file. ScheduleRefresh runs at most one background fetch per five minutes, RefreshAsync downloads
 * a size-capped response, RememberPublicResponse maps its JSON onto a document, and Apply copies
 * the current document into a settings snapshot; one lock guards the document and the refresh
 * state.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

public sealed class BankTransferConsentCache
{
    public const string Kind = "bank-transfer";
    public const string Title = "계좌이체 개인정보 수집·이용 동의";
    /// <summary>
    /// Default hashes this text at type initialization, so editing it changes the expected
    /// BodySha256 with no separate constant to update.
    /// </summary>
    public const string DefaultContent = """
        계좌이체 개인정보 수집·이용 동의

        제1조(처리 주체와 목적)
        개인정보처리자는 결제를 이용하는 해당 PC방의 운영자입니다. 매장 운영자는 계좌이체 입금 확인, 주문·시간충전 처리, 중복·오입금 확인, 취소·환불과 문의 응대를 위해 아래 정보를 처리합니다. 매장 상호와 연락처는 매장 안내 또는 카운터에서 확인할 수 있습니다.

        제2조(수집·이용 항목)
        입금자명, 입금 금액·일시, 은행 알림에 포함된 은행명과 계좌 표시정보, 주문·시간충전 식별정보, 회원 또는 좌석 식별정보를 처리합니다. 입금 알림 자동 확인을 사용하는 매장에서는 운영자가 연결한 휴대전화의 은행 앱 알림 제목·본문, 앱 이름·패키지명, 알림 시각, 기기 식별값·이름도 처리합니다. 알림에 포함되지 않은 송금인의 전체 계좌번호를 별도로 조회하지 않습니다. 환불을 신청하는 경우에는 신청 화면에서 안내한 환불계좌·예금주 등 필요한 정보를 따로 입력받습니다.

        제3조(입금 확인 과정)
        운영자가 알림 접근과 전송에 동의하고 연결한 휴대전화에서 은행 앱의 입금 알림을 읽어 해당 매장 DB서버로 직접 전달하고, 카운터에서 신청한 금액·입금자명 등과 대조합니다. 이 프로그램이 은행 로그인 비밀번호, 계좌 비밀번호, 보안카드·인증번호를 요구하지는 않습니다. 연결 기기의 운영자는 은행 알림에 결제와 관계없는 정보가 포함되지 않도록 수집 앱과 알림 설정을 확인해야 합니다.

        제4조(보유·이용 기간)
        자동 입금 확인용 알림과 입금 확인 내역은 기준 시각(수집·입금 시각)으로부터 14일이 지난 자료를 프로그램의 정리 과정에서 삭제합니다. 주문·시간충전·정산·환불 기록과 법령에 따라 보관해야 하는 거래 기록은 이 14일 정리 대상과 다르며, 매장 개인정보 처리방침과 관련 법령에서 정한 기간에 따라 보관합니다. 목적을 달성하고 별도 보관 근거가 없는 개인정보는 지체 없이 파기합니다.

        제5조(거부와 권리 행사)
        동의를 거부할 수 있습니다. 거부하면 입금자 정보 대조가 필요한 계좌이체 결제·시간충전을 이용할 수 없으며, 매장에서 제공하는 다른 결제수단은 이용할 수 있습니다. 열람·정정·삭제·처리정지·동의 철회는 해당 매장 카운터 또는 매장 개인정보 문의 담당자에게 요청해 주세요. 법령상 보관 의무가 있는 정보는 그 의무가 끝날 때까지 삭제가 제한될 수 있습니다. 타인 명의로 입금할 때에는 입금자에게 이 안내를 전달하고 적법한 이용 권한을 확인해 주세요. 이 동의가 다른 사람의 동의를 대신하지는 않습니다.

        위 필수 항목과 목적, 보유 기간, 거부 시 영향을 확인하고 해당 계좌이체 결제를 위한 개인정보 수집·이용에 동의합니다.
        """;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _sync = new();
    private readonly string _path;
    /// <summary>
    /// Earliest UTC time the next background refresh may start; it is set before the fetch runs, so
    /// a failed fetch also waits the full interval.
    /// </summary>
    private DateTime _nextRefreshUtc;
    /// <summary>
    /// True while a background fetch is running, so overlapping ScheduleRefresh calls start no
    /// second fetch.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Default has Version 0, which IsValid rejects, so any valid remote or cached document with
    /// Version 1 or more replaces it.
    /// </summary>
    private BankTransferConsentDocument _current = Default;

    public BankTransferConsentCache(string path)
    {
        _path = path;
        try
        {
            var info = new FileInfo(path);
            // Missing files and files over 400,000 bytes are skipped before reading, which keeps
            // the default in place.
            if (info is not { Exists: true, Length: <= 400_000 })
            {
                return;
            }
            var loaded = JsonSerializer.Deserialize<BankTransferConsentDocument>(File.ReadAllText(path), Json);
            // A cached file must pass the same checks as remote data, including the body hash, or
            // it is ignored.
            if (IsValid(loaded))
            {
                _current = loaded!;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException
            // A missing or unreadable local cache keeps the built-in default.
        )
        {
        }
    }

    public BankTransferConsentDocument Current
    {
        get
        {
            lock (_sync)
            {
                return _current;
            }
        }
    }

    public static BankTransferConsentDocument Default { get; } = new(0, Title, DefaultContent, Hash(DefaultContent), "2026-10-12");
    /// <summary>
    /// The file name carries the entry assembly name, falling back to "app", so each executable
    /// keeps its own cache file.
    /// </summary>
    public static BankTransferConsentCache Shared { get; } = new(Path.Combine(StoragePaths.BaseDirectory, "bank-transfer-consent-" + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app") + ".json"));
    /// <summary>
    /// Produces lowercase hex of the SHA-256 of the UTF-8 bytes; IsValid compares it
    /// case-insensitively, so an uppercase BodySha256 also matches.
    /// </summary>
    public static string Hash(string content) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();

    public static bool IsValid(BankTransferConsentDocument? document)
    {
        // Version must be 1 to 100,000, the title 1 to 100 characters and the body 1 to 60,000
        // characters, neither blank. The effective date must be an exact yyyy-MM-dd date no later
        // than today at UTC plus nine hours, so a future-dated document is refused until that day.
        return document is
            { Version: > 0 and <= 100_000, Title.Length: > 0 and <= 100, Content.Length: > 0 and <= 60_000 } &&
            !string.IsNullOrWhiteSpace(document.Title) &&
            !string.IsNullOrWhiteSpace(document.Content) &&
            DateOnly.TryParseExact(document.EffectiveDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var effectiveDate) &&
            effectiveDate <= DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9)) &&
            string.Equals(Hash(document.Content), document.BodySha256, StringComparison.OrdinalIgnoreCase);
    }

    public bool Remember(BankTransferConsentDocument document)
    {
        if (!IsValid(document))
        {
            return false;
        }
        lock (_sync)
        {
            // Versions only move forward: a lower version is refused and the stored document
            // stays.
            if (document.Version < _current.Version)
            {
                return false;
            }
            if (document.Version == _current.Version)
            {
                // A same-version document counts as success only when it equals the current one
                // under ==; a differing body at the same version is refused and replaces nothing.
                return document == _current;
            }
            // The new document takes effect in memory before the write, so a failed disk write
            // still leaves it in use for this process.
            _current = document;
            var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                File.WriteAllText(temporary, JsonSerializer.Serialize(document, Json), Encoding.UTF8);
                // Writing to a uniquely named temporary file and then moving it over the target
                // means the cache file is replaced whole, never left half-written.
                File.Move(temporary, _path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                // Best-effort cache persistence; the newer document is already in use.
            )
            {
            }
            finally
            {
                // Removes the temporary file when the write or the move failed; after a successful
                // move it no longer exists.
                try
                { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return true;
        }
    }

    public ProductDisplaySettingsSnapshot Apply(ProductDisplaySettingsSnapshot settings, bool acceptIncoming = true)
    {
        if (acceptIncoming)
        {
            // The incoming document is only offered to Remember; if it is older or invalid, the
            // cached one still wins below.
            Remember(settings.BankTransferConsent);
        }
        var document = Current;
        // For example, incoming settings carrying version 3 while version 5 is cached come back
        // with version 5's document, title and body.
        return settings with
        {
            BankTransferConsent = document,
            BankTransferPrivacyConsentTitle = document.Title,
            BankTransferPrivacyConsentContent = document.Content
        };
    }

    public void ScheduleRefresh(string endpoint)
    {
        lock (_sync)
        {
            // Gives single-flight and throttling under the lock: a call during a running fetch, or
            // within five minutes of the last start, does nothing.
            if (_refreshing || DateTime.UtcNow < _nextRefreshUtc)
            {
                return;
            }
            _refreshing = true;
            _nextRefreshUtc = DateTime.UtcNow.AddMinutes(5);
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // Only absolute https endpoints are fetched; other values end the task quietly,
                // and the finally still clears the flag.
                if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                {
                    return;
                }
                // Redirects are disabled, so only the given host can answer, and the client
                // timeout matches RefreshAsync's eight-second budget.
                using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(8) };
                await RefreshAsync(client, uri).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or IOException
                // Background refresh is best-effort; the current state remains in force.
            )
            {
            }
            finally
            {
                lock (_sync) _refreshing = false;
            }
        });
    }

    public async Task<bool> RefreshAsync(HttpClient client, Uri baseUri, CancellationToken cancellationToken = default)
    {
        if (baseUri.Scheme != "https")
        {
            return false;
        }
        // The linked source honours the caller's token and also cancels after eight seconds,
        // covering headers, body and parsing.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
        // The leading slash makes the path absolute, so any path already on baseUri is dropped and
        // only its scheme, host and port are kept.
        using var response = await client.GetAsync(
            new Uri(baseUri, "/api/community/legal/bank-transfer"),
            HttpCompletionOption.ResponseHeadersRead,
            budget.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The declared length is checked first, but the loop below counts bytes again because the
        // header may be absent or wrong.
        if (response.Content.Headers.ContentLength > 400_000)
        {
            return false;
        }
        using var buffer = new MemoryStream();
        await using (var stream = await response.Content.ReadAsStreamAsync(budget.Token).ConfigureAwait(false))
        {
            var bytes = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(bytes.AsMemory(), budget.Token).ConfigureAwait(false)) > 0)
            {
                // For example, 48 full reads of 8192 bytes make 393,216; a 49th full read would
                // reach 401,408, which exceeds 400,000, so the download stops and returns false.
                if (buffer.Length + read > 400_000)
                {
                    return false;
                }
                buffer.Write(bytes, 0, read);
            }
        }
        using var payload = JsonDocument.Parse(buffer.ToArray());
        return RememberPublicResponse(payload.RootElement);
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or JsonException or InvalidOperationException or IOException
            // A timed-out/invalid refresh leaves the last remote policy or built-in default active.
        )
        {
            return false;
        }
    }
    public bool RememberPublicResponse(JsonElement payload)
    {
        try
        {
            // A missing property raises KeyNotFoundException, and a value of the wrong JSON kind
            // raises InvalidOperationException; both end in the catch below.
            if (payload.GetProperty("kind").GetString() != Kind)
            {
                return false;
            }
            var document = payload.GetProperty("document");
            // The document must be an object marked "current" whose version equals the top-level
            // currentVersion; anything else is ignored rather than stored.
            if (document.ValueKind != JsonValueKind.Object ||
                document.GetProperty("status").GetString() != "current" ||
                payload.GetProperty("currentVersion").GetInt32() != document.GetProperty("version").GetInt32())
            {
                return false;
            }
            // GetInt32 throws FormatException for numbers outside the int range, which the catch
            // also turns into false.
            return Remember(new BankTransferConsentDocument(
                document.GetProperty("version").GetInt32(), document.GetProperty("title").GetString()!,
                document.GetProperty("body").GetString()!, document.GetProperty("bodySha256").GetString()!,
                document.GetProperty("effectiveDate").GetString()!));
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException
            // Malformed public responses cannot change the displayed consent.
        )
        {
            return false;
        }
    }

}
