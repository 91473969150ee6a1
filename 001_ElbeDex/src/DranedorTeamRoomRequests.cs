/*
 * Request records for team room quoting, reservation, member and phone calls. A target is a type
 * and an id. Reservations carry a client request id and default to the "phone" channel, no
 * companion seats, and payment not skipped.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;

namespace ElbeDex;

public sealed record DranedorTeamRoomTarget(string Type, string Id);
public sealed record DranedorTeamRoomQuoteRequest(DranedorTeamRoomTarget Target, int PartySize,
    int Hours = 0, string Via = "", string Phone = "");
public sealed record DranedorTeamRoomReservationRequest(string ClientRequestId,
    DranedorTeamRoomTarget Target, int PartySize, int Hours = 0, string Via = "phone",
    string MemberId = "", List<string>? CompanionSeats = null, string Phone = "",
    bool SkipPayment = false);
public sealed record DranedorTeamRoomMemberRequest(string MemberId);
public sealed record DranedorTeamRoomPhoneRequest(string Phone);
