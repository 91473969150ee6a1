/*
 * Records that nest per-command outcomes inside per-profile results inside one overall run result.
 * Each tally property is recomputed from Profiles on every read, and nothing is cached. Command
 * tallies look inside every profile's command list, while profile tallies read only each profile's
 * own Outcome, so the two kinds of count are independent.
 */
namespace ElbeDex;

public sealed record RfIntegratedControlCommandResult(
    RfIntegratedControlCommand Command,
    RfIntegratedControlOutcome Outcome,
    string Message);

public sealed record RfIntegratedControlProfileResult(
    string ProfileId,
    string ProfileName,
    RfIntegratedControlOutcome Outcome,
    IReadOnlyList<RfIntegratedControlCommandResult> Commands,
    string Message);

public sealed record RfIntegratedControlResult(
    IReadOnlyList<RfIntegratedControlProfileResult> Profiles,
    bool WasCancelled,
    bool WasStoppedByGuard,
    string Message)
{
    public int SucceededCount => CountCommands(RfIntegratedControlOutcome.Succeeded);
    public int FailedCount => CountCommands(RfIntegratedControlOutcome.Failed);
    public int SkippedCount => CountCommands(RfIntegratedControlOutcome.Skipped);
    public int CancelledCount => CountCommands(RfIntegratedControlOutcome.Cancelled);
    public int SucceededProfileCount => CountProfiles(RfIntegratedControlOutcome.Succeeded);
    public int FailedProfileCount => CountProfiles(RfIntegratedControlOutcome.Failed);
    public int SkippedProfileCount => CountProfiles(RfIntegratedControlOutcome.Skipped);
    public int CancelledProfileCount => CountProfiles(RfIntegratedControlOutcome.Cancelled);

    /// <summary>
    /// Sums matching commands across all profiles, so profiles with 3 and 2 succeeded commands give
    /// SucceededCount 5, and an empty Profiles list gives 0.
    /// </summary>
    private int CountCommands(RfIntegratedControlOutcome outcome)
    {
        return Profiles.Sum(profile =>
            profile.Commands.Count(command => command.Outcome == outcome));
    }

    /// <summary>
    /// Reads only each profile's Outcome and does not derive it from that profile's commands.
    /// </summary>
    private int CountProfiles(RfIntegratedControlOutcome outcome)
    {
        return Profiles.Count(profile => profile.Outcome == outcome);
    }
}
