/*
 * Wraps the server's endpoints for stored RF signals, remote profiles, signal learning, rolling
 * pattern sessions, transmission, frequency retuning and admin password checks. Blocking methods
 * go through Send and GetAwaiter().GetResult(), while async ones go through SendAsync with
 * ConfigureAwait(false) and pass the caller's token to both the request and the body read. Pattern
 * analysis is session based: StartRfRollingPatternAnalysisAsync returns a session, samples are
 * captured with its ID, and the session then ends with apply or cancel. Saving a profile switches
 * its route when fan automation is on and checks that the server returned the same automation
 * settings.
 */
using System.Net;
using System.Net.Http.Json;

namespace ElbeDex;

public sealed partial class CounterServerClient
{
    public IReadOnlyList<RfSignalSnapshot> LoadRfSignals()
    {
        using var response = Send(
            client => client.GetAsync("api/rf/signals").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 신호 목록을 불러오지 못했습니다.");
        // A null body yields an empty list instead of an exception.
        return response.Content.ReadFromJsonAsync<List<RfSignalSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? new List<RfSignalSnapshot>();
    }

    public void DeleteRfSignal(string signalId)
    {
        // A null signalId becomes an empty path segment; escaping keeps '/' in an ID from
        // producing a different route.
        var encodedSignalId = Uri.EscapeDataString(signalId ?? String.Empty);
        using var response = Send(
            client => client.DeleteAsync($"api/rf/signals/{encodedSignalId}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 신호를 삭제하지 못했습니다.");
    }

    public IReadOnlyList<RfRemoteProfileSnapshot> LoadRfRemoteProfiles()
    {
        using var response = Send(
            client => client.GetAsync("api/rf/remotes").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 리모콘 목록을 불러오지 못했습니다.");
        return response.Content.ReadFromJsonAsync<List<RfRemoteProfileSnapshot>>(SerializerOptions).GetAwaiter().GetResult()
            ?? new List<RfRemoteProfileSnapshot>();
    }

    public RfRemoteProfileSnapshot LoadRfRemoteProfile(string profileId)
    {
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        using var response = Send(
            client => client.GetAsync($"api/rf/remotes/{encodedProfileId}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 리모콘 정보를 불러오지 못했습니다.");
        // A single profile must exist in the reply, so a null body throws, whereas the list call
        // above returns an empty list.
        return response.Content.ReadFromJsonAsync<RfRemoteProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 리모콘 정보를 반환하지 않았습니다.");
    }

    public RfRemoteProfileSnapshot SaveRfRemoteProfile(RfRemoteProfileSnapshot profile)
    {
        // Only ProfileId is null-guarded; profile itself is dereferenced without a check, so a
        // null profile throws NullReferenceException here.
        var encodedProfileId = Uri.EscapeDataString(profile.ProfileId ?? String.Empty);
        // A null FanTemperatureAutomation counts as disabled, because null == true is false.
        var hasFanAutomation = profile.FanTemperatureAutomation?.IsEnabled == true;
        // For example, ProfileId "fan 1" with automation enabled is sent to
        // "api/rf/remotes/fan%201/fan-temperature"; with automation off the route is
        // "api/rf/remotes/fan%201".
        var savePath = $"api/rf/remotes/{encodedProfileId}" + (hasFanAutomation ? "/fan-temperature" : String.Empty);
        using var response = Send(
            client => client.PutAsJsonAsync(savePath, profile, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(20),
            allowAlternateEndpoints: true);
        // This check runs before EnsureIotResponseSuccess, so a 404 or 405 on the fan route
        // becomes this specific InvalidOperationException instead of the generic failure. Without
        // automation, the same status codes fall through to the generic check.
        if (hasFanAutomation &&
            response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
        {
            throw new InvalidOperationException(
                "팬 온도 자동화를 사용하려면 DB 서버와 IoT Server Core를 함께 업데이트해 주세요. 입력한 설정은 현재 창에 유지됩니다.");
        }

        EnsureIotResponseSuccess(response, "RF 리모콘 정보를 저장하지 못했습니다.");
        var savedProfile = response.Content.ReadFromJsonAsync<RfRemoteProfileSnapshot>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 리모콘 저장 결과를 반환하지 않았습니다.");
        // The server has already accepted the save at this point. If its echoed automation
        // settings differ from the sent ones after both pass through
        // RfFanTemperaturePlanner.Normalize, the call still throws instead of returning the saved
        // profile.
        if (hasFanAutomation &&
            RfFanTemperaturePlanner.Normalize(savedProfile.FanTemperatureAutomation) !=
            RfFanTemperaturePlanner.Normalize(profile.FanTemperatureAutomation))
        {
            throw new InvalidOperationException("서버가 팬 온도 자동화 설정을 보존하지 못했습니다. DB 서버와 IoT Server Core의 업데이트 상태를 확인해 주세요.");
        }
        return savedProfile;
    }

    public RfRemoteAddressResetResult ResetRfRemoteAddress(string profileId)
    {
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        using var response = Send(
            client => client.PostAsync($"api/rf/remotes/{encodedProfileId}/reset-address", content: null)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(20),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 고유주소를 초기화하지 못했습니다.");
        return response.Content.ReadFromJsonAsync<RfRemoteAddressResetResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 고유주소 초기화 결과를 반환하지 않았습니다.");
    }

    public void DeleteRfRemoteProfile(string profileId)
    {
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        using var response = Send(
            client => client.DeleteAsync($"api/rf/remotes/{encodedProfileId}").GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(15),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 리모콘을 삭제하지 못했습니다.");
    }

    public RfCaptureSignalResult CaptureRfSignal(RfCaptureSignalRequest request)
    {
        using var response = Send(
            client => client.PostAsJsonAsync("api/rf/capture", request, SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: ResolveRfCaptureRequestTimeout(request),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 신호를 학습하지 못했습니다.");
        return response.Content.ReadFromJsonAsync<RfCaptureSignalResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 신호 학습 결과를 반환하지 않았습니다.");
    }

    /// <summary>
    /// This is the async twin of CaptureRfSignal, with the same route, timeout and error messages,
    /// plus cancellation.
    /// </summary>
    public async Task<RfCaptureSignalResult> CaptureRfSignalAsync(
        RfCaptureSignalRequest request,
        CancellationToken cancellationToken = default
    )
    {
        using var response = await SendAsync(
            (client, token) => client.PostAsJsonAsync("api/rf/capture", request, SerializerOptions, token),
            requestTimeout: ResolveRfCaptureRequestTimeout(request),
            cancellationToken: cancellationToken,
            allowAlternateEndpoints: true).ConfigureAwait(false);
        EnsureIotResponseSuccess(response, "RF 신호를 학습하지 못했습니다.");
        // The token is also passed to the body read, so cancelling during deserialization stops
        // that read too.
        return await response.Content.ReadFromJsonAsync<RfCaptureSignalResult>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("DB 서버가 RF 신호 학습 결과를 반환하지 않았습니다.");
    }

    /// <summary>
    /// Adds 45 seconds to the capture window, read from request.TimeoutSeconds: a value of 0 or
    /// below becomes 60, and values 1 to 60 are kept as given. For example, 0 gives 105 s, 20 gives
    /// 65 s, and 90 is clamped to 60, giving 105 s.
    /// </summary>
    private static TimeSpan ResolveRfCaptureRequestTimeout(RfCaptureSignalRequest request)
    {
        var serverTimeoutSeconds = request.TimeoutSeconds <= 0
            ? 60
            : Math.Clamp(request.TimeoutSeconds, 1, 60);
        return TimeSpan.FromSeconds(serverTimeoutSeconds + 45);
    }

    public async Task<RfRollingPatternSessionSnapshot> StartRfRollingPatternAnalysisAsync(
        RfRollingPatternStartRequest request,
        CancellationToken cancellationToken = default
    )
    {
        // The returned session snapshot supplies the session ID that the capture, apply and cancel
        // calls below put in their paths.
        using var response = await SendAsync(
            (client, token) => client.PostAsJsonAsync("api/rf/pattern-analysis/start", request, SerializerOptions, token),
            requestTimeout: TimeSpan.FromSeconds(30),
            cancellationToken: cancellationToken,
            allowAlternateEndpoints: true).ConfigureAwait(false);
        EnsureIotResponseSuccess(response, "10회 RF 패턴 분석을 시작하지 못했습니다.");
        return await response.Content.ReadFromJsonAsync<RfRollingPatternSessionSnapshot>(
            SerializerOptions,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DB 서버가 RF 패턴 분석 세션을 반환하지 않았습니다.");
    }

    public async Task<RfRollingPatternCaptureResult> CaptureRfRollingPatternSampleAsync(
        string sessionId,
        CancellationToken cancellationToken = default
    )
    {
        var encodedSessionId = Uri.EscapeDataString(sessionId ?? String.Empty);
        using var response = await SendAsync(
            (client, token) => client.PostAsync($"api/rf/pattern-analysis/{encodedSessionId}/capture", null, token),
            requestTimeout: TimeSpan.FromSeconds(105),
            cancellationToken: cancellationToken,
            allowAlternateEndpoints: true).ConfigureAwait(false);
        EnsureIotResponseSuccess(response, "RF 패턴 샘플을 수신하지 못했습니다.");
        return await response.Content.ReadFromJsonAsync<RfRollingPatternCaptureResult>(
            SerializerOptions,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DB 서버가 RF 패턴 샘플 결과를 반환하지 않았습니다.");
    }

    public async Task<RfRollingPatternApplyResult> ApplyRfRollingPatternAsync(
        string sessionId,
        RfRollingPatternApplyRequest request,
        CancellationToken cancellationToken = default
    )
    {
        var encodedSessionId = Uri.EscapeDataString(sessionId ?? String.Empty);
        // Both the session ID in the path and the request body are sent; the session ID is escaped
        // the same way as in capture.
        using var response = await SendAsync(
            (client, token) => client.PostAsJsonAsync($"api/rf/pattern-analysis/{encodedSessionId}/apply", request, SerializerOptions, token),
            requestTimeout: TimeSpan.FromSeconds(30),
            cancellationToken: cancellationToken,
            allowAlternateEndpoints: true).ConfigureAwait(false);
        EnsureIotResponseSuccess(response, "RF 롤링 패턴을 적용하지 못했습니다.");
        return await response.Content.ReadFromJsonAsync<RfRollingPatternApplyResult>(
            SerializerOptions,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DB 서버가 RF 롤링 패턴 적용 결과를 반환하지 않았습니다.");
    }

    public async Task CancelRfRollingPatternAnalysisAsync(
        string sessionId,
        CancellationToken cancellationToken = default
    )
    {
        var encodedSessionId = Uri.EscapeDataString(sessionId ?? String.Empty);
        // Nothing is read back; success means only that the status check passed.
        using var response = await SendAsync(
            (client, token) => client.DeleteAsync($"api/rf/pattern-analysis/{encodedSessionId}", token),
            requestTimeout: TimeSpan.FromSeconds(15),
            cancellationToken: cancellationToken,
            allowAlternateEndpoints: true).ConfigureAwait(false);
        EnsureIotResponseSuccess(response, "RF 패턴 분석을 중지하지 못했습니다.");
    }

    public RfTransmitResult TransmitRfSignal(
        string profileId,
        string buttonId,
        bool useRollingCode,
        int rollingStep,
        bool invertPolarity,
        string source = "manual")
    {
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        var encodedButtonId = Uri.EscapeDataString(buttonId ?? String.Empty);
        // bool.ToString() returns "True" or "False", so it is lowercased. rollingStep is clamped
        // to 1 through 255, so 0 is sent as 1 and 300 as 255. source is normalized by
        // RfTransmitSources.Normalize and then escaped.
        var query =
            $"rollingCode={useRollingCode.ToString().ToLowerInvariant()}&rollingStep={Math.Clamp(rollingStep, 1, 255)}&invertPolarity={invertPolarity.ToString().ToLowerInvariant()}&source={Uri.EscapeDataString(RfTransmitSources.Normalize(source))}";
        using var response = Send(
            client => client.PostAsync($"api/rf/remotes/{encodedProfileId}/buttons/{encodedButtonId}/transmit?{query}", content: null)
                .GetAwaiter()
                .GetResult(),
            requestTimeout: TimeSpan.FromSeconds(45),
            allowAlternateEndpoints: true);
        // This is called before EnsureIotResponseSuccess, so any exception it raises for this
        // response replaces the generic transmit failure.
        ThrowIfRfGuestSeatAutomationProtected(response);
        EnsureIotResponseSuccess(response, "RF 신호를 송신하지 못했습니다.");
        return response.Content.ReadFromJsonAsync<RfTransmitResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 신호 송신 결과를 반환하지 않았습니다.");
    }

    public async Task<RfTransmitResult> TransmitRfSignalAsync(
        string profileId,
        string buttonId,
        bool useRollingCode,
        int rollingStep,
        bool invertPolarity,
        string source = "manual",
        CancellationToken cancellationToken = default)
    {
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        var encodedButtonId = Uri.EscapeDataString(buttonId ?? String.Empty);
        // This query must stay identical to the one in TransmitRfSignal, because both methods
        // target the same endpoint.
        var query =
            $"rollingCode={useRollingCode.ToString().ToLowerInvariant()}&rollingStep={Math.Clamp(rollingStep, 1, 255)}&invertPolarity={invertPolarity.ToString().ToLowerInvariant()}&source={Uri.EscapeDataString(RfTransmitSources.Normalize(source))}";
        using var response = await SendAsync(
            (client, token) => client.PostAsync($"api/rf/remotes/{encodedProfileId}/buttons/{encodedButtonId}/transmit?{query}", content: null, token),
            requestTimeout: TimeSpan.FromSeconds(45),
            cancellationToken: cancellationToken,
            allowAlternateEndpoints: true).ConfigureAwait(false);
        // The same order applies here as in the blocking version: the guest-seat check runs before
        // the generic status check.
        ThrowIfRfGuestSeatAutomationProtected(response);
        EnsureIotResponseSuccess(response, "RF 신호를 송신하지 못했습니다.");
        return await response.Content.ReadFromJsonAsync<RfTransmitResult>(SerializerOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DB 서버가 RF 신호 송신 결과를 반환하지 않았습니다.");
    }

    public RfRetuneProfileSignalsResult RetuneRfProfileSignals(string profileId, long frequencyHz)
    {
        var encodedProfileId = Uri.EscapeDataString(profileId ?? String.Empty);
        // The body is built here from frequencyHz alone; the profile is identified only by the
        // escaped path segment.
        using var response = Send(
            client => client.PostAsJsonAsync(
                $"api/rf/remotes/{encodedProfileId}/retune-frequency",
                new RfRetuneProfileSignalsRequest(frequencyHz),
                SerializerOptions).GetAwaiter().GetResult(),
            requestTimeout: TimeSpan.FromSeconds(20),
            allowAlternateEndpoints: true);
        EnsureIotResponseSuccess(response, "RF 리모콘 주파수를 변경하지 못했습니다.");
        return response.Content.ReadFromJsonAsync<RfRetuneProfileSignalsResult>(SerializerOptions).GetAwaiter().GetResult()
            ?? throw new InvalidOperationException("DB 서버가 RF 주파수 변경 결과를 반환하지 않았습니다.");
    }

    public bool ValidateClientAdminPassword(string password)
    {
        // A null password is sent as an empty string.
        var request = new ClientAdminPasswordValidationRequest(password ?? String.Empty);
        // This is the only call in the file that passes no requestTimeout argument.
        using var response = Send(
            client => client.PostAsJsonAsync(
                "api/client-operation-settings/validate-admin-password",
                request,
                SerializerOptions).GetAwaiter().GetResult(),
            allowAlternateEndpoints: true);
        // HTTP 429 returns false without an exception, so callers cannot tell it apart from a
        // wrong password.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return false;
        }

        // This method uses EnsureSuccessStatusCode, which throws HttpRequestException, instead of
        // EnsureIotResponseSuccess. Other failure statuses therefore surface as a different
        // exception type.
        response.EnsureSuccessStatusCode();
        // A null body and IsValid false both yield false; only an explicit true returns true.
        return response.Content
            .ReadFromJsonAsync<ClientAdminPasswordValidationResult>(SerializerOptions)
            .GetAwaiter()
            .GetResult()?.IsValid == true;
    }
}
