/*
 * Applies one fan temperature automation setting to several remote profiles in three passes. The
 * first pass loads and checks every profile before anything is saved. The second pass reloads each
 * profile, checks it again, saves a copy with the new settings and checks the returned profile.
 * The third pass reloads each saved profile and compares its settings. If any profile fails the
 * first pass, nothing is saved and every id gets a failure result. Results follow the order of the
 * deduplicated id list, report is invoked once per id, and cancellation exceptions are never
 * caught, so they end the whole batch.
 */
using System.Threading;

namespace ElbeDex;

public sealed record RfFanTemperatureSettingsApplyResult(
    string ProfileId,
    string ProfileName,
    bool Success,
    string Message,
    RfRemoteProfileSnapshot? Profile = null);

/// <summary>
/// This batch primitive makes the "all or nothing" decision before any server side profile save is started.
/// </summary>
public static class RfFanTemperatureSettingsBatch
{
    public static async Task<IReadOnlyList<RfFanTemperatureSettingsApplyResult>> ApplyAsync(
        RfFanTemperatureAutomationSnapshot settings,
        IEnumerable<string> profileIds,
        Func<string, CancellationToken, Task<RfRemoteProfileSnapshot>> loadProfileAsync,
        Func<RfRemoteProfileSnapshot, CancellationToken, Task<RfRemoteProfileSnapshot>> saveProfileAsync,
        Action<RfFanTemperatureSettingsApplyResult>? report = null,
        CancellationToken cancellationToken = default)
    {
        // Normalizing once means every validation and equality check below compares against the
        // same value.
        settings = RfFanTemperaturePlanner.Normalize(settings);
        // Blank ids are dropped, the rest trimmed, and duplicates removed ignoring case, keeping
        // the first spelling; for example " a1", "A1", "" becomes the single id "a1".
        var ids = profileIds.Where(static id => !string.IsNullOrWhiteSpace(id)).Select(static id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var results = new Dictionary<string, RfFanTemperatureSettingsApplyResult>(StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
        {
            try
            {
                var profile = await loadProfileAsync(id, cancellationToken);
                names[id] = profile.Name;
                ValidateTarget(id, profile, settings);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // When the load itself threw, no name was recorded, so the id is used as the
                // display name.
                results[id] = new RfFanTemperatureSettingsApplyResult(id, names.GetValueOrDefault(id, id), false, ex.Message);
            }
        }

        // One failed target blocks the whole batch. TryAdd gives the not-yet-saved message only to
        // ids that passed, and keeps the original error for ids that failed.
        if (results.Count > 0)
        {
            foreach (var id in ids)
            {
                results.TryAdd(id, new RfFanTemperatureSettingsApplyResult(id, names.GetValueOrDefault(id, id), false,
                    "다른 리모콘의 설정을 확인해야 하므로 아직 저장하지 않았습니다."));
                report?.Invoke(results[id]);
            }
            return ids.Select(id => results[id]).ToArray();
        }

        // Each profile is loaded again instead of reusing the first pass, so the saved draft is
        // built from a fresh load and validated once more.
        foreach (var id in ids)
        {
            try
            {
                var current = await loadProfileAsync(id, cancellationToken);
                names[id] = current.Name;
                ValidateTarget(id, current, settings);
                // The record copy replaces only the automation settings; every other field goes
                // back as it was loaded.
                var draft = current with { FanTemperatureAutomation = settings };
                var saved = await saveProfileAsync(draft, cancellationToken);
                VerifySettings(id, saved, settings);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // names[id] is always present here, because reaching this pass requires the first
                // pass to have loaded every id.
                results[id] = new RfFanTemperatureSettingsApplyResult(id, names[id], false, "저장 확인 실패: " + ex.Message);
                report?.Invoke(results[id]);
                continue;
            }
        }

        // Only profiles whose save and immediate check succeeded are reloaded, so success needs
        // both the save response and a separate read to match.
        foreach (var id in ids.Where(id => !results.ContainsKey(id)))
        {
            try
            {
                var verification = await loadProfileAsync(id, cancellationToken);
                VerifySettings(id, verification, settings);
                results[id] = new RfFanTemperatureSettingsApplyResult(id, verification.Name, true, "동일한 설정 저장 확인", verification);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                results[id] = new RfFanTemperatureSettingsApplyResult(id, names[id], false, "저장 후 재조회 실패: " + ex.Message);
            }
            report?.Invoke(results[id]);
        }

        return ids.Select(id => results[id]).ToArray();
    }

    private static void ValidateTarget(string id, RfRemoteProfileSnapshot profile, RfFanTemperatureAutomationSnapshot settings)
    {
        if (!string.Equals(id, profile.ProfileId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("요청한 리모콘과 서버 응답이 다릅니다.");
        if (RfRemoteModes.Normalize(profile.Mode) != "ceiling-fan")
            throw new InvalidOperationException("팬 온도 자동제어는 실링팬 모드에서만 설정할 수 있습니다.");
        if (!RfFanTemperaturePlanner.TryValidate(profile with { FanTemperatureAutomation = settings }, out var error))
            throw new InvalidOperationException(error);
    }

    private static void VerifySettings(string id, RfRemoteProfileSnapshot profile, RfFanTemperatureAutomationSnapshot settings)
    {
        // The id is compared as well, so a response for a different profile also fails. The !=
        // uses the snapshot type's own equality.
        if (!string.Equals(id, profile.ProfileId, StringComparison.OrdinalIgnoreCase) || profile.FanTemperatureAutomation != settings)
            throw new InvalidOperationException("서버에 저장된 온도 자동제어 설정이 요청한 값과 다릅니다. DB 서버와 IoT Server Core의 업데이트 상태를 확인해 주세요.");
    }
}
