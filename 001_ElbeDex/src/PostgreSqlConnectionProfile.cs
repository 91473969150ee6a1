/*
 * Holds the settings of a local PostgreSQL installation and service and derives from them the
 * paths of its command-line tools and the Npgsql connection strings for the app and admin
 * accounts.
 */
using Npgsql;

namespace ElbeDex;

public sealed class PostgreSqlConnectionProfile
{
    public int MajorVersion { get; set; }
    public string InstallPackageId { get; set; } = string.Empty;
    public string InstallRoot { get; set; } = string.Empty;
    public string DataDirectory { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string DatabaseName { get; set; } = AppConstants.DefaultDatabaseName;
    public string AdminUsername { get; set; } = AppConstants.DefaultPostgreSqlAdminUsername;
    public string AdminPassword { get; set; } = string.Empty;
    public string AppUsername { get; set; } = AppConstants.DefaultPostgreSqlAppUsername;
    public string AppPassword { get; set; } = string.Empty;
    public string ServicePassword { get; set; } = string.Empty;
    /// <summary>
    /// Tool paths hang off InstallRoot; while it is empty they are relative, such as
    /// "bin\psql.exe".
    /// </summary>
    public string BinDirectory => Path.Combine(InstallRoot, "bin");
    public string PgDumpPath => Path.Combine(BinDirectory, "pg_dump.exe");
    public string PgIsReadyPath => Path.Combine(BinDirectory, "pg_isready.exe");
    public string PsqlPath => Path.Combine(BinDirectory, "psql.exe");
    /// <summary>
    /// Built fresh on every read, with SSL disabled, a 5-second connect timeout and a 15-second
    /// command timeout.
    /// </summary>
    public string AppConnectionString => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Database = DatabaseName,
        Username = AppUsername,
        Password = AppPassword,
        SslMode = SslMode.Disable,
        Timeout = 5,
        CommandTimeout = 15
    }.ConnectionString;

    /// <summary>
    /// Defaults to the "postgres" database, so admin work can connect before the app database
    /// exists.
    /// </summary>
    public string AdminConnectionString(string database = "postgres") => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Database = database,
        Username = AdminUsername,
        Password = AdminPassword,
        SslMode = SslMode.Disable,
        Timeout = 5,
        CommandTimeout = 15
    }.ConnectionString;

    /// <summary>
    /// Host, port and database only, with no username or password, so it can be shown or logged.
    /// </summary>
    public string DisplayTarget => $"{Host}:{Port}/{DatabaseName}";
}
