using System;
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>已載入的設定基準：空調自動化、整合設定、RF 遙控設定檔與座位資訊。</summary>
public sealed record HvacBaseline(
    IotClimateAutomationSettingsSnapshot Climate,
    IotIntegrationSettingsSnapshot Integration,
    IReadOnlyList<RfRemoteProfileSnapshot> RfProfiles,
    string RfLoadError,
    HvacSeatContext SeatContext,
    DateTime LoadedAtUtc);
