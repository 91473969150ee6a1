using System.Net.Sockets;
using Npgsql;

namespace ElbeDex;

public sealed partial class ElbeDexStore
{
    /// <summary>
    /// Opens a connection with the app account of the connection profile. The caller owns and
    /// disposes it.
    /// </summary>
    private NpgsqlConnection OpenConnection()
    {
        ThrowIfConnectionRetrySuppressed();
        var connection = new NpgsqlConnection(_profile.AppConnectionString);
        try
        {
            connection.Open();
            ClearConnectionFailure();
            return connection;
        }
        catch (Exception ex)
        {
            connection.Dispose();
            MarkConnectionFailure(ex);
            throw;
        }
    }

    private void ThrowIfConnectionRetrySuppressed()
    {
        lock (_connectionFailureSync)
        {
            if (DateTime.UtcNow < _connectionRetryAfterUtc)
            {
                throw new InvalidOperationException(
                    "PostgreSQL 서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요.",
                    _lastConnectionFailure);
            }
        }
    }

    private void ClearConnectionFailure()
    {
        lock (_connectionFailureSync)
        {
            _lastConnectionFailure = null;
            _connectionRetryAfterUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// After the server could not be reached, opens fail at once for ConnectionFailureRetryDelay
    /// instead of each waiting out the connect timeout. Only failures to reach the server start the
    /// pause; an error the server itself
    /// returned (PostgresException) means it is reachable.
    /// </summary>
    private void MarkConnectionFailure(Exception exception)
    {
        var unreachable = exception switch
        {
            PostgresException => false,
            NpgsqlException or SocketException or TimeoutException => true,
            _ => false
        };
        if (!unreachable)
        {
            return;
        }

        lock (_connectionFailureSync)
        {
            _lastConnectionFailure = exception;
            _connectionRetryAfterUtc = DateTime.UtcNow.Add(ConnectionFailureRetryDelay);
        }
    }
}
