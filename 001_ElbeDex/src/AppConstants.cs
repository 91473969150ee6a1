namespace ElbeDex;

/// <summary>
/// Default PostgreSQL names; the same values PostgreSqlConnectionProfileStore falls back to when a
/// saved profile leaves them blank.
/// </summary>
public static class AppConstants
{
    public const string DefaultDatabaseName = "pccafe_platform";
    public const string DefaultPostgreSqlAdminUsername = "postgres";
    public const string DefaultPostgreSqlAppUsername = "pccafe_app";
}
