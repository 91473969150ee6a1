/*
 * Immutable record holding a grade's integer rank, display name and icon key.
 */
namespace ElbeDex;

public sealed record CustomerRewardGradeIdentity(
    int Rank,
    string Name,
    string IconKey);
