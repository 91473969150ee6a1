/*
 * Immutable record of one message sent for a PC; its optional fields default to empty or false.
 */
namespace ElbeDex;

public sealed record PcMessageSnapshot(
    string MessageId,
    string PcNumber,
    string SenderKind,
    string SenderName,
    string Body,
    string SentAtUtc,
    string MemberId = "",
    string MemberName = "",
    string BroadcastId = "",
    string MacroName = "",
    bool MacroEdited = false,
    string AutoKind = "")
{
    /// <summary>
    /// This can be set only in an object initializer, and it stays null if left unset.
    /// </summary>
    public IReadOnlyList<RewardGrantChatProductSnapshot> RewardProducts { get; init; }
}
