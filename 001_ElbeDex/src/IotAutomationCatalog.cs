/*
 * Holds the fixed string vocabularies for IoT automation (step kinds, run triggers, run statuses,
 * schedule modes, condition comparisons, source kinds, match modes) and the records that hold step
 * and condition snapshots. Each vocabulary trims and lowercases raw input and maps it onto one of
 * its constants, with a fallback when nothing matches. The IsAcceptableRaw* checks accept only
 * empty or known text, so callers can reject a typo before Normalize turns it into the default.
 * The ToDisplayText methods return Korean labels, and most of them normalize the value first.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public static class IotAutomationStepKinds
{
    public const string SmartThingsPower = "smartthings-power";
    public const string SmartThingsAircon = "smartthings-aircon";
    public const string RfTransmit = "rf-transmit";
    public const string Wait = "wait";
    public const string SuspendAutoControl = "suspend-auto-control";

    public static string Normalize(string kind)
    {
        // Unlike the other vocabularies, an unknown or null kind becomes an empty string rather
        // than a default kind, so callers can tell it apart: " Wait " gives "wait", while "reboot"
        // gives "".
        return (kind ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            SmartThingsPower => SmartThingsPower,
            SmartThingsAircon => SmartThingsAircon,
            RfTransmit => RfTransmit,
            Wait => Wait,
            SuspendAutoControl => SuspendAutoControl,
            _ => string.Empty
        };
    }

    public static string ToDisplayText(string kind)
    {
        // The empty string that Normalize returns for an unknown kind falls through to the
        // "unknown" label.
        return Normalize(kind) switch
        {
            SmartThingsPower => "IoT 전원",
            SmartThingsAircon => "에어컨 제어",
            RfTransmit => "RF 버튼",
            Wait => "대기",
            SuspendAutoControl => "자동제어 중단",
            _ => "알 수 없음"
        };
    }
}

public static class IotAutomationRunTriggers
{
    public const string Manual = "manual";
    public const string Schedule = "schedule";

    public static string Normalize(string trigger)
    {
        // Only "schedule" counts, matched after trimming and ignoring case. Null, empty and any
        // other text count as a manual run.
        return string.Equals((trigger ?? string.Empty).Trim(), Schedule, StringComparison.OrdinalIgnoreCase)
            ? Schedule
            : Manual;
    }
}

public static class IotAutomationRunStatuses
{
    public const string Idle = "idle";
    public const string Running = "running";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Canceled = "canceled";
    public const string Interrupted = "interrupted";

    public static string Normalize(string status)
    {
        // Null, "idle" and any unknown stored status all read as Idle, so an unreadable status
        // never throws here.
        return (status ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Running => Running,
            Completed => Completed,
            Failed => Failed,
            Canceled => Canceled,
            Interrupted => Interrupted,
            _ => Idle
        };
    }

    public static string ToDisplayText(string status)
    {
        return Normalize(status) switch
        {
            Running => "실행 중",
            Completed => "완료",
            Failed => "실패",
            Canceled => "취소됨",
            Interrupted => "중단됨(서버 재시작)",
            _ => "대기"
        };
    }
}

/// <summary>
/// Optional fields default to empty strings or zero. ReleaseConditions defaults to null rather than
/// an empty list, so code that reads it must handle null.
/// </summary>
public sealed record IotAutomationStepSnapshot(
    string StepId,
    string Kind,
    string DeviceId = "",
    string DeviceName = "",
    string PowerState = "",
    int? TargetTemperature = null,
    string AirMode = "",
    string FanMode = "",
    string RfProfileId = "",
    string RfButtonId = "",
    string RfButtonName = "",
    int WaitSeconds = 0,
    int SuspendMinutes = 0,
    IReadOnlyList<IotAutomationConditionSnapshot> ReleaseConditions = null,
    string ReleaseMatchMode = "");

public static class IotAutomationScheduleModes
{
    public const string Daily = "daily";
    public const string Hourly = "hourly";
    public const string Once = "once";
    public const string Condition = "condition";

    public static string Normalize(string mode, bool legacyRepeatDaily)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            Daily => Daily,
            Hourly => Hourly,
            Once => Once,
            Condition => Condition,
            // Missing/unknown values only fall back to the legacy boolean;
            // explicitly supplying "daily"/"hourly"/"once"/"condition" alongside repeat_daily=false
            // is still honored.
            _ => legacyRepeatDaily ? Daily : Once
        };
    }

    /// <summary>
    /// Empty input is accepted because Normalize resolves it through the legacy flag. Any other
    /// unknown text is rejected, so checking here first stops "weekly" from silently becoming Daily
    /// or Once.
    /// </summary>
    public static bool IsAcceptableRawMode(string mode)
    {
        var normalized = (mode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Length == 0
               || normalized == Daily
               || normalized == Hourly
               || normalized == Once
               || normalized == Condition;
    }

    public static string ToDisplayText(string mode)
    {
        // This switch does not call Normalize and has no legacy flag, so empty, unknown and
        // "daily" input all show the daily label.
        return (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            Hourly => "매시간",
            Once => "1회만",
            Condition => "조건 트리거",
            _ => "매일"
        };
    }
}

public static class IotAutomationConditionComparisons
{
    public const string AtOrAbove = "at-or-above";
    public const string AtOrBelow = "at-or-below";

    public static string Normalize(string value)
    {
        // Only "at-or-below" (trimmed, any case) selects below. Null, empty and anything else mean
        // at-or-above.
        return string.Equals((value ?? string.Empty).Trim(), AtOrBelow, StringComparison.OrdinalIgnoreCase)
            ? AtOrBelow
            : AtOrAbove;
    }

    public static bool IsAcceptableRawComparison(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Empty passes because Normalize gives it the at-or-above default. Other unknown text
        // fails here, where Normalize would have accepted it silently.
        return normalized.Length == 0 || normalized == AtOrAbove || normalized == AtOrBelow;
    }

    public static string ToDisplayText(string value)
    {
        return Normalize(value) == AtOrBelow ? "이하" : "이상";
    }
}

/// <summary>
/// 조건 트리거에 둘 수 있는 온도 출처 종류.
/// - <see cref="IndoorSensor"/>: 내부 온도 센서.
/// - <see cref="OutdoorWeather"/>: 외부 기온.
/// </summary>
public static class IotAutomationConditionSourceKinds
{
    public const string IndoorSensor = "indoor-sensor";
    public const string OutdoorWeather = "outdoor-weather";

    public static string Normalize(string kind)
    {
        // Outdoor weather is chosen only on a case-insensitive match after trimming. Every other
        // value, including null, means the indoor sensor.
        return string.Equals((kind ?? string.Empty).Trim(), OutdoorWeather, StringComparison.OrdinalIgnoreCase)
            ? OutdoorWeather
            : IndoorSensor;
    }

    public static bool IsAcceptableRawKind(string kind)
    {
        var normalized = (kind ?? string.Empty).Trim().ToLowerInvariant();
        // An empty kind passes and later normalizes to the indoor sensor.
        return normalized.Length == 0 || normalized == IndoorSensor || normalized == OutdoorWeather;
    }

    public static string ToDisplayText(string kind)
    {
        return Normalize(kind) == OutdoorWeather ? "외부 기온" : "내부 온도";
    }
}

/// <summary>
/// 여러 조건을 묶을 때 전부 만족해야 하는지(<see cref="All"/>), 하나만 만족하면
/// 되는지(<see cref="Any"/>) 결정한다.
/// </summary>
public static class IotAutomationConditionMatchModes
{
    public const string All = "all";
    public const string Any = "any";

    public static string Normalize(string value)
    {
        // Null, empty and unknown values default to All, so several conditions must all hold
        // unless "any" is given.
        return string.Equals((value ?? string.Empty).Trim(), Any, StringComparison.OrdinalIgnoreCase) ? Any : All;
    }

    public static bool IsAcceptableRawMode(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // An empty mode is accepted and becomes All through Normalize.
        return normalized.Length == 0 || normalized == All || normalized == Any;
    }

    public static string ToDisplayText(string value)
    {
        return Normalize(value) == Any ? "하나라도 충족" : "모두 충족";
    }
}

/// <summary>
/// With everything omitted, the empty SourceKind and Comparison normalize to indoor sensor and
/// at-or-above. Together with the default ThresholdCelsius, a bare condition means an indoor
/// temperature at or above 28 °C.
/// </summary>
public sealed record IotAutomationConditionSnapshot(
    string ConditionId,
    string SourceKind = "",
    string SensorDeviceId = "",
    string SensorName = "",
    string Comparison = "",
    double ThresholdCelsius = 28);
