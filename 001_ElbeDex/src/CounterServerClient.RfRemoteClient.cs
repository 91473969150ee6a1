/*
 * Exposes the server's RF bridge, serial settings and wireless board endpoints as blocking calls.
 * Each method runs the request through Send with its own timeout and allowAlternateEndpoints set,
 * and blocks on the task with GetAwaiter().GetResult(). It then passes the response to
 * EnsureIotResponseSuccess before reading the JSON body with the shared SerializerOptions. A
 * missing body has two outcomes: status, save and upload calls throw InvalidOperationException,
 * while settings, board lists and provisioning defaults fall back to local defaults.
 */
using System.Net.Http.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    public RfBridgeStatusSnapshot LoadRfBridgeStatus()
    {
        // The response is disposed when the method returns, through the using declaration, so the
        // body must be fully read before the return statement finishes.
        using var response = Send(
            client => client.GetAsync("api/rf/status").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        // The status is checked before the body is read, so an error payload is never deserialized
        // as a snapshot.
        EnsureIotResponseSuccess(response, "RF 연결 상태를 확인하지 못했습니다.");
        // A body that deserializes to null, such as the JSON literal null, is treated as a server
        // fault and turned into an exception instead of being returned.
        return response.Content.ReadFromJsonAsync<RfBridgeStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 연결 상태를 반환하지 않았습니다.");
    }

    public RfBridgeStatusSnapshot LoadRfRemoteProfileStatus(string profileId)
    {
        // This overload sends no purpose query, which is the same as calling the two-argument
        // overload with forTransmit false.
        return LoadRfRemoteProfileStatus(profileId, forTransmit: false);
    }

    public RfBridgeStatusSnapshot LoadRfRemoteProfileStatus(string profileId, bool forTransmit)
    {
        // A null profileId becomes an empty segment, giving "api/rf/remotes//status". Escaping
        // keeps characters such as '/' or '?' inside the ID from changing the route: "a/b" is sent
        // as "a%2Fb".
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        // Only transmit checks add a query string, so the plain and transmit checks hit the same
        // path with and without "?purpose=transmit".
        var purpose = forTransmit ? "?purpose=transmit" : String.Empty;
        using var response = Send(
            client => client.GetAsync($"api/rf/remotes/{encodedProfileId}/status{purpose}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 리모콘 연결 상태를 확인하지 못했습니다.");
        return response.Content.ReadFromJsonAsync<RfBridgeStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 리모콘 연결 상태를 반환하지 않았습니다.");
    }

    public RfSerialSettingsSnapshot LoadRfSerialSettings()
    {
        using var response = Send(
            client => client.GetAsync("api/rf/settings").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(10),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 송수신 설정을 불러오지 못했습니다.");
        // Unlike the status calls, a null settings body is not an error; it falls back to
        // RfRemoteDefaults.CreateSerialSettings().
        return response.Content.ReadFromJsonAsync<RfSerialSettingsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? RfRemoteDefaults.CreateSerialSettings();
    }

    public RfBridgeStatusSnapshot SaveRfSerialSettings(RfSerialSettingsSnapshot settings)
    {
        using var response = Send(
            client => client.PutAsJsonAsync("api/rf/settings", settings, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(30),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 송수신 설정을 저장하지 못했습니다.");
        return response.Content.ReadFromJsonAsync<RfBridgeStatusSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 설정 저장 결과를 반환하지 않았습니다.");
    }

    public IReadOnlyList<RfWirelessBoardSnapshot> LoadRfWirelessBoards()
    {
        using var response = Send(
            client => client.GetAsync("api/rf/boards").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "무선 RF 보드 목록을 불러오지 못했습니다.");
        // A null body yields an empty list, so callers can iterate without a null check.
        return response.Content.ReadFromJsonAsync<List<RfWirelessBoardSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? new List<RfWirelessBoardSnapshot>();
    }

    public RfBoardProvisioningDefaultsSnapshot LoadRfBoardProvisioningDefaults()
    {
        using var response = Send(
            client => client.GetAsync("api/rf/boards/provisioning-defaults").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "무선 RF 보드 기본 설정을 불러오지 못했습니다.");
        // The fallback snapshot has empty strings, IotServerCoreProtocol.DefaultRfBoardPort as the
        // port, and no serial ports.
        return response.Content.ReadFromJsonAsync<RfBoardProvisioningDefaultsSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? new RfBoardProvisioningDefaultsSnapshot(
                string.Empty,
                IotServerCoreProtocol.DefaultRfBoardPort,
                string.Empty,
                Array.Empty<RfSerialPortSnapshot>());
    }

    public RfBoardFirmwareUploadResult UploadRfBoardFirmware(RfBoardFirmwareUploadRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/rf/boards/firmware", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromMinutes(8),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 펌웨어 업로드에 실패했습니다.");
        return response.Content.ReadFromJsonAsync<RfBoardFirmwareUploadResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 펌웨어 업로드 결과를 반환하지 않았습니다.");
    }

    public void DeleteRfWirelessBoard(string boardId)
    {
        // The same null-to-empty and escaping rules apply as for profile IDs. Success is only
        // confirmed by the status check, because nothing is read back.
        var encodedBoardId = Uri.EscapeDataString(boardId ?? String.Empty);
        using var response = Send(
            client => client.DeleteAsync($"api/rf/boards/{encodedBoardId}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(20),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "무선 RF 보드를 삭제하지 못했습니다.");
    }
}
