/*
 * Enum of nine work kinds; GameLedgerRead is 0 and the default.
 */
namespace ElbeDex;

public enum MeasuredWork
{
    GameLedgerRead,
    GameCommit,
    LeagueLoad,
    ValorantLoad,
    PubgLoad,
    GameEvaluation,
    RewardObserver,
    MemberView,
    DetailRetention
}
