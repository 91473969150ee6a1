namespace ElbeDex;

/// <summary>
/// The server refused an RF send because a guest controlled the fan by hand; automation waits
/// until RetryAfterUtc.
/// </summary>
public sealed class RfGuestSeatAutomationProtectedException : InvalidOperationException
{
    public RfGuestSeatAutomationProtectedException(string message, DateTime retryAfterUtc)
        : base(message)
    {
        RetryAfterUtc = retryAfterUtc;
    }

    public DateTime RetryAfterUtc { get; }
}
