/*
 * Immutable record pairing an integer amount with its first expiry time, kept as text.
 */
namespace ElbeDex;

public sealed record CustomerRewardExpiring(
    int Amount,
    string FirstExpiresAtUtc);
