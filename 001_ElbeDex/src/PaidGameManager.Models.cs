using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// 유료게임 감시/차감의 단일 룰 원본이다.
/// repository는 저장 row만 제공하고, 감시 대상 판단은 이 모델을 기준으로 한다.
/// </summary>
public sealed record PaidGameRuleSnapshot(
    string GameName,
    string ProcessName,
    string CaptionName,
    int UnitMinutes,
    int ChargeAmount,
    int CouponBaseMinutes,
    int CouponDeductionAmount,
    bool IsEnabled,
    string Note,
    int MaxConcurrentInstances = 1,
    bool AllowDuplicateCharge = false,
    string AutoRecommendationId = "",
    string AutoRecommendationCompanyId = "",
    int ProcessNameLimit = 1,
    bool CaptionPartialMatchEnabled = false,
    bool? NexonPremiumPlus = null,
    bool? UsesSharedCouponRule = null);

/// <summary>
/// 자동추천 정책도 저장 row와 분리해 메모리 스냅샷으로 유지한다.
/// 초기 로딩 실패 시 빈 스냅샷으로 자동추천 발행을 막는 기존 정책을 유지한다.
/// </summary>
public sealed record PaidGameAutoRecommendationSettingsSnapshot(
    bool IsEnabled = false,
    string CompanyId = "",
    string CompanyName = "",
    int UnitMinutes = 60,
    int ChargeAmount = 250,
    int CouponBaseMinutes = 60,
    int CouponDeductionAmount = 250,
    int MaxConcurrentInstances = 1,
    bool AllowDuplicateCharge = false,
    IReadOnlyList<string>? CompanyIds = null,
    IReadOnlyList<string>? CompanyNames = null,
    IReadOnlyList<string>? ExcludedRecommendationIds = null);
