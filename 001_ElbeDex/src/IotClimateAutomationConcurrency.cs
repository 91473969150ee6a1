/*
 * Handles saves of climate automation settings that raced with another writer. The exception
 * carries the revision the caller expected and the one it found. TryRebase compares the
 * user-editable content of the baseline and the latest settings through a JSON fingerprint. That
 * fingerprint ignores learning profiles, revision and update time. When the two match, the draft
 * is laid over the latest bookkeeping fields. Otherwise the caller gets its draft back with false.
 */
using System;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// 사용자가 편집하는 항목이 기준 이후 바뀌지 않았다면 초안을 최신 설정 위에 다시 적용하고,
/// 학습 프로필과 Revision·갱신 시각만 최신 값으로 유지한다.
/// </summary>
public sealed class IotClimateAutomationConcurrencyException : InvalidOperationException
{
    public IotClimateAutomationConcurrencyException(int expectedRevision, int actualRevision)
        : base($"냉난방 자동화 설정이 다른 화면에서 변경되었습니다. 다시 불러온 뒤 저장해 주세요. (요청 {expectedRevision}, 현재 {actualRevision})")
    {
        ExpectedRevision = expectedRevision;
        ActualRevision = actualRevision;
    }

    public int ExpectedRevision { get; }
    public int ActualRevision { get; }
}

public static class IotClimateAutomationConflictRebase
{
    public static bool TryRebase(
        IotClimateAutomationSettingsSnapshot baseline,
        IotClimateAutomationSettingsSnapshot draft,
        IotClimateAutomationSettingsSnapshot latest,
        out IotClimateAutomationSettingsSnapshot rebased)
    {
        var normalizedLatest = IotClimateAutomationDefaults.Normalize(latest);
        // The baseline is passed unnormalized, but the fingerprint normalizes both sides before
        // serializing. A plain ordinal string compare is therefore enough.
        if (!string.Equals(
                UserEditableFingerprint(baseline),
                UserEditableFingerprint(normalizedLatest),
                StringComparison.Ordinal))
        {
            // The out value is still assigned on failure: the original, unnormalized draft.
            rebased = draft;
            return false;
        }

        // Only learning profiles, revision and timestamp come from latest, so the save targets the
        // current revision while keeping every user edit from the draft.
        rebased = IotClimateAutomationDefaults.Normalize(draft) with
        {
            LearningProfiles = normalizedLatest.LearningProfiles,
            Revision = normalizedLatest.Revision,
            UpdatedAtUtc = normalizedLatest.UpdatedAtUtc,
        };
        return true;
    }

    /// <summary>
    /// Fields that change without user edits are blanked to fixed values. Command temperatures go
    /// through ForComparison, taken from the raw input rather than the normalized copy.
    /// </summary>
    private static string UserEditableFingerprint(IotClimateAutomationSettingsSnapshot settings)
        => JsonSerializer.Serialize(IotClimateAutomationDefaults.Normalize(settings) with
        {
            LearningProfiles = null!,
            CommandTemperatures = IotClimateCommandTemperatures.ForComparison(settings.CommandTemperatures),
            Revision = 0,
            UpdatedAtUtc = string.Empty,
        });
}
