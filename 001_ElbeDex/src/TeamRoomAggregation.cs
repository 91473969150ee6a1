using System.Globalization;

namespace ElbeDex;

public static class TeamRoomAggregation
{
    /// <summary>
    /// 자동 사용종료 집행 판정의 유일한 기준.
    /// 이미 시작된 유예(UnderMinExpired) 그대로 + 룸·좌석 바인딩이 유효할 때만.
    /// state.UnderMinStartedAtUtc는 유예 과정에서 Build()가 정리+재계산해 집행 허가 증거로 삼으면 안 된다.
    /// expectedGraceStartedAtUtc가 주어지면 그 유예가 그대로인지도 확인해 별개 유예의 정산을 막는다.
    /// </summary>
    public static bool IsAutoSettleDue(
        TeamRoomSettingsSnapshot settings,
        TeamRoomSnapshot room,
        string expectedGraceStartedAtUtc = null)
    {
        // Every guard must pass; auto-settlement requires the feature on, the room active and in
        // use, and seat bindings with no seat claimed by two rooms.
        if (!settings.Enabled || !settings.AutoSettleEnabled || !room.IsActive || !room.IsUsing) return false;
        if (!TryValidateRoomSeatBindings(settings, out _)) return false;
        var minUsers = room.MinUsers > 0 ? room.MinUsers : TeamRoomDefaults.ResolveDefaultMinUsers(room.Capacity);
        // The minimum is recomputed the same way as in Build, so a room that regained headcount is
        // never settled even if its expired flag is stale.
        if (room.CurrentUsers >= minUsers || !room.UnderMinExpired) return false;
        if (string.IsNullOrWhiteSpace(room.UnderMinStartedAtUtc)) return false;
        // When an expected start time is given it must match exactly, so a settlement decided for
        // one grace period cannot run against a newer one.
        if (expectedGraceStartedAtUtc != null &&
            !string.Equals(room.UnderMinStartedAtUtc, expectedGraceStartedAtUtc, StringComparison.Ordinal))
            return false;
        return true;
    }

    /// <summary>PC 자리 식별자 통일치 — 예전엔 String.Format("{0}-{1}")로 각 호출처가 키를 따로 만들어 공백·대소문자 차이로 잠금 풀림/좌석 못 찾음이 났다.</summary>
    public static string SeatKey(string roomId, string seatToken)
    {
        // Room id is trimmed and the seat token normalised, so " R1" with "PC-05번" and "R1" with
        // "05" give the same key "R1:05".
        return (roomId ?? string.Empty).Trim() + ":" + NormalizeSeatToken(seatToken);
    }

    /// <summary>
    /// 잠금 좌석 수명 검사용 '이 PC 점유' 키. 예전엔 SeatKey로 소유자를 따지지 않아 남의 새 이용이 붙은 PC를 '내 대기'로 착각해 잠금이 안 풀렸다.
    /// </summary>
    public static string RuntimeOwnerKey(string roomId, TeamRoomLiveSeat seat)
    {
        // Adding owner and session start makes a new login on the same PC a different key, even
        // though the seat key is unchanged.
        return SeatKey(roomId, seat.SeatToken) + ":" + seat.OwnerId + ":" + seat.SessionStartedAt;
    }

    public static string NormalizeSeatToken(string seatNumber)
    {
        var seat = (seatNumber ?? string.Empty).Trim();
        // Only a leading "PC-" or "PC" followed by a digit is stripped, so a seat named "PCX" is
        // left as it is.
        if (seat.StartsWith("PC-", StringComparison.OrdinalIgnoreCase)) seat = seat[3..].Trim();
        else if (seat.StartsWith("PC", StringComparison.OrdinalIgnoreCase) && seat.Length > 2 && char.IsDigit(seat[2])) seat = seat[2..].Trim();
        // A trailing "번" is dropped, so "12번" and "12" match.
        if (seat.EndsWith("번", StringComparison.Ordinal)) seat = seat[..^1].Trim();
        return seat;
    }

