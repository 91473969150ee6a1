/*
 * Adds blocking calls to the counter server client that read settings snapshots, drive kiosk
 * refunds and download or synthesize announcement audio on the DB server. Every request goes
 * through Send, and each async HTTP call is waited on with GetAwaiter().GetResult(), so the
 * caller's thread blocks until the response arrives. Settings readers replace a JSON null body
 * with a defaults factory, and some also treat 404 that way. Any other non-success status throws
 * from EnsureSuccessStatusCode. The audio methods return bytes only when they start with a
 * RIFF/WAVE header.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    public CounterAnnouncementSettingsSnapshot LoadCounterAnnouncementSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/counter-announcement-settings").GetAwaiter().GetResult());
        // Only a 404 falls back to defaults here; every other failure status throws at
        // EnsureSuccessStatusCode.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return CounterAnnouncementSettingsDefaults.CreateDefaultSettings();
        }

        response.EnsureSuccessStatusCode();
        // A body of JSON null deserializes to null, and that null is also replaced by the
        // defaults.
        return response.Content.ReadFromJsonAsync<CounterAnnouncementSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? CounterAnnouncementSettingsDefaults.CreateDefaultSettings();
    }

    public CompanyInfoSettingsSnapshot LoadCompanyInfoSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/company-info-settings").GetAwaiter().GetResult());
        // A 404 is not special-cased here, so it throws HttpRequestException like any other
        // non-success status. The same holds for the paid game, seat charge, VAN and IoT readers
        // below.
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<CompanyInfoSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? CompanyInfoSettingsDefaults.CreateDefaultSettings();
    }

    public PaidGameSettingsSnapshot LoadPaidGameSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/paid-game-settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<PaidGameSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? PaidGameSettingsDefaults.CreateDefaultSettings();
    }

    public SeatLiveRemainingResult? LoadSeatLiveRemainingTimes()
    {
        // Every exception is caught and turned into null, including network errors, timeouts and
        // malformed JSON, so a failure and an empty answer reach the caller the same way.
        try
        {
            using HttpResponseMessage response = Send(
                client => client.GetAsync("api/counter/seat-live-remaining-times").GetAwaiter().GetResult());
            // 404 and 405 are both read as no data and return null without raising.
            if (response.StatusCode == HttpStatusCode.NotFound ||
                response.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();
            // No default is substituted here, so a JSON null body also yields null.
            return response.Content.ReadFromJsonAsync<SeatLiveRemainingResult>(SerializerOptions)
                .GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public SeatChargeSettingsSnapshot LoadSeatChargeSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/seat-charge-settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SeatChargeSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? SeatChargeSettingsDefaults.CreateDefaultSettings();
    }

    /// <summary>
    /// Guest lookup and reserve go through PostKioskGuestRefund, so a 404 throws the not-supported
    /// error and a null body throws instead of returning a default.
    /// </summary>
    public KioskGuestRefundSnapshot LookupKioskGuestRefund(KioskGuestRefundLookupRequest request) =>
        PostKioskGuestRefund("api/kiosk-guest-refunds/lookup", request);

    public KioskGuestRefundSnapshot ReserveKioskGuestRefund(KioskGuestRefundReserveRequest request) =>
        PostKioskGuestRefund("api/kiosk-guest-refunds/reserve", request);

    /// <summary>
    /// Member lookup reads its own snapshot type, so it cannot reuse ReadKioskGuestRefundResponse.
    /// Its 404 message names member refund support.
    /// </summary>
    public KioskMemberRefundSnapshot LookupKioskMemberRefund(KioskMemberRefundLookupRequest request)
    {
        using HttpResponseMessage response = Send(
            client => client.PostAsJsonAsync("api/kiosk-member-refunds/lookup", request, SerializerOptions)
                .GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("DB서버가 키오스크 회원 결제취소를 지원하지 않습니다. DB서버를 최신 버전으로 업데이트해 주세요.");
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<KioskMemberRefundSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB서버의 결제취소 응답을 읽지 못했습니다.");
    }

    /// <summary>
    /// Member reserve returns the guest snapshot type and shares the guest helper, including its
    /// 404 and null-body errors.
    /// </summary>
    public KioskGuestRefundSnapshot ReserveKioskMemberRefund(KioskMemberRefundReserveRequest request) =>
        PostKioskGuestRefund("api/kiosk-member-refunds/reserve", request);

    public KioskGuestRefundSnapshot CommitKioskGuestRefund(KioskGuestRefundCommitRequest request)
    {
        using HttpResponseMessage response = Send(
            client => client.PostAsJsonAsync("api/kiosk-guest-refunds/commit", request, SerializerOptions)
                .GetAwaiter().GetResult());
        // A 409 from commit does not throw. It becomes a snapshot with status "invalid" and a
        // message asking the user to start over because the refund preparation time ran out. The
        // remaining fields hold fixed placeholder values.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return new KioskGuestRefundSnapshot(
                "invalid", "결제취소 준비 시간이 지났어요. 처음부터 다시 해주세요.",
                0, 5, "", "", "", 0, 0, "", "", "", "", "", "", "", "", "");
        }

        return ReadKioskGuestRefundResponse(response);
    }

    public KioskGuestRefundFinishResult FinishKioskGuestRefund(KioskGuestRefundFinishRequest request)
    {
        using HttpResponseMessage response = Send(
            client => client.PostAsJsonAsync("api/kiosk-guest-refunds/finish", request, SerializerOptions)
                .GetAwaiter().GetResult());
        // A 409 from finish becomes a result with all three flags false instead of an exception,
        // and so does a JSON null body.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return new KioskGuestRefundFinishResult(false, false, false);
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<KioskGuestRefundFinishResult>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? new KioskGuestRefundFinishResult(false, false, false);
    }

    /// <summary>
    /// It is generic over the request type, so guest and member request records can be posted to
    /// their paths with one body of code.
    /// </summary>
    private KioskGuestRefundSnapshot PostKioskGuestRefund<TRequest>(string path, TRequest request)
    {
        using HttpResponseMessage response = Send(
            client => client.PostAsJsonAsync(path, request, SerializerOptions)
                .GetAwaiter().GetResult());
        return ReadKioskGuestRefundResponse(response);
    }

    /// <summary>
    /// All calls that return KioskGuestRefundSnapshot share this static reader, except commit's 409
    /// path. It reads a 404 as a server without kiosk refund support and throws.
    /// </summary>
    private static KioskGuestRefundSnapshot ReadKioskGuestRefundResponse(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InvalidOperationException("DB서버가 키오스크 결제취소를 지원하지 않습니다. DB서버를 최신 버전으로 업데이트해 주세요.");
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<KioskGuestRefundSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("DB서버의 결제취소 응답을 읽지 못했습니다.");
    }

    public IReadOnlyList<SeatIdentityCheckSnapshot> LoadSeatIdentityChecks()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/seat-identity-checks").GetAwaiter().GetResult());
        // A 404 gives an empty list, so the caller sees no checks rather than an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<SeatIdentityCheckSnapshot>>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? [];
    }

    /// <summary>
    /// The method returns null only when the server answered 409, and conflict is then true. Any
    /// other non-success status throws, and a JSON null body gives an empty list.
    /// </summary>
    public IReadOnlyList<SeatIdentityCheckSnapshot>? SaveSeatIdentityCheck(SeatIdentityCheckRequest request, out bool conflict)
    {
        // ParentAccompanied가 지정된 요청은 보호자 동반 경로, 그 외는 신원확인 경로로 보냅니다.
        string route = request.ParentAccompanied.HasValue
            ? "api/seat-parent-accompaniment"
            : "api/seat-identity-checks";
        using HttpResponseMessage response = Send(
            client => client.PostAsJsonAsync(route, request, SerializerOptions)
                .GetAwaiter().GetResult());
        conflict = response.StatusCode == HttpStatusCode.Conflict;
        if (conflict)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<List<SeatIdentityCheckSnapshot>>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? [];
    }

    public SeatIdentityCheckStatusSnapshot LoadCurrentSeatIdentityCheck()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/seat-identity-checks/current").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // Without the endpoint, the status comes back with both flags false.
            return new SeatIdentityCheckStatusSnapshot(false, false);
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<SeatIdentityCheckStatusSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? new SeatIdentityCheckStatusSnapshot(false, false);
    }

    public ParkingFeeSeatAnnouncement LoadParkingFeeSeatAnnouncement()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/parking-fee/seat-announcement").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 and a JSON null body both give the same fixed fallback of false, 0 and an
            // empty string.
            return new ParkingFeeSeatAnnouncement(false, 0, string.Empty);
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<ParkingFeeSeatAnnouncement>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? new ParkingFeeSeatAnnouncement(false, 0, string.Empty);
    }

    /// <summary>
    /// 주차정산 안내방송 WAV를 DB서버에서 받아옵니다. 404·503이거나 WAV가 아니면 null을 돌려줍니다.
    /// </summary>
    public byte[]? TryLoadParkingFeeAnnouncementAudio(out string audioHash)
    {
        // It is assigned up front so the out parameter has a value on every return path.
        audioHash = string.Empty;
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/parking-fee/seat-announcement/audio").GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(90));
        // The hash header is read before the status check, so a 404 or 503 still reports any hash
        // the server sent. Unlike the seat and team room downloads, this hash is not checked with
        // TtsAudioCacheKey.
        if (response.Headers.TryGetValues("X-Tts-Audio-Hash", out IEnumerable<string>? hashes))
        {
            audioHash = hashes.FirstOrDefault() ?? string.Empty;
        }

        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        byte[] audioBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // A success response whose body is not RIFF/WAVE is treated like a missing file.
        return LooksLikeWav(audioBytes) ? audioBytes : null;
    }

    /// <summary>
    /// 팀룸 안내방송 WAV를 DB서버에서 내려받습니다.
    /// </summary>
    public byte[]? TryLoadTeamRoomAnnouncementAudio(string roomId, string kind, out string audioHash, string entryId = "")
    {
        // Each path segment is escaped. For example, roomId "A 1" with kind "start" and no entryId
        // requests api/team-room/A%201/announcement/start/audio, and entryId "e/2" appends
        // ?entryId=e%2F2.
        audioHash = string.Empty;
        using HttpResponseMessage response = Send(
            client => client.GetAsync(
                "api/team-room/" + Uri.EscapeDataString(roomId) +
                "/announcement/" + Uri.EscapeDataString(kind) + "/audio" +
                (entryId.Length == 0 ? "" : "?entryId=" + Uri.EscapeDataString(entryId))).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(90));
        // The hash header is read only after success, so on a 404 audioHash stays empty. A 503 is
        // not special-cased and throws.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        if (response.Headers.TryGetValues("X-Tts-Audio-Hash", out IEnumerable<string>? hashes))
        {
            audioHash = hashes.FirstOrDefault() ?? string.Empty;
        }

        byte[] audioBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // The download needs both a hash that TtsAudioCacheKey accepts and a WAV header. If either
        // check fails, it returns null even though the request succeeded.
        return TtsAudioCacheKey.IsValidHash(audioHash) && LooksLikeWav(audioBytes) ? audioBytes : null;
    }

    public byte[]? TryLoadEntryRestrictionAnnouncementAudio(string kind, bool isLate, out string audioHash)
    {
        // This overload drops the disabled flag, so its callers cannot tell a 404 from a 503.
        return TryLoadEntryRestrictionAnnouncementAudio(kind, isLate, out audioHash, out _);
    }

    public byte[]? TryLoadSeatAnnouncementAudio(string key, out string audioHash)
    {
        // A null key becomes an empty path segment. This is the only download that passes
        // allowAlternateEndpoints: false.
        audioHash = string.Empty;
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/seat-announcements/" + Uri.EscapeDataString(key ?? string.Empty) + "/audio")
                .GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(90),
            allowAlternateEndpoints: false);
        if (response.Headers.TryGetValues("X-Tts-Audio-Hash", out IEnumerable<string>? hashes))
        {
            audioHash = hashes.FirstOrDefault() ?? string.Empty;
        }

        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        byte[] audioBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // As in the team room download, a missing or rejected hash discards otherwise valid audio.
        return TtsAudioCacheKey.IsValidHash(audioHash) && LooksLikeWav(audioBytes) ? audioBytes : null;
    }

    /// <summary>
    /// 출입정지·출입제한 안내방송 WAV를 DB서버에서 받아옵니다. DB서버가 404를 돌려주면 방송이 꺼진 것으로 보고
    /// null을 반환해 호출부가 방송을 건너뛰게 합니다. 503도 null로 처리합니다.
    /// </summary>
    public byte[]? TryLoadEntryRestrictionAnnouncementAudio(string kind, bool isLate, out string audioHash, out bool disabled)
    {
        // When isLate is true, ?late=1 is added to the path. For example, kind "ban" with isLate
        // set requests api/entry-restriction-announcements/ban/audio?late=1.
        audioHash = string.Empty;
        disabled = false;
        using HttpResponseMessage response = Send(
            client => client.GetAsync(
                "api/entry-restriction-announcements/" + Uri.EscapeDataString(kind ?? string.Empty) +
                "/audio" + (isLate ? "?late=1" : string.Empty)).GetAwaiter().GetResult(),
            TimeSpan.FromSeconds(90));
        if (response.Headers.TryGetValues("X-Tts-Audio-Hash", out IEnumerable<string>? hashes))
        {
            audioHash = hashes.FirstOrDefault() ?? string.Empty;
        }

        // Only a 404 sets disabled. A 503 or a non-WAV body returns null with disabled still
        // false, so callers can tell the two cases apart.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            disabled = true;
            return null;
        }

        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        byte[] audioBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        return LooksLikeWav(audioBytes) ? audioBytes : null;
    }

    /// <summary>
    /// 안내문 음성을 DB서버에서 합성해 WAV로 받아옵니다. 실패하거나 WAV가 아니면 예외를 던집니다.
    /// </summary>
    public byte[] SynthesizeEntryRestrictionAnnouncement(
        string text,
        out string audioHash,
        string? purpose = null,
        TimeSpan? timeout = null)
    {
        // With no timeout given, the call waits up to 120 seconds and the third Send argument is
        // true. Passing a timeout makes that argument false. A null text is sent as an empty
        // string.
        audioHash = string.Empty;
        using HttpResponseMessage response = Send(
            client => client.PostAsJsonAsync(
                    "api/entry-restriction-announcements/synthesize",
                    new EntryRestrictionAnnouncementSynthesizeRequest(text ?? string.Empty, purpose, null),
                    SerializerOptions)
                .GetAwaiter().GetResult(),
            timeout ?? TimeSpan.FromSeconds(120), !timeout.HasValue);
        if (response.Headers.TryGetValues("X-Tts-Audio-Hash", out IEnumerable<string>? hashes))
        {
            audioHash = hashes.FirstOrDefault() ?? string.Empty;
        }

        // The failure message uses the server's JSON error string when there is one. Otherwise it
        // carries the numeric status code, for example 503.
        if (!response.IsSuccessStatusCode)
        {
            string message = TryReadErrorMessage(response);
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(message)
                    ? $"안내방송 음성을 만들지 못했습니다({(int)response.StatusCode})."
                    : message);
        }

        byte[] audioBytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // Unlike the Try downloads, a success response without a WAV header throws here instead of
        // returning null.
        if (!LooksLikeWav(audioBytes))
        {
            throw new InvalidOperationException("DB서버가 돌려준 안내방송 음성이 WAV 형식이 아닙니다.");
        }

        return audioBytes;
    }

    /// <summary>
    /// Returns the root "error" property when it is a string. An unreadable body, invalid JSON, a
    /// non-object root, or a missing or non-string property all give an empty string, because the
    /// catch absorbs every exception.
    /// </summary>
    private static string TryReadErrorMessage(HttpResponseMessage response)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            return document.RootElement.TryGetProperty("error", out JsonElement errorElement) &&
                errorElement.ValueKind == JsonValueKind.String
                    ? errorElement.GetString() ?? string.Empty
                    : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// It checks the RIFF chunk id at bytes 0 to 3 and the WAVE form type at bytes 8 to 11, and
    /// skips the size field at bytes 4 to 7. Any array shorter than 12 bytes fails. Each byte is
    /// compared with a char by its numeric value.
    /// </summary>
    private static bool LooksLikeWav(byte[] audioBytes)
    {
        return audioBytes.Length >= 12 &&
            audioBytes[0] == 'R' && audioBytes[1] == 'I' && audioBytes[2] == 'F' && audioBytes[3] == 'F' &&
            audioBytes[8] == 'W' && audioBytes[9] == 'A' && audioBytes[10] == 'V' && audioBytes[11] == 'E';
    }

    public KioskPaymentMethodSettingsSnapshot LoadKioskPaymentMethodSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/kiosk-payment-method-settings").GetAwaiter().GetResult());
        // As with the announcement settings, a 404 falls back to the payment method defaults.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return KioskPaymentMethodSettingsDefaults.CreateDefaultSettings();
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<KioskPaymentMethodSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? KioskPaymentMethodSettingsDefaults.CreateDefaultSettings();
    }

    public VanPaymentSettingsSnapshot LoadVanPaymentSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/van-payment-settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<VanPaymentSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? VanPaymentDefaults.CreateDefaultSettings();
    }

    public IotIntegrationSettingsSnapshot LoadIotIntegrationSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/iot/settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<IotIntegrationSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? IotIntegrationDefaults.CreateDefaultSettings();
    }

    public IotClimateAutomationSettingsSnapshot LoadIotClimateAutomationSettings()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/iot/climate-automation/settings").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        return response.Content.ReadFromJsonAsync<IotClimateAutomationSettingsSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? IotClimateAutomationDefaults.CreateDefaultSettings();
    }

    public IotClimateAutomationStatusSnapshot LoadIotClimateAutomationStatus()
    {
        using HttpResponseMessage response = Send(
            client => client.GetAsync("api/iot/climate-automation/status").GetAwaiter().GetResult());
        response.EnsureSuccessStatusCode();
        // A null status body becomes an idle status whose message asks the user to check the
        // settings.
        return response.Content.ReadFromJsonAsync<IotClimateAutomationStatusSnapshot>(SerializerOptions)
                   .GetAwaiter().GetResult()
               ?? IotClimateAutomationDefaults.CreateIdleStatus(null, "설정을 확인해 주세요.");
    }
}
