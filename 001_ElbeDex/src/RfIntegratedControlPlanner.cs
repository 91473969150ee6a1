/*
 * Defines the action names shared by the RF screens and the records that describe a control plan.
 * Each profile has its own command list, and the plan groups these lists under one action, with
 * readiness and counts derived from them.
 */
namespace ElbeDex;

/// <summary>
/// Shared command vocabulary for all RF screens.
/// </summary>
public static class RfIntegratedControlActions
{
    public const string FanOn = "fan-on";
    public const string FanOff = "fan-off";
    public const string LightOn = "light-on";
    public const string LightOff = "light-off";
    public const string PowerOn = "power-on";
    public const string PowerOff = "power-off";
    public const string Batch = "batch";

    /// <summary>
    /// Unknown actions get a generic RF control label instead of throwing.
    /// </summary>
    public static string GetDisplayName(string action) => action switch
    {
        FanOn => "팬 켜기",
        FanOff => "팬 끄기",
        LightOn => "조명 켜기",
        LightOff => "조명 끄기",
        PowerOn => "전원 켜기",
        PowerOff => "전원 끄기",
        Batch => "일괄 번호 실행",
        _ => "RF 제어",
    };
}

/// <summary>
/// A single command belonging to one selected remote profile.
/// </summary>
public sealed record RfIntegratedControlCommand(
    string ProfileId,
    string ProfileName,
    string BoardId,
    string ButtonId,
    string ButtonLabel,
    string SignalId,
    int Order,
    int BatchControlNumber);

public sealed record RfIntegratedControlProfilePlan(
    string ProfileId,
    string ProfileName,
    string BoardId,
    IReadOnlyList<RfIntegratedControlCommand> Commands,
    string SkipReason)
{
    /// <summary>
    /// A profile is ready only when it has at least one command and no skip reason; a
    /// whitespace-only skip reason counts as none.
    /// </summary>
    public bool IsReady => Commands.Count > 0 && string.IsNullOrWhiteSpace(SkipReason);
}

public sealed record RfIntegratedControlPlan(
    string Action,
    int BatchControlNumber,
    IReadOnlyList<RfIntegratedControlProfilePlan> Profiles)
{
    public int SelectedProfileCount => Profiles.Count;
    /// <summary>
    /// Counts commands across all profiles, including ones that are not ready; for example,
    /// profiles with 2, 0 and 3 commands give 5.
    /// </summary>
    public int TotalCommandCount => Profiles.Sum(static profile => profile.Commands.Count);
}
