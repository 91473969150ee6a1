namespace ElbeDex;

/// <summary>
/// A migrated reward mileage record could not be proven against the server's current settings.
/// </summary>
public sealed class RewardMigrationProofException(string message) : InvalidOperationException(message);
