using System.Collections.Generic;

namespace ElbeDex;

/// <summary>
/// 손님 팀방(CustomerTeamRoom) 공용 타입들.
///
/// 모든 타입은 record 다 — 구조적 동등(Equals/GetHashCode)을 그대로 쓴다.
/// </summary>
public sealed record CustomerTeamRoomRoom(
    string RoomId,
    string Name,
    int Capacity,
    string Description,
    string State,
    IReadOnlyList<string> SeatNumbers,
    int MinUsers = 0);

/// <summary>
/// 손님 팀방(CustomerTeamRoom) 대기 큐 항목. 동행석 번호는 CompanionSeats 로 보관한다.
/// </summary>
public sealed record CustomerTeamRoomEntry(
    string EntryId,
    string TargetType,
    string TargetId,
    string TargetName,
    int Rank,
    string Status,
    int PartySize,
    string Mode,
    bool Arrived,
    IReadOnlyList<string> CompanionSeats,
    int DeferCount,
    string RegisteredAtUtc,
    string CalledRoomId,
    string CancelReason,
    string Source = "",
    string EtaAtUtc = "",
    string ArrivalMethod = "",
    string CallDeadlineAtUtc = "");

/// <summary>
/// 손님 본인 팀방 상태. LoginReadyUsers 는 로그인 달성 좌석 수, MinUsers 는 사용자 최소 수,
/// GraceRemainingSeconds 는 유예 남은 초다.
/// </summary>
public sealed record CustomerTeamRoomMyRoom(
    string RoomId,
    IReadOnlyList<CustomerTeamRoomSeat> Seats,
    int LoginReadyUsers,
    int MinUsers,
    bool UnderMin,
    int GraceRemainingSeconds);
