/*
 * Fixes protocol constants for the IoT server core, plus the enums and code strings used around
 * HVAC preview, apply and RF control. The three default ports are consecutive, 18781 to 18783.
 * Every enum here is numbered implicitly from 0 in declaration order. Inserting a member therefore
 * renumbers every member after it and changes any value stored or compared as a number. The first
 * member of each enum is also its default value.
 */
namespace ElbeDex;

public static class IotServerCoreProtocol
{
    public const int DefaultPort = 18781;
    public const int DefaultRfBoardPort = 18782;
    public const int DefaultRfBoardInternalPort = 18783;
    public const string ServiceName = "PcCafeIotServerCore";
    /// <summary>
    /// These two constants are a header name and an environment variable name, and both carry the
    /// same token wording.
    /// </summary>
    public const string AuthenticationHeaderName = "X-PcCafe-Iot-Core-Token";
    public const string AuthenticationTokenEnvironmentVariable = "PCCAFE_IOT_CORE_TOKEN";
    public const string RfStatePathEnvironmentVariable = "PCCAFE_IOT_RF_STATE_PATH";
}

public static class IotClimateSetupTopics
{
    /// <summary>
    /// Topic keys are bare kebab-case strings, unlike the dotted rf., aux. and climate. codes
    /// elsewhere in this namespace.
    /// </summary>
    public const string Months = "months";
    public const string TargetRange = "target-range";
    public const string TargetOrder = "target-order";
    public const string SensorMissing = "sensor-missing";
    public const string SensorUnknown = "sensor-unknown";
    public const string WeatherMissing = "weather-missing";
    public const string AuxDualRole = "aux-dual-role";
    public const string AuxSeats = "aux-seats";
    public const string AuxTemperature = "aux-temperature";
    public const string AuxDisconnected = "aux-disconnected";
    public const string NoControlledDevice = "no-controlled-device";
}

public enum HvacPreviewAction
{
    NoCommand,
    Hold,
    On,
    Off
}

public enum HvacPreviewAirState
{
    Off,
    Cool,
    Heat
}

/// <summary>
/// Ready is 0, so an unassigned gate reads as Ready rather than as a failure.
/// </summary>
public enum HvacPreviewGate
{
    Ready,
    AutomationDisabled,
    InactiveMonth,
    IntegrationDisabled,
    NoClimateDevices,
    MissingTemperature,
    NoMatchingRule,
    InvalidInput,
    InvalidSettings,
    Failed
}

/// <summary>
/// The gate names after Ready are repeated here in the same order, with Failed appearing as
/// CalculationFailed. Each therefore shares its number, 1 to 9, with the matching gate. Device- and
/// rule-level reasons follow after them.
/// </summary>
public enum HvacPreviewReason
{
    None,
    AutomationDisabled,
    InactiveMonth,
    IntegrationDisabled,
    NoClimateDevices,
    MissingTemperature,
    NoMatchingRule,
    InvalidInput,
    InvalidSettings,
    CalculationFailed,
    DisabledDevice,
    ExcludedDevice,
    UnrecognizedDevice,
    SelectedForSeats,
    OutsideRequiredUnits,
    FixedSeatRangeMatched,
    FixedSeatRangeUnmatched,
    FixedOff,
    ConditionMatched,
    ConditionUnmatched,
    ConditionTemperatureUnavailable,
    ClimateConditionUnavailable,
    DuplicateClimateRole,
    UnavailableDevice,
    CommandDeferred
}

public enum HvacPreviewSeatPattern
{
    CurrentSnapshot,
    FillInOrder
}

/// <summary>
/// All five codes share the rf. prefix.
/// </summary>
public static class HvacRfProfileCodes
{
    public const string Conflict = "rf.conflict";
    public const string Failed = "rf.failed";
    public const string AccessDenied = "rf.access-denied";
    public const string Invalid = "rf.invalid";
    public const string Unconfirmed = "rf.unconfirmed";
}

public enum HvacRfPreviewReason
{
    NoWidgets,
    MappingUnknown,
    WidgetPaused,
    GuestProtection,
    InvalidPolicy,
    TemperatureDisabled,
    WrongMode,
    MissingTemperature,
    NoOccupiedSeat,
    OnThreshold,
    OffThreshold,
    BetweenThresholds,
    AlreadyDesired,
    SceneTransition,
    NoSceneButtons,
    MissingFanSignals,
    MissingSceneSignals
}

public enum HvacRfTemperatureBatchError
{
    /// <summary>
    /// None is 0 and the default, so an unset batch error reads as None.
    /// </summary>
    None,
    IncompatibleMode,
    InvalidSource,
    InvalidTemperatureRange,
    InvalidInterval,
    MissingFanSignals,
    SharedFanSignal,
    ReversedGuestAction,
    IncompatibleAutomaticButtons
}

public enum HvacStore
{
    AcSeatMapping,
    RfWidgetSeats,
    RfProfile,
    Climate
}

public enum HvacIndoorShapeKind
{
    Ladder,
    Table
}

public enum HvacIssueSeverity
{
    /// <summary>
    /// Block is 0, so a default HvacIssueSeverity is Block, not Info.
    /// </summary>
    Block,
    Warn,
    Info
}

public enum HvacIssueKind
{
    Live,
    Structural,
    Semantic
}

public enum HvacIssueOrigin
{
    Both,
    ResolvedByApply,
    IntroducedByDraft
}

public enum RfIntegratedControlOutcome
{
    /// <summary>
    /// Succeeded is 0 and therefore the default value.
    /// </summary>
    Succeeded,
    Failed,
    Skipped,
    Cancelled
}

public enum HvacApplyOutcome
{
    /// <summary>
    /// Ok is 0, so a default HvacApplyOutcome reads as Ok.
    /// </summary>
    Ok,
    Failed,
    Conflict,
    Skipped
}

public enum HvacOutdoorShapeKind
{
    Grid,
    Table
}

public static class HvacAuxRuleCodes
{
    public const string TemperatureInvalid = "aux.temperature-invalid";
    public const string TemperatureOrder = "aux.temperature-order";
    public const string SeatRangeInvalid = "aux.seat-range-invalid";
}

public enum HvacAuxPreset
{
    WhenGuests,
    WhenHot,
    WhenCold,
    FollowClimate
}

public enum HvacOutdoorCellState
{
    Covered,
    Blank,
    LegacyPartial
}

public enum HvacAuxComparison
{
    None,
    AtLeast,
    AtMost,
    Between
}
