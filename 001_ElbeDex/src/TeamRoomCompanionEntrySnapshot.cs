namespace ElbeDex;

/// <summary>客户端陪考入口快照。</summary>
public sealed record TeamRoomCompanionEntrySnapshot(
    string TicketNo,
    string Status,
    string RoomName,
    string MaskedRepresentativeId);
