using System;

namespace ElbeDex;

/// <summary>空調自動化的執行期狀態，與設定分開存放。</summary>
public sealed record HvacLive(
    IotClimateAutomationStatusSnapshot ClimateStatus,
    string ClimateStatusError,
    DateTime LoadedAtUtc);
