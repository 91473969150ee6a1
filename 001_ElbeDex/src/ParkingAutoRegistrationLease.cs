/*
 * Wraps one Npgsql connection tied to a registration ID: callers use Connection, probe it with
 * EnsureHeld, and release it with Dispose, after which Connection throws.
 */
using Npgsql;

namespace ElbeDex;

/// <summary>주차 자동등록 대기열 전용 DB 연결을 감싼다.</summary>
public sealed class ParkingAutoRegistrationLease : IDisposable
{
    private NpgsqlConnection? _connection;

    internal ParkingAutoRegistrationLease(string registrationId, NpgsqlConnection connection)
    {
        RegistrationId = registrationId;
        _connection = connection;
    }

    public string RegistrationId { get; }

    internal NpgsqlConnection Connection =>
        _connection ?? throw new ObjectDisposedException(nameof(ParkingAutoRegistrationLease));

    /// <summary>
    /// Runs a trivial query so a dropped or disposed connection surfaces as an exception here.
    /// </summary>
    public void EnsureHeld()
    {
        using var command = Connection.CreateCommand();
        command.CommandText = "SELECT 1;";
        command.ExecuteScalar();
    }

    public void Dispose()
    {
        // The atomic swap ensures repeated or concurrent Dispose calls close the connection only
        // once.
        Interlocked.Exchange(ref _connection, null)?.Dispose();
    }
}

/// <summary>주차 자동등록 대기열이 lease를 확보하지 못했을 때 발생한다.</summary>
public sealed class ParkingAutoRegistrationConflictException : InvalidOperationException
{
    public ParkingAutoRegistrationConflictException(string message) : base(message)
    {
    }
}
