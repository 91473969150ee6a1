#nullable enable
using System.Collections.Generic;

namespace ElbeDex;

/// <summary>일괄 Wake-on-LAN 요청 DTO입니다.</summary>
/// <param name="PcNumbers">깨울 좌석 PC 번호 목록</param>
public sealed record WakeSeatRequest(IReadOnlyList<string> PcNumbers);

/// <summary>일괄 WOL 결과 DTO입니다.</summary>
/// <param name="RequestedCount">요청 좌석 수</param>
/// <param name="SentCount">Magic packet 전송 성공 수</param>
/// <param name="Results">좌석별 처리 결과</param>
public sealed record WakeSeatResult(int RequestedCount, int SentCount, IReadOnlyList<WakeSeatTargetResult> Results);

/// <summary>단일 좌석 WOL 처리 결과 DTO입니다.</summary>
/// <param name="PcNumber">요청한 PC 번호</param>
/// <param name="Success">전송 성공 여부</param>
/// <param name="Message">성공/실패 사유</param>
/// <param name="IpAddress">IP 주소</param>
/// <param name="MacAddress">Magic packet에 사용한 MAC 주소</param>
/// <param name="MacSource">MAC 선택 근거</param>
/// <param name="PacketCount">전송 횟수</param>
public sealed record WakeSeatTargetResult(
    string PcNumber,
    bool Success,
    string Message,
    string IpAddress = "",
    string MacAddress = "",
    string MacSource = "",
    int PacketCount = 0);

/// <summary>전체 좌석현황 요청 없이 지정 공간만 조회해 입실/퇴실 감지 처리를 요청하는 DTO입니다.</summary>
/// <param name="SpaceId">prcreq11 공간 ID</param>
/// <param name="SpaceName">입력값 검증용 공간 명칭</param>
public sealed record RoomImmediateEntryRequest(string SpaceId, string SpaceName);

/// <summary>공간별 즉시 입실/퇴실 감지 결과 DTO입니다.</summary>
/// <param name="Success">처리 성공 여부</param>
/// <param name="Message">성공/실패 사유</param>
/// <param name="Seats">처리에 사용한 공간 좌석 목록</param>
public sealed record RoomImmediateEntryResult(bool Success, string Message, List<SeatLayoutSnapshot> Seats);
