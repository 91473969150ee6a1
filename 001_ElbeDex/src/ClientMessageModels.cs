/*
 * Fixes the type strings for PC messaging and the two sender kinds, whose values counter and
 * client repeat those of OperationLogSources.
 */
namespace ElbeDex;

public static class PcMessageRealtimeTypes
{
    public const string Snapshot = "snapshot";
    public const string SendMessage = "send-message";
    public const string MessageAdded = "message-added";
    public const string MessagesCleared = "messages-cleared";
    public const string Error = "error";
}

public static class PcMessageSenderKinds
{
    public const string Counter = "counter";
    public const string Client = "client";
}
