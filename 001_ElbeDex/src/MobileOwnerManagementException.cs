/*
 * An exception that carries a numeric status code with its message.
 */
namespace ElbeDex;

public sealed class MobileOwnerManagementException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