    public static (List<TeamRoomSnapshot> Rooms, List<TeamRoomPoolSnapshot> Pools) Build(
        TeamRoomSettingsSnapshot settings,
        IReadOnlyList<TeamRoomQueueEntrySnapshot> queue,
        IReadOnlyList<TeamRoomLiveSeat> liveSeats,
        TeamRoomRuntimeState state,
        DateTime utcNow)
    {
        var activeQueue = queue.Where(entry => TeamRoomQueueStatuses.IsActive(entry.Status)).ToList();

        var seatByToken = new Dictionary<string, TeamRoomLiveSeat>(StringComparer.OrdinalIgnoreCase);
        foreach (var seat in liveSeats)
        {
            var token = NormalizeSeatToken(seat.SeatToken);
            // Blank tokens are skipped and the first live seat wins when two report the same
            // normalised token.
            if (token.Length == 0 || seatByToken.ContainsKey(token)) continue;
            seatByToken[token] = seat;
        }

        // A grace of zero or less falls back to 5 minutes.
        var grace = settings.GraceMinutes <= 0 ? TeamRoomDefaults.DefaultGraceMinutes : settings.GraceMinutes;
        var rooms = new List<TeamRoomSnapshot>();
        // Auto seat numbering starts at 101 and is pushed past every numeric seat already bound,
        // in room order.
        var nextAutoSeatNumber = 101;

        foreach (var configuredRoom in settings.Rooms ?? new List<TeamRoomSnapshot>())
        {
            var room = TeamRoomDefaults.NormalizeRoom(configuredRoom);
            // Legacy explicit-empty rows deliberately have no PC catch-all; auto-
            // numbering them would incorrectly attach new sessions to an active PC.
            var roomSeats = ResolveRoomSeatNumbers(room, liveSeats, ref nextAutoSeatNumber, settings.Rooms);
            // Room bindings can change while queue/runtime rows survive. Runtime
            // membership is authoritative for runtime rows, so remove now-extra
            // generations instead of double-counting them after a seat move.
            if (state.RoomSeatBindings.TryGetValue(room.RoomId, out var previousRoomSeats) &&
                !new HashSet<string>(previousRoomSeats, StringComparer.OrdinalIgnoreCase).SetEquals(roomSeats))
            {
                state.ClearRoom(room.RoomId);
            }
            state.RoomSeatBindings[room.RoomId] = roomSeats.ToList();
            state.AssignmentsByRoom.TryGetValue(room.RoomId, out var assignment);

            foreach (var reentryKey in state.ExpiredSeatReentries.Keys.Where(key => key.StartsWith(room.RoomId + ":", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                var reentry = state.ExpiredSeatReentries[reentryKey];
                var seatToken = reentryKey[(room.RoomId.Length + 1)..];
                // A re-entry record is dropped once the room is inactive, the record expired, the
                // seat left the room, the PC is back in use or waiting, or a newer assignment or
                // call came after the session ended.
                if (!room.IsActive ||
                    !TeamRoomExpiredSeatReentryPolicy.IsCurrent(reentry, utcNow) ||
                    !roomSeats.Contains(seatToken, StringComparer.OrdinalIgnoreCase) ||
                    seatByToken.TryGetValue(seatToken, out var seatReturned) && (seatReturned.IsActive || seatReturned.IsRoomLoginWaiting) ||
                    assignment != null && assignment.AssignedAtUtc > reentry.EndedAtUtc ||
                    activeQueue.Any(entry => entry.RoomId.Equals(room.RoomId, StringComparison.OrdinalIgnoreCase) &&
                        TeamRoomDefaults.ParseUtc(entry.CalledAtUtc) is { } calledAt && calledAt > reentry.EndedAtUtc))
                {
                    state.ExpiredSeatReentries.Remove(reentryKey);
                }
            }

            // Assignments older than 60 minutes are cleared; ClearAssignment also removes the
            // room's seat locks.
            if (assignment != null && utcNow - assignment.AssignedAtUtc > AssignmentTimeout)
            {
                ClearAssignment(state, room.RoomId, assignment.EntryId);
                assignment = null;
            }

            // 모든 것(예약 포함)이 정리된 방만 배정 잠금을 푼다. 예약 중인 손님을 위해 잠금은 유지된다.
            // 보완: 회수됐지만 풀린 PC로 세션이 재개되기 전 잠금 만료(5분)가 먼저 나면
            // 드랍돼 배정을 잃고 빈 룸이 프리패스에 묶이던 문제 → 직전 정리 시각을 기억해
            // 최근에 정리됐던 방은 유예까지 보류하고, 지속적으로 비어 있는 방만 푼다.
            if (assignment != null || activeQueue.Any(entry =>
                string.Equals(entry.RoomId, room.RoomId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(TeamRoomQueueStatuses.Normalize(entry.Status), "called", StringComparison.Ordinal)) ||
                roomSeats.Any(seatNo => seatByToken.TryGetValue(seatNo, out var seat) && (seat.IsActive || seat.IsRoomLoginWaiting)))
            {
                state.LastHeldAtUtc[room.RoomId] = utcNow;
            }
            else if (state.LastHeldAtUtc.TryGetValue(room.RoomId, out var releasedAt) && utcNow - releasedAt >= UnlockReleaseDelay)
            {
                state.LastHeldAtUtc.Remove(room.RoomId);
                state.UnlockDeadlineAtUtc.Remove(room.RoomId);
                state.UnlockedSeatKeys.RemoveWhere(key => key.StartsWith(room.RoomId + ":", StringComparison.OrdinalIgnoreCase));
            }

            var seats = new List<TeamRoomSeatSnapshot>();

            // 좌석 상태 판정 — 에이전트가 보낸 MemberState를 강제 사용하지 않고 직접 판정.
            //   1) 세션 활성 → using
            //   2) 잠금된 좌석 → login_wait (대기 또는 입장 예정 손님)
            //   3) 그 외 → empty (회원이 T1 로그인 자유롭게)
            //   이전 로직(손님 보유 시 login_wait)에서 손님이 사라지면 즉시 empty로 풀려
            //   T4 차단이 풀리는 문제가 있었음 → 잠금 키 기준으로 변경
            foreach (var seatNo in roomSeats)
            {
                var seatKey = SeatKey(room.RoomId, seatNo);
                // UnlockedSeatKeys holds the locked seats, despite its name; a seat in it shows
                // login_wait until a session starts.
                var seatLocked = state.UnlockedSeatKeys.Contains(seatKey);

                if (seatByToken.TryGetValue(seatNo, out var seat) && seat.IsActive)
                {
                    // Once a session is active on a locked seat the lock is consumed.
                    if (seatLocked) state.UnlockedSeatKeys.Remove(seatKey);
                    var remaining = Math.Max(0, seat.RemainingSeconds);
                    var memberName = (seat.MemberName ?? string.Empty).Trim();
                    seats.Add(new TeamRoomSeatSnapshot(seatNo, "using",
                        memberName.Length > 0 ? memberName : "이용중",
                        (seat.OwnerId ?? string.Empty).Trim(), remaining,
                        remaining > 0 ? TeamRoomDefaults.FormatRemainingTimeKorean(remaining, true) : "이용중",
                        "", "", ""));
                }
                else if (seat != null && seat.IsRoomLoginWaiting)
                {
                    var waitingName = (seat.WaitingMemberName ?? string.Empty).Trim();
                    var readyText = seat.MinimumUserCount >= 2 && seat.WaitingUserCount > 0
                        ? $"인원대기({seat.WaitingUserCount}/{seat.MinimumUserCount})"
                        : "인원대기";
                    seats.Add(new TeamRoomSeatSnapshot(seatNo, "login_wait",
                        waitingName.Length > 0 ? waitingName : "대기중",
                        (seat.OwnerId ?? string.Empty).Trim(), Math.Max(0, seat.RemainingSeconds),
                        readyText, seat.WaitRequestedAtUtc, seat.CallEntryId, seat.CallDeadlineAtUtc));
                }
                else if (seatLocked)
                {
                    // 잠금 유지 — 배정이 있으면 배정 손님과 입장 예정, 없으면 대기해제 표시
                    seats.Add(new TeamRoomSeatSnapshot(seatNo, "login_wait",
                        assignment != null ? assignment.CustomerName : string.Empty, string.Empty, 0,
                        assignment != null ? "입장 예정" : "대기해제", "", "", ""));
                }
                else
                {
                    // 잠금 풀림 → 새 회원이 T1로 로그인 가능한 상태
                    seats.Add(new TeamRoomSeatSnapshot(seatNo, "empty", string.Empty, string.Empty, 0,
                        "빈좌석", "", "", ""));
                }
            }

            var currentUsers = seats.Count(s => s.State == "using");
            var loginWaitUsers = seats.Count(s => s.State == "login_wait");
            // Locked seats with no owner id count as waiting but not as ready.
            var loginReadyUsers = currentUsers + seats.Count(s => s.State == "login_wait" && !string.IsNullOrWhiteSpace(s.MemberId));
            var isUsing = currentUsers > 0;
            // The unlock deadline is dropped once anyone is using the room or no seat is waiting.
            if (isUsing || loginWaitUsers == 0) state.UnlockDeadlineAtUtc.Remove(room.RoomId);

            // When use ends on an active room it is flagged for cleanup at that moment; TryAdd
            // keeps the first in-use time.
            if (isUsing) state.UsingSinceUtc.TryAdd(room.RoomId, utcNow);
            else if (state.UsingSinceUtc.Remove(room.RoomId) && room.IsActive)
                state.CleanupRequiredAtUtc[room.RoomId] = utcNow;

            // An assignment is complete once users reach the party size, at least 1.
            if (assignment != null && currentUsers >= Math.Max(1, assignment.PartySize))
            {
                state.AssignmentsByRoom.Remove(room.RoomId);
                assignment = null;
            }

            var minRemaining = seats
                .Where(s => s.State == "using" && s.RemainingSeconds > 0)
                .OrderBy(s => s.RemainingSeconds)
                .ThenBy(s => s.SeatNo, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            var minRemainingSeconds = minRemaining?.RemainingSeconds ?? 0;
            var minRemainingSeatNo = minRemaining?.SeatNo ?? string.Empty;
            var minimumUsers = room.MinUsers > 0
                ? room.MinUsers
                : TeamRoomDefaults.ResolveDefaultMinUsers(room.Capacity);
            var underMinRemainSeconds = 0;
            var underMinExpired = false;
            string underMinStartedAtUtc = string.Empty;
            if (settings.Enabled && room.IsActive && isUsing && currentUsers < minimumUsers)
            {
                // 좌석별 만료(TailSeconds) 대신 무인원 시작 시각 + 그레이스 방식으로 전환.
                // 마지막 슬롯(minimumUsers 인원차리)에 손님이 들어왔을 때,
                // 다른 PC가 곧 user-end로 사라지면 남은 단일 손님의 좌석만 강제만료(goDark)되던
                // 결함을 차단한다. 룸 단위로 판단하여 인원이 충족되면 즉시 유예 취소.
                // Owner key includes room, seat, owner id and session start. Stable rows
                // after seat edits and runtime seat-number renames are treated as new
                // occupancy instead of being grandfathered.
                var currentOwnerKeys = roomSeats
                    .Where(n => seatByToken.TryGetValue(n, out var s) && s.IsActive)
                    .Select(n => RuntimeOwnerKey(room.RoomId, seatByToken[n]))
                    .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // If no active session overlaps the sessions seen when the grace began, the grace,
                // extra seconds and notice flag all reset, so a room refilled by different people
                // starts a fresh countdown.
                if (state.UnderMinOwnerKeys.TryGetValue(room.RoomId, out var prevOwnerKeys) && !currentOwnerKeys.Intersect(prevOwnerKeys, StringComparer.OrdinalIgnoreCase).Any())
                {
                    // 룸의 이용 세션 중 단 하나도 겹치지 않으면 새로운 무인원 진단으로 재시작.
                    state.UnderMinStartedAtUtc.Remove(room.RoomId);
                    state.ExtraGraceSeconds.Remove(room.RoomId);
                    state.UnderMinNoticeSentFor.Remove(room.RoomId);
                }
                if (!state.UnderMinStartedAtUtc.TryGetValue(room.RoomId, out var prevStarted))
                {
                    prevStarted = utcNow;
                    state.UnderMinStartedAtUtc[room.RoomId] = prevStarted;
                }
                // Grace minutes are clamped to 1..60 before conversion; with the default 5 minutes
                // and 30 extra seconds, 200 elapsed seconds leave 300 + 30 - 200 = 130.
                var graceSeconds = Math.Clamp(grace, 1, 60) * 60;
                state.UnderMinOwnerKeys[room.RoomId] = currentOwnerKeys;
                var extra = state.ExtraGraceSeconds.TryGetValue(room.RoomId, out var extraSeconds) ? extraSeconds : 0;
                var elapsed = Math.Max(0, (int)Math.Floor((utcNow - prevStarted).TotalSeconds));
                underMinRemainSeconds = Math.Max(0, graceSeconds + extra - elapsed);
                // Expiry is only reported once remaining time reaches zero; IsAutoSettleDue reads
                // this flag rather than the stored start time.
                underMinExpired = underMinRemainSeconds == 0;
                underMinStartedAtUtc = prevStarted.ToString("O", CultureInfo.InvariantCulture);
            }
            else
            {
                // Any room not under its minimum, or not in use, drops all grace state so a later
                // shortfall restarts from zero.
                state.UnderMinStartedAtUtc.Remove(room.RoomId);
                state.ExtraGraceSeconds.Remove(room.RoomId);
                state.UnderMinOwnerKeys.Remove(room.RoomId);
                state.UnderMinNoticeSentFor.Remove(room.RoomId);
            }

            var waitingForRoom = activeQueue.Count(entry => entry.Status == "waiting" && DranedorTeamRoomRules.Matches(entry, room));
            var hasCalledEntry = activeQueue.Any(entry => string.Equals(entry.RoomId, room.RoomId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(TeamRoomQueueStatuses.Normalize(entry.Status), "called", StringComparison.Ordinal));
            var members = room.Description;
            if (string.IsNullOrWhiteSpace(members) && roomSeats.Count > 0)
            {
                members = roomSeats.Count == 1
                    ? roomSeats[0] + "번 (1좌석)"
                    : $"{roomSeats[0]}~{roomSeats[^1]}번 ({roomSeats.Count}좌석)";
            }

            rooms.Add(room with
            {
                MinUsers = minimumUsers,
                GraceMinutes = grace,
                MinOverride = false,
                SeatNumbers = roomSeats,
                HasExplicitSeatBindings = true,
                Description = members,
                WaitingCount = waitingForRoom,
                CurrentUsers = currentUsers,
                LoginWaitUsers = loginWaitUsers,
                LoginReadyUsers = loginReadyUsers,
                IsUsing = isUsing,
                MinRemainingSeconds = minRemainingSeconds,
                MinRemainingSeatNo = minRemainingSeatNo,
                UnderMinRemainSeconds = underMinRemainSeconds,
                Seats = seats,
                UnderMinStartedAtUtc = underMinStartedAtUtc,
                UnderMinExpired = underMinExpired,
                HasCalledEntry = hasCalledEntry,
                AssignedEntryId = assignment?.EntryId ?? string.Empty,
                AssignedCustomerName = assignment?.CustomerName ?? string.Empty,
                AssignedPartySize = assignment?.PartySize ?? 0,
                UnlockDeadlineAtUtc = state.UnlockDeadlineAtUtc.TryGetValue(room.RoomId, out var unlockDeadline) ? unlockDeadline.ToString("O", CultureInfo.InvariantCulture) : string.Empty,
                CleanupRequired = state.CleanupRequiredAtUtc.ContainsKey(room.RoomId),
                CleanupSinceUtc = state.CleanupRequiredAtUtc.TryGetValue(room.RoomId, out var cleanupSince) ? cleanupSince.ToString("O", CultureInfo.InvariantCulture) : string.Empty
            });
        }

        // Pools for 4 and 5 seats always exist, even without rooms of that size.
        var capacities = new[] { 4, 5 }
            .Concat(rooms.Where(r => r.IsActive && r.SeatNumbers is { Count: > 0 }).Select(r => r.Capacity))
            .Distinct()
            .OrderBy(cap => cap)
            .ToList();

        var pools = new List<TeamRoomPoolSnapshot>();
        foreach (var capacity in capacities)
        {
            var ids = TeamRoomPoolIds.ForCapacity(capacity);
            var roomsOfCap = rooms.Where(r => r.IsActive && r.SeatNumbers is { Count: > 0 } && r.Capacity == capacity).ToList();
            var totalRooms = roomsOfCap.Count;
            var freeRooms = roomsOfCap.Count(IsFreeRoom);
            // This counts rooms neither in use nor free, that is rooms held by a call, waiting
            // seats or an assignment.
            var usingRooms = roomsOfCap.Count(r => !r.IsUsing && !IsFreeRoom(r));
            var waitingForPool = activeQueue.Count(entry => entry.Status == "waiting" &&
                DranedorTeamRoomRules.CompetesForCapacity(entry, capacity, roomsOfCap));
            var nextFreeSeconds = 0;
            var nextFreeRoomName = string.Empty;
            var nextFreeRoomSeats = string.Empty;
            // The soonest-free hint is only given when no room of this size is free.
            if (freeRooms == 0 && roomsOfCap.Count > 0)
            {
                var soonest = roomsOfCap
                    .Where(r => r.IsUsing && r.MinRemainingSeconds > 0)
                    .OrderBy(r => r.MinRemainingSeconds)
                    .FirstOrDefault();
                if (soonest != null)
                {
                    nextFreeSeconds = soonest.MinRemainingSeconds;
                    nextFreeRoomName = soonest.Name;
                    nextFreeRoomSeats = soonest.MinRemainingSeatNo;
                }
            }

            pools.Add(new TeamRoomPoolSnapshot(
                ids,
                $"{capacity}인실 빠른 배정 통합 대기",
                capacity,
                totalRooms,
                freeRooms,
                waitingForPool,
                nextFreeSeconds,
                nextFreeRoomName,
                nextFreeRoomSeats,
                usingRooms,
                roomsOfCap.Count == 0
                    ? TeamRoomDefaults.ResolveDefaultMinUsers(capacity)
                    : roomsOfCap.Min(r => r.MinUsers > 0 ? r.MinUsers : TeamRoomDefaults.ResolveDefaultMinUsers(r.Capacity))));
        }

        return (rooms, pools);
    }

    public static readonly TimeSpan AssignmentTimeout = TimeSpan.FromMinutes(60);
    // 최근 정리된 방의 배정 잠금은 60초 대신 3분 — PC 재개→세션 시작 직전 공백(로그인 레이스/재부팅)
    // 동안 잠금이 사라져 배정을 잃던 문제 방지. 3분 이상 보유(배정/대기줄/활성 좌석)가 없을 때만 풀림.
    public static readonly TimeSpan UnlockReleaseDelay = TimeSpan.FromMinutes(3);


    public static bool IsFreeRoom(TeamRoomSnapshot room)
    {
        return !room.IsUsing
            && room.SeatNumbers is not { Count: 0 }
            && !room.HasCalledEntry
            && room.LoginWaitUsers == 0
            && string.IsNullOrWhiteSpace(room.AssignedEntryId);
    }

    public static bool UsesLegacySeatGroup(TeamRoomSnapshot room)
    {
        // Only rows which deliberately carry a 0-byte SEAT_NOS array should have
        // their runtime seat group hidden. An editor NULL or invalid numeric list
        // still uses the complete legacy TEAM_ROOM_GROUP compatibility path.
        return !room.HasExplicitSeatBindings && room.SeatNumbers is not { Count: > 0 };
    }

    public static bool HasExplicitlyEmptySeatBindings(TeamRoomSnapshot room)
    {
        return room.HasExplicitSeatBindings && room.SeatNumbers is not { Count: > 0 };
    }

    public static List<string> ResolveRoomSeatNumbers(
        TeamRoomSnapshot room,
        IReadOnlyList<TeamRoomLiveSeat> liveSeats,
        ref int nextAutoSeatNumber,
        IReadOnlyList<TeamRoomSnapshot> configuredRooms = null)
    {
        var seats = (room.SeatNumbers ?? new List<string>()).ToList();
        if (UsesLegacySeatGroup(room))
        {
            // Seats bound to any configured room are excluded, so a legacy group never takes a
            // seat another room claims.
            var explicitlyBoundSeats = new HashSet<string>(
                (configuredRooms ?? Array.Empty<TeamRoomSnapshot>())
                    .SelectMany(r => r.SeatNumbers ?? new List<string>())
                    .Select(NormalizeSeatToken),
                StringComparer.OrdinalIgnoreCase);

            // Keep the historical dranedor behavior available only for rows that are
            // truly unbound. An empty SEAT_NOS array is an explicit opt-out and must
            // therefore not auto-catch every seat with the same room-group string.
            seats = liveSeats
                .Where(seat => string.Equals(seat.TeamRoomGroupName, room.Name, StringComparison.OrdinalIgnoreCase))
                .Select(seat => NormalizeSeatToken(seat.SeatToken))
                .Where(token => token.Length > 0 && !explicitlyBoundSeats.Contains(token))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        foreach (var seat in seats)
        {
            // Non-numeric seat tokens do not move the auto-number counter.
            if (int.TryParse(seat, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seatNumber) &&
                seatNumber >= nextAutoSeatNumber)
            {
                nextAutoSeatNumber = seatNumber + 1;
            }
        }

        return seats;
    }

    public static bool TryValidateRoomSeatBindings(
        TeamRoomSettingsSnapshot settings,
        out string error)
    {
        var seatOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var room in settings.Rooms ?? new List<TeamRoomSnapshot>())
        {
            var seats = (room.SeatNumbers ?? new List<string>())
                .Select(NormalizeSeatToken)
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var seat in seats)
            {
                // Returns on the first seat bound to two rooms, naming both rooms in the error.
                if (seatOwners.TryGetValue(seat, out var existingOwner))
                {
                    error = $"{seat}번 좌석이 '{existingOwner}' 룸과 '{room.Name}' 룸에 중복 지정되어 있습니다.";
                    return false;
                }
                seatOwners.Add(seat, room.Name);
            }
        }
        error = string.Empty;
        return true;
    }


    /// <summary>배정 확정: 이전 재입장 기록을 정리하고 배정 인원수만큼 이용 중이 아닌 좌석을 잠근다.</summary>
    public static void ApplyAssignment(
        TeamRoomRuntimeState state,
        TeamRoomSnapshot enrichedRoom,
        TeamRoomQueueEntrySnapshot entry,
        DateTime utcNow)
    {
        // 통합 룸 - 배정된 인원수만큼만 잠금해서 나머지 좌석은 일반 회원이 자유롭게
        // 들어올 수 있게 둔다. 예전에는 그룹 전체를 잠가 예약 2명짜리 통합 룸에 T3가
        // 들어와도 잠금돼 있어 막혔다. 잠금 좌석 목록의 첫 N좌석만 배정 손님에게 배정한다.
        state.ClearExpiredSeatReentries(enrichedRoom.RoomId); // 새 배정이 이전 이름표와 충돌하지 않게 정리
        // Party size falls back to capacity when unset and is clamped to 1..capacity; a capacity
        // of 0 still gives 1.
        var partySize = Math.Clamp(entry.PartySize > 0 ? entry.PartySize : enrichedRoom.Capacity, 1, Math.Max(1, enrichedRoom.Capacity));
        state.AssignmentsByRoom[enrichedRoom.RoomId] = new TeamRoomAssignment(entry.EntryId, entry.CustomerName, partySize, utcNow);
        var reserved = 0;
        foreach (var seat in enrichedRoom.Seats ?? new List<TeamRoomSeatSnapshot>())
        {
            if (reserved >= partySize) break;
            // Seats in use are skipped, so fewer seats than the party size may be locked when the
            // room has few free seats.
            if (seat.State == "using") continue; // 이미 이용 중인 좌석은 잠금 대상에서 제외
            state.UnlockedSeatKeys.Add(SeatKey(enrichedRoom.RoomId, seat.SeatNo));
            reserved++;
        }
    }

    /// <summary>배정 정리: entry id가 현재 배정과 일치할 때만 배정, 해제 기한, 룸의 잠금 좌석을 모두 지운다.</summary>
    public static void ClearAssignment(TeamRoomRuntimeState state, string roomId, string entryId)
    {
        // Does nothing unless the given entry is the room's current assignment, so an old entry
        // cannot clear a newer one.
        if (!state.AssignmentsByRoom.TryGetValue(roomId, out var assignment) ||
            !string.Equals(assignment.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        state.AssignmentsByRoom.Remove(roomId);
        state.UnlockDeadlineAtUtc.Remove(roomId);
        state.UnlockedSeatKeys.RemoveWhere(key => key.StartsWith(roomId + ":", StringComparison.OrdinalIgnoreCase));
    }

    public static List<TeamRoomQueueEntrySnapshot> OrderActive(IEnumerable<TeamRoomQueueEntrySnapshot> entries)
    {
        return entries
            .Where(entry => TeamRoomQueueStatuses.IsActive(entry.Status))
            .OrderBy(entry => TeamRoomDefaults.ParseUtc(entry.RegisteredAtUtc) ?? DateTime.MaxValue)
            .ThenBy(entry => entry.EntryId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>미룸: 같은 대기열에서 현재 항목과 다음 대기 항목만 순서 교환. 나머지 순서는 보존하는 단순 swap(기존 3슬롯 회전은 멀리 밀리던 문제).</summary>
    public static bool TryDefer(List<TeamRoomQueueEntrySnapshot> queue, string entryId, DateTime utcNow, out string swappedWithEntryId, IReadOnlyList<TeamRoomSnapshot> rooms = null)
    {
        swappedWithEntryId = string.Empty;
        var index = queue.FindIndex(entry => string.Equals(entry.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return false;
        var mine = queue[index];
        // Only waiting entries sharing a queue with this one are ranked, plus this entry itself
        // whatever its status, so "next" is the following waiting party in the same pool.
        var ordered = OrderActive(queue.Where(entry =>
            DranedorTeamRoomRules.SharesQueue(mine, entry, rooms) &&
            (entry.Status == "waiting" || entry.EntryId.Equals(mine.EntryId, StringComparison.OrdinalIgnoreCase))));
        var orderedIndex = ordered.FindIndex(entry => string.Equals(entry.EntryId, mine.EntryId, StringComparison.OrdinalIgnoreCase));
        // Returns false when the entry is not active or is already last in its queue, since there
        // is no one to swap with.
        if (orderedIndex < 0 || orderedIndex + 1 >= ordered.Count) return false;
        var next = ordered[orderedIndex + 1];
        // The neighbour must exist in the caller's list, because its RegisteredAtUtc is rewritten
        // there by index below.
        if (queue.FindIndex(entry => string.Equals(entry.EntryId, next.EntryId, StringComparison.OrdinalIgnoreCase)) < 0) return false;
        // Deferring resets the entry to waiting and clears its call, so a called entry goes back
        // into line behind its neighbour and DeferCount records how often it was pushed.
        queue[index] = mine with { Status = "waiting", CalledAtUtc = string.Empty, CanceledBy = string.Empty, DeferCount = mine.DeferCount + 1 };

        var swappedOrder = OrderActive(queue);
        var minePosition = swappedOrder.FindIndex(entry => entry.EntryId.Equals(mine.EntryId, StringComparison.OrdinalIgnoreCase));
        var nextPosition = swappedOrder.FindIndex(entry => entry.EntryId.Equals(next.EntryId, StringComparison.OrdinalIgnoreCase));
        // Timings are taken in sorted order before the swap, so after the swap each position keeps
        // its old slot time and the two entries trade times while everyone else keeps theirs.
        var timings = swappedOrder.Select(entry => TeamRoomDefaults.ParseUtc(entry.RegisteredAtUtc) ?? utcNow).ToArray();
        (swappedOrder[minePosition], swappedOrder[nextPosition]) = (swappedOrder[nextPosition], swappedOrder[minePosition]);

        // Legacy peers can carry identical timestamps. Persist a strict monotonic
        // tie-breaker so deferring back and forth cannot leave entries tied again.
        var floor = DateTime.MinValue;
        // The ceiling leaves one tick per entry below DateTime.MaxValue, so raising each timestamp
        // by one tick never overflows; for three entries the ceiling is MaxValue minus 3 ticks.
        var ceiling = DateTime.SpecifyKind(DateTime.MaxValue.AddTicks(-swappedOrder.Count), DateTimeKind.Utc);
        for (var position = 0; position < swappedOrder.Count; position++)
        {
            var timestamp = timings[position] > ceiling ? ceiling : timings[position];
            // Timestamps are forced strictly increasing: if two entries both parse to the same
            // instant, the second is written one tick after the first, so a later OrderActive
            // cannot tie them again.
            if (timestamp <= floor) timestamp = floor.AddTicks(1);
            var queuePosition = queue.FindIndex(entry => entry.EntryId.Equals(swappedOrder[position].EntryId, StringComparison.OrdinalIgnoreCase));
            queue[queuePosition] = queue[queuePosition] with { RegisteredAtUtc = timestamp.ToString("O", CultureInfo.InvariantCulture) };
            floor = timestamp;
        }
        swappedWithEntryId = next.EntryId;
        return true;
    }

    public static string FormatUnderMinNotice(TeamRoomSettingsSnapshot settings, TeamRoomSnapshot room, int graceMinutes)
    {
        var template = TeamRoomDefaults.ResolveUnderMinTemplate(settings.TtsTemplate, settings.AutoSettleEnabled);
        // 만료 후에는 유예 시간 안내가 사실과 다르므로 해당 문구 토큰을 제거한다.
        if (room.UnderMinExpired && string.Equals(template, "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중입니다. {유예시간}분 안에 인원을 채우거나 카운터로 문의해 주세요.", StringComparison.Ordinal))
            template = "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중입니다. 카운터로 문의해 주세요.";
        return FormatNoticeTemplate(template, room, graceMinutes);
    }

    public static string FormatNoticeTemplate(
        string template,
        TeamRoomSnapshot room,
        int graceMinutes)
    {
        var text = string.IsNullOrWhiteSpace(template)
            ? "안내 말씀드립니다. {룸이름}은 최소 {최소인원}인 이상 이용 좌석입니다. 현재 {현재인원}명이 이용 중으로, {유예시간}분 후 자동 사용종료 및 정산됩니다. 카운터로 문의해 주세요."
            : template;
        // Both {유예시간} and {유예분} are replaced with the grace minutes.
        return text
            .Replace("{룸이름}", room.Name, StringComparison.Ordinal)
            .Replace("{최소인원}", room.MinUsers.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{현재인원}", room.CurrentUsers.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{유예시간}", graceMinutes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
            .Replace("{유예분}", graceMinutes.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }
}
