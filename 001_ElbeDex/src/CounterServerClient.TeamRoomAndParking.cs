/*
 * Client-side calls to the server's HTTP API for team-room settings and queue, cash vault policy,
 * member grade settings, the TTS audio cache, parking integration, door broadcast settings and
 * dormant member cleanup. Each public method passes a lambda that makes one blocking request to
 * Send, often with its own timeout, then checks the status and reads the body with the shared
 * SerializerOptions. Team-room reads also update the shared TeamRoomAutoCallSupported flag.
 * Several endpoints treat 404 or 409 as an expected answer and return null, an empty value or
 * false instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using Npgsql;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    private TeamRoomSettingsSnapshot ReadTeamRoomSettingsResponse(HttpResponseMessage response)
    {
        // The body is read once as text so it can be parsed twice: once as a raw document to see
        // whether the auto-call field is present, and once into the snapshot, which alone cannot
        // show whether that field was sent.
        var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        using var document = JsonDocument.Parse(json);
        TeamRoomAutoCallSupported = HasTeamRoomAutoCallField(document.RootElement);
        var settings = JsonSerializer.Deserialize<TeamRoomSettingsSnapshot>(json, SerializerOptions);
        // Deserialize returns null for a JSON null body, so NormalizeSettings may receive null
        // here.
        return TeamRoomDefaults.NormalizeSettings(settings);
    }

    /// <summary>
    /// Only top-level properties of an object count, and the name match ignores case. For example,
    /// {"AutoCallOnVacant": false} gives true, because presence is tested and not the value. An
    /// array or null root gives false.
    /// </summary>
    private static bool HasTeamRoomAutoCallField(JsonElement settings)
    {
        return settings.ValueKind == JsonValueKind.Object &&
               settings.EnumerateObject().Any(property =>
                   property.Name.Equals("autoCallOnVacant", StringComparison.OrdinalIgnoreCase));
    }

    public TeamRoomSettingsSnapshot LoadTeamRoomSettings()
    {
        using var response = Send(
            client => client.GetAsync("api/team-room/settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        // A non-2xx status throws here before any parsing, so the auto-call flag is left unchanged
        // on failure.
        response.EnsureSuccessStatusCode();
        return ReadTeamRoomSettingsResponse(response);
    }

    public TeamRoomSettingsSnapshot SaveTeamRoomSettings(TeamRoomSettingsSnapshot settings)
    {
        // The normalized copy is what gets sent, and the reply is normalized again by
        // ReadTeamRoomSettingsResponse. The result reflects the server's stored values, not the
        // caller's input.
        var normalized = TeamRoomDefaults.NormalizeSettings(settings);
        using var response = Send(
            client => client.PutAsJsonAsync("api/team-room/settings", normalized, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The exception carries the server's status code, and its message combines a fixed
            // prefix with whatever the server returned in the body.
            throw new HttpRequestException(CreateServerErrorMessage("팀룸 설정을 저장하지 못했습니다.", responseText), null, response.StatusCode);
        }

        return ReadTeamRoomSettingsResponse(response);
    }

    public TeamRoomQueueListSnapshot LoadTeamRoomQueue()
    {
        using var queueResponse = Send(
            client => client.GetAsync("api/team-room/queue").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        queueResponse.EnsureSuccessStatusCode();
        var queueJsonText = queueResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        using var queueDocument = JsonDocument.Parse(queueJsonText);
        // The queue payload can embed a settings object. The flag is refreshed only when that
        // object is present; a queue reply without it leaves the previous value in place.
        if ((queueDocument.RootElement.ValueKind == JsonValueKind.Object) &&
            (queueDocument.RootElement.TryGetProperty("settings", out var queuedSettings)))
        {
            TeamRoomAutoCallSupported = HasTeamRoomAutoCallField(queuedSettings);
        }
        // A body that deserializes to null becomes an empty list snapshot with a count of 0, so
        // callers never receive null.
        return JsonSerializer.Deserialize<TeamRoomQueueListSnapshot>(queueJsonText, SerializerOptions) ??
               new TeamRoomQueueListSnapshot(null, null, null, null, 0, null);
    }

    public TeamRoomSettingsSnapshot SetTeamRoomAutoCall(bool enabled, string revision)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/team-room/settings/auto-call",
                new TeamRoomAutoCallRequest(enabled, revision),
                SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        // The flag is cleared before the failure check below, so it stays false even though the
        // 404 still ends in an exception.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            TeamRoomAutoCallSupported = false;
        }
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            throw new HttpRequestException(CreateServerErrorMessage("자동 호출 설정을 바꾸지 못했습니다.", responseText), null, response.StatusCode);
        }

        return ReadTeamRoomSettingsResponse(response);
    }

    /// <summary>
    /// Shared by the status, assign and control calls. On failure it throws
    /// TeamRoomQueueRequestException carrying the status code and a code parsed from the body, so
    /// callers can react to specific server codes.
    /// </summary>
    private static void EnsureTeamRoomQueueSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // If reading the body fails with one of the caught exception types, the text stays empty.
        // The status is still reported, and ReadCode receives an empty string.
        var responseText = string.Empty;
        try
        {
            responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException)
        {
        }

        throw new TeamRoomQueueRequestException(
            $"Response status code does not indicate success: {(int)response.StatusCode} ({response.ReasonPhrase}).",
            response.StatusCode,
            TeamRoomQueueRequestException.ReadCode(responseText));
    }

    public TeamRoomQueueEntrySnapshot UnassignTeamRoomQueueEntry(string entryId, TeamRoomQueueUnassignRequest request)
    {
        // The id is trimmed and percent-escaped so that it forms exactly one path segment. For
        // example, " a/b " becomes "a%2Fb". A null id becomes an empty segment, giving
        // "queue//unassign".
        var normalizedEntryId = Uri.EscapeDataString((entryId ?? string.Empty).Trim());
        using var response = Send(
            client => client.PostAsJsonAsync($"api/team-room/queue/{normalizedEntryId}/unassign", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Unlike EnsureTeamRoomQueueSuccess, this path builds its message through
            // CreateServerErrorMessage but still passes along the status and the parsed code.
            throw new TeamRoomQueueRequestException(
                CreateServerErrorMessage("배정 취소를 처리하지 못했습니다.", responseText),
                response.StatusCode,
                TeamRoomQueueRequestException.ReadCode(responseText));
        }

        // A success response whose body deserializes to null is treated as an error instead of
        // returning null.
        return response.Content.ReadFromJsonAsync<TeamRoomQueueEntrySnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("배정 취소 결과를 확인할 수 없습니다.");
    }

    public TeamRoomQueueEntrySnapshot UpdateTeamRoomQueueStatus(string entryId, TeamRoomQueueStatusChangeRequest request)
    {
        var normalizedEntryId = Uri.EscapeDataString((entryId ?? string.Empty).Trim());
        using var response = Send(
            client => client.PostAsJsonAsync($"api/team-room/queue/{normalizedEntryId}/status", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        EnsureTeamRoomQueueSuccess(response);

        return response.Content.ReadFromJsonAsync<TeamRoomQueueEntrySnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("팀룸 대기 상태 변경 결과를 확인할 수 없습니다.");
    }

    public TeamRoomQueueEntrySnapshot EnqueueTeamRoomWalkIn(TeamRoomWalkInEnqueueRequest request)
    {
        // A blank ClientRequestId is replaced by a new GUID in "D" form (36 characters with
        // hyphens). The with expression makes a copy, so the caller's request object is not
        // changed.
        if (string.IsNullOrWhiteSpace(request.ClientRequestId))
        {
            request = request with { ClientRequestId = Guid.NewGuid().ToString("D") };
        }
        using var response = Send(
            client => client.PostAsJsonAsync("api/team-room/queue", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        if (!response.IsSuccessStatusCode)
        {
            var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The HTTP status number is embedded in the message text as well as being set on the
            // exception.
            throw new HttpRequestException(CreateServerErrorMessage($"팀룸 현장접수에 실패했습니다. (HTTP {(int)response.StatusCode})", responseText), null, response.StatusCode);
        }

        return response.Content.ReadFromJsonAsync<TeamRoomQueueEntrySnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("팀룸 수기 대기 등록 결과를 확인할 수 없습니다.");
    }

    public TeamRoomQueueEntrySnapshot AssignTeamRoomQueueEntry(string entryId, TeamRoomQueueAssignRequest request)
    {
        var normalizedEntryId = Uri.EscapeDataString((entryId ?? string.Empty).Trim());
        using var response = Send(
            client => client.PostAsJsonAsync($"api/team-room/queue/{normalizedEntryId}/assign", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        EnsureTeamRoomQueueSuccess(response);

        return response.Content.ReadFromJsonAsync<TeamRoomQueueEntrySnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? throw new InvalidOperationException("팀룸 대기 배정 결과를 확인할 수 없습니다.");
    }

    /// <summary>
    /// A control action answers with the whole queue list rather than a single entry. A null body
    /// again becomes an empty snapshot.
    /// </summary>
    public TeamRoomQueueListSnapshot ExecuteTeamRoomControlAction(string roomId, TeamRoomControlActionRequest request)
    {
        var normalizedRoomId = Uri.EscapeDataString((roomId ?? string.Empty).Trim());
        using var response = Send(
            client =>
                client.PostAsJsonAsync($"api/team-room/rooms/{normalizedRoomId}/control", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        EnsureTeamRoomQueueSuccess(response);

        return response.Content.ReadFromJsonAsync<TeamRoomQueueListSnapshot>(SerializerOptions).GetAwaiter().GetResult()
               ?? new TeamRoomQueueListSnapshot(null, null, null, null, 0, null);
    }

    public CashVaultPolicySettings LoadCashVaultPolicySettings()
    {
        using var response = Send(
            client => client.GetAsync("api/cash-vault-settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        response.EnsureSuccessStatusCode();
        // Normalize receives the deserialized value directly, which can be null.
        return CashVaultPolicySettings.Normalize(response.Content.ReadFromJsonAsync<CashVaultPolicySettings>(SerializerOptions).GetAwaiter().GetResult());
    }

    public CashVaultPolicySettings SaveCashVaultPolicySettings(CashVaultPolicySettings settings)
    {
        var normalized = CashVaultPolicySettings.Normalize(settings);
        using var response = Send(
            client => client.PutAsJsonAsync("api/cash-vault-settings", normalized, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
        // If the reply body deserializes to null, the normalized values that were sent are
        // normalized and returned instead.
        return CashVaultPolicySettings.Normalize(response.Content.ReadFromJsonAsync<CashVaultPolicySettings>(SerializerOptions).GetAwaiter().GetResult() ?? normalized);
    }

    /// <summary>
    /// The settings are passed through as raw JSON text. A 404 returns null instead of throwing;
    /// other failures throw.
    /// </summary>
    public string? LoadMemberGradeSettingsJson()
    {
        using var response = Send(
            client => client.GetAsync("api/member-grade-settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public IReadOnlyList<MemberGradeProductDiscountRateSnapshot> LoadMemberGradeProductDiscountRates()
    {
        using var response = Send(
            client => client.GetAsync("api/member-grade-settings/product-discounts").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return Array.Empty<MemberGradeProductDiscountRateSnapshot>();
        }

        response.EnsureSuccessStatusCode();
        // A 404, a null body or a null Grades list all produce an empty collection, so callers
        // never receive null.
        return response.Content.ReadFromJsonAsync<MemberGradeProductDiscountRatesResponse>(SerializerOptions).GetAwaiter().GetResult()
               ?.Grades
               ?? new List<MemberGradeProductDiscountRateSnapshot>();
    }

    public byte[]? TryLoadTtsAudioCache(string hash)
    {
        // The hash is escaped so that it stays a single path segment.
        using var response = Send(
            client => client.GetAsync($"api/tts-audio-cache/{Uri.EscapeDataString(hash)}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(8));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        // The body is accepted only when it has a WAV header: bytes 0–3 spell RIFF and bytes 8–11
        // spell WAVE. Bytes 4–7 hold the chunk size and are not checked. A body shorter than 12
        // bytes, or one without this header, returns null and is treated the same as a cache miss.
        return bytes.Length >= 12 &&
               bytes[0] == (byte)'R' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'F' &&
               bytes[8] == (byte)'W' && bytes[9] == (byte)'A' && bytes[10] == (byte)'V' && bytes[11] == (byte)'E'
            ? bytes
            : null;
    }

    public ParkingIntegrationSettingsView LoadParkingIntegrationSettings()
    {
        // No requestTimeout is passed here, so Send's default timeout applies.
        using var response = Send(client => client.GetAsync("api/parking-integration-settings").GetAwaiter().GetResult());
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        // A null body is replaced with the default settings converted to a view.
        return response.Content.ReadFromJsonAsync<ParkingIntegrationSettingsView>(SerializerOptions).GetAwaiter().GetResult()
               ?? ParkingIntegrationSettingsDefaults.ToView(ParkingIntegrationSettingsDefaults.CreateDefaultSettings());
    }

    public ParkingIntegrationSettingsView SaveParkingIntegrationSettings(ParkingIntegrationSettingsUpdateRequest request)
    {
        using var response = Send(
            client => client.PutAsJsonAsync("api/parking-integration-settings", request, SerializerOptions).GetAwaiter().GetResult());
        if (!response.IsSuccessStatusCode)
        {
            // Failures throw InvalidOperationException rather than HttpRequestException. The
            // server's message is used when there is one; otherwise a 404 gets a dedicated text,
            // and any other status gets a text that includes the status number.
            var message = TryReadErrorMessage(response);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
                ? response.StatusCode == HttpStatusCode.NotFound
                    ? "DB서버가 주차 연동 설정을 지원하지 않습니다. DB서버를 최신 버전으로 업데이트해 주세요."
                    : $"주차 연동 설정을 저장하지 못했습니다({(int)response.StatusCode})."
                : message);
        }

        return response.Content.ReadFromJsonAsync<ParkingIntegrationSettingsView>(SerializerOptions).GetAwaiter().GetResult()
               ?? ParkingIntegrationSettingsDefaults.ToView(ParkingIntegrationSettingsDefaults.CreateDefaultSettings());
    }

    public ParkingIntegrationTestResult TestParkingIntegration(ParkingIntegrationTestRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/parking-integration-settings/test", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(90));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 returns a failed result instead of throwing, so the caller shows a message
            // rather than handling an exception.
            return new ParkingIntegrationTestResult(false, "DB서버가 주차 연동을 지원하지 않습니다. DB서버를 최신 버전으로 업데이트해 주세요.", "", "", null, null, false, null);
        }

        response.EnsureSuccessStatusCode();
        // Other non-2xx statuses throw, while a null body becomes a failed result with an
        // explanatory message.
        return response.Content.ReadFromJsonAsync<ParkingIntegrationTestResult>(SerializerOptions).GetAwaiter().GetResult()
               ?? new ParkingIntegrationTestResult(false, "DB서버 응답을 읽지 못했습니다.", "", "", null, null, false, null);
    }

    public void SaveTtsAudioCacheMeta(string hash, TtsAudioCacheMetaSnapshot meta)
    {
        // Metadata is stored at a separate /meta path under the same escaped hash as the audio
        // bytes.
        using var response = Send(
            client => client.PutAsJsonAsync($"api/tts-audio-cache/{Uri.EscapeDataString(hash)}/meta", meta, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(8));
        response.EnsureSuccessStatusCode();
    }

    public void SaveTtsAudioCache(string hash, byte[] audioBytes)
    {
        // The content is created outside the lambda and disposed only after Send returns. Its type
        // is set to audio/wav, which matches what TryLoadTtsAudioCache checks for when reading.
        using var content = new ByteArrayContent(audioBytes);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        using var response = Send(
            client => client.PutAsync($"api/tts-audio-cache/{Uri.EscapeDataString(hash)}", content).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
    }

    public void SendDoorBroadcastKioskPlay(DoorBroadcastKioskPlayRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/door-broadcast/kiosk-play", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        response.EnsureSuccessStatusCode();
    }

    public string? LoadDoorBroadcastSettingsJson()
    {
        using var response = Send(
            client => client.GetAsync("api/door-broadcast-settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(6));
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
    }

    public void SaveDoorBroadcastDeviceSettingsJson(string deviceKey, string deviceSettingsJson)
    {
        // The device key is escaped into the path. The JSON text is sent as-is in UTF-8 without
        // being parsed on the client.
        using var content = new StringContent(deviceSettingsJson, Encoding.UTF8, "application/json");
        using var response = Send(
            client => client.PutAsync($"api/door-broadcast-settings/device/{Uri.EscapeDataString(deviceKey)}", content).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        response.EnsureSuccessStatusCode();
    }

    public bool TrySeedDoorBroadcastSettingsJson(string doorBroadcastSettingsJson)
    {
        using var content = new StringContent(doorBroadcastSettingsJson, Encoding.UTF8, "application/json");
        using var response = Send(
            client => client.PutAsync("api/door-broadcast-settings", content).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        // A 409 Conflict is reported as false (nothing seeded) instead of an exception. Any other
        // failure status still throws.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    public void SaveMemberGradeSettingsJson(string memberGradeSettingsJson)
    {
        // The JSON text is forwarded unchanged. Any failure status throws HttpRequestException
        // from EnsureSuccessStatusCode.
        using var content = new StringContent(memberGradeSettingsJson, Encoding.UTF8, "application/json");
        using var response = Send(
            client => client.PutAsync("api/member-grade-settings", content).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
    }

    public DormantMemberCleanupSettings LoadDormantMemberCleanupSettings()
    {
        using var response = Send(
            client => client.GetAsync("api/dormant-member-cleanup-settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10));
        response.EnsureSuccessStatusCode();
        // The value passes through Normalize even when the body deserializes to null.
        return DormantMemberCleanupSettings.Normalize(response.Content.ReadFromJsonAsync<DormantMemberCleanupSettings>(SerializerOptions).GetAwaiter().GetResult());
    }

    public DormantMemberCleanupSettings SaveDormantMemberCleanupSettings(DormantMemberCleanupSettings settings)
    {
        var normalized = DormantMemberCleanupSettings.Normalize(settings);
        using var response = Send(
            client => client.PutAsJsonAsync("api/dormant-member-cleanup-settings", normalized, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15));
        response.EnsureSuccessStatusCode();
        // If the reply body is null, the normalized values that were sent are normalized again and
        // returned.
        return DormantMemberCleanupSettings.Normalize(response.Content.ReadFromJsonAsync<DormantMemberCleanupSettings>(SerializerOptions).GetAwaiter().GetResult() ?? normalized);
    }
}
