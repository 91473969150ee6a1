using System.Collections.Generic;

namespace ElbeDex;

/// <summary>SmartThings OAuth 상태 화면 표시용 스냅샷을 표현한다.</summary>
public sealed record SmartThingsOAuthStatusSnapshot(
    bool AppConfigured,
    bool IsConnected,
    string SelectedLocationId,
    string SelectedLocationName,
    string ExpiresAtUtc,
    string RedirectUri,
    string Scope,
    string LastError = ""
);

/// <summary>단일 디바이스 명령 호출 입력 스냅샷을 표현한다.</summary>
public sealed record SmartThingsDeviceCommandSnapshot(
    string Component,
    string Capability,
    string Command,
    List<object>? Arguments = null
);

/// <summary>단일 디바이스 명령 호출 요청 스냅샷을 표현한다.</summary>
public sealed record SmartThingsDeviceCommandRequest(
    string DeviceId,
    List<SmartThingsDeviceCommandSnapshot>? Commands = null
);

/// <summary>단일 디바이스 명령 호출 결과 스냅샷을 표현한다.</summary>
public sealed record SmartThingsDeviceCommandResult(
    bool Success,
    string DeviceId,
    string Message,
    string ExecutedAtUtc = ""
);

/// <summary>단일 디바이스 상태 항목 스냅샷을 표현한다.</summary>
public sealed record SmartThingsDeviceStatusItemSnapshot(
    string Component,
    string Capability,
    string Attribute,
    string Value,
    string Unit = "",
    string UpdatedAtUtc = ""
);

/// <summary>단일 디바이스 상태 스냅샷을 표현한다.</summary>
public sealed record SmartThingsDeviceStatusSnapshot(
    string DeviceId,
    List<SmartThingsDeviceStatusItemSnapshot>? Items = null,
    string UpdatedAtUtc = ""
);
