/*
 * Builds the customer app's view of the team-room waiting queue and tidies that queue in place. An
 * entry belongs to a user by member id, or by a verified phone for walk-in entries made at the
 * counter or a tablet. RefreshArrivals marks remote entries as arrived once their owner holds a
 * seat. CancelAbsentRemoteHeads cancels remote entries that are at the head of the queue while a
 * fitting room is vacant but whose owner is not on site. Project turns settings, rooms, pools,
 * queue and seats into the app state for one owner, reusing IsMine and IsOnSite.
 */
namespace ElbeDex;

/// <summary>고객 앱 단체룸 대기열을 만드는 순수한 조회·정리 규칙.</summary>
public static class CustomerTeamRoomRules
{
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`, so a walk-in matches when its PC number is blank, or
    /// when it came from the counter with the counter marker as its PC number. Its source must also
    /// be counter or tablet. verifiedPhone is compared raw with the normalized entry phone, so it
    /// must already be in normalized form.
    /// </summary>
    public static bool IsMine(TeamRoomQueueEntrySnapshot entry, string owner, string verifiedPhone = "")
        => entry.MemberId.Equals(owner, StringComparison.OrdinalIgnoreCase) ||
           (verifiedPhone.Length > 0 && entry.MemberId.StartsWith("WALKIN-", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(entry.PcNumber) || entry.Source == "counter" && entry.PcNumber.Trim() == "카운터")
            && entry.Source is "counter" or "tablet"
            && TeamRoomSmsPolicy.NormalizePhone(entry.PhoneNumber) == verifiedPhone);

    /// <summary>
    /// An entry counts as on site if its arrival time parses or its member owns an active seat.
    /// </summary>
    public static bool IsOnSite(TeamRoomQueueEntrySnapshot entry, IReadOnlySet<string> activeOwners)
        => TeamRoomDefaults.ParseUtc(entry.ArrivedAtUtc) is not null || activeOwners.Contains(entry.MemberId);

    /// <summary>
    /// Entries that are not remote can always be assigned; remote ones need on-site presence first.
    /// </summary>
    public static bool CanAssign(TeamRoomQueueEntrySnapshot entry, IReadOnlySet<string> activeOwners)
        => !entry.IsRemote || IsOnSite(entry, activeOwners);

    /// <summary>자리에 로그인했거나 로그인 대기 중인 원격 예약자는 수동 단말 도착 없이 원격호출 대상이 된다.</summary>
    public static bool RefreshArrivals(List<TeamRoomQueueEntrySnapshot> queue, IReadOnlyList<TeamRoomLiveSeat> seats, DateTime nowUtc)
    {
        var changed = false;
        for (var i = 0; i < queue.Count; i++)
        {
            var entry = queue[i];
            // Only active remote entries with no arrival stamp yet are candidates, so an existing
            // arrival is never overwritten.
            if (!entry.IsRemote || !TeamRoomQueueStatuses.IsActive(entry.Status) ||
                !string.IsNullOrWhiteSpace(entry.ArrivedAtUtc))
            {
                continue;
            }

            // The first seat that is in use or waiting for login under the member's id wins,
            // compared case-insensitively.
            var login = seats.FirstOrDefault(s => (s.IsActive || s.IsRoomLoginWaiting) &&
                                                  string.Equals(s.OwnerId, entry.MemberId, StringComparison.OrdinalIgnoreCase));
            if (login is null)
            {
                continue;
            }

            // Records are immutable, so the slot is replaced with a copy; the seat token becomes
            // the entry's PC number.
            queue[i] = entry with
            {
                ArrivedAtUtc = nowUtc.ToString("O"),
                ArrivalMethod = "seat-login",
                PcNumber = login.SeatToken
            };
            changed = true;
        }

        // Tells the caller whether the queue changed and needs saving.
        return changed;
    }

    /// <summary>원격 이용자가 실제 호출 직전 단계에서 미착석한 것만 취소한다. 제어 방식은 여기서 확인하지 않는다.</summary>
    public static IReadOnlyList<TeamRoomQueueEntrySnapshot> CancelAbsentRemoteHeads(
        List<TeamRoomQueueEntrySnapshot> queue, IReadOnlyList<TeamRoomSnapshot> rooms,
        IReadOnlySet<string> activeOwners, DateTime nowUtc, int maximum = 100)
    {
        var canceled = new List<TeamRoomQueueEntrySnapshot>();
        foreach (var head in TeamRoomAggregation.OrderActive(queue))
        {
            // Cancels only remote entries that are not on site, are the waiting head, and have at
            // least one vacant room they fit.
            if (!head.IsRemote || IsOnSite(head, activeOwners) ||
                !DranedorTeamRoomRules.IsWaitingHead(head, queue, rooms) ||
                !rooms.Any(r => DranedorTeamRoomRules.IsVacant(r) && DranedorTeamRoomRules.CanFit(head, r)))
            {
                continue;
            }

            // The cap is clamped to 1..100, so a maximum of 0 still allows one cancellation and
            // 500 allows 100.
            if (canceled.Count >= Math.Clamp(maximum, 1, 100))
            {
                break;
            }

            var index = queue.FindIndex(e => e.EntryId == head.EntryId);
            var value = head with
            {
                Status = "canceled",
                CancelReason = "not-on-site",
                CanceledBy = "system",
                CompletedAtUtc = nowUtc.ToString("O"),
                CalledAtUtc = ""
            };
            queue[index] = value;
            canceled.Add(value);
        }

        return canceled;
    }

    /// <summary>기존 공유 설정·큐·룸 상태를 앱 고유 동의어로 변환한다.</summary>
    public static CustomerTeamRoomState Project(TeamRoomSettingsSnapshot settings,
        IReadOnlyList<TeamRoomSnapshot> rooms, IReadOnlyList<TeamRoomPoolSnapshot> pools,
        IReadOnlyList<TeamRoomQueueEntrySnapshot> queue, IReadOnlyList<TeamRoomLiveSeat> seats,
        string owner, DateTime nowUtc, string verifiedPhone = "", IReadOnlySet<string>? startedPaymentEntryIds = null)
    {
        // Owners holding or awaiting a seat stand in for the active-owner set used by IsOnSite.
        var occupiedByUser = seats.Where(s => s.IsActive || s.IsRoomLoginWaiting)
            .Select(s => s.OwnerId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Active entries sort first, then the newest registration, so a fresh booking beats an
        // older finished one.
        var mine = queue.Where(e => IsMine(e, owner, verifiedPhone))
            .OrderByDescending(e => TeamRoomQueueStatuses.IsActive(e.Status)).ThenByDescending(e => TeamRoomDefaults.ParseUtc(e.RegisteredAtUtc))
            .FirstOrDefault();
        var myEntry = mine is null ? null : new CustomerTeamRoomEntry(
            mine.EntryId, mine.TargetType.ToLowerInvariant(), mine.RoomId, mine.RoomName,
            DranedorTeamRoomRules.Rank(mine, queue, rooms), mine.Status, mine.PartySize,
            mine.IsRemote ? "remote" : "seat", IsOnSite(mine, occupiedByUser), mine.CompanionSeats ?? [], mine.DeferCount,
            mine.RegisteredAtUtc,
            mine.Status is "called" or "entered" && !TeamRoomPoolIds.IsPoolTarget(mine.RoomId) ? mine.RoomId : null,
            mine.CancelReason, mine.Source, mine.EtaAtUtc, mine.ArrivalMethod,
            (TeamRoomCallDeadline.DisplayDeadlineUtc(settings, queue, mine,
                rooms.Any(r => r.RoomId == mine.RoomId && r.IsActive),
                startedPaymentEntryIds?.Contains(mine.EntryId) == true ||
                mine.Payment?.State is "granting" or "used"))?.ToString("O") ?? "");
        var occupiedTokens = seats.Where(s => (s.IsActive || s.IsRoomLoginWaiting) &&
                string.Equals(s.OwnerId, owner, StringComparison.OrdinalIgnoreCase))
            .Select(s => s.SeatToken).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The user's room is the first one holding one of their seats, or the room assigned to
        // their entered entry.
        var occupiedRoom = rooms.FirstOrDefault(r => (r.Seats ?? []).Any(s => occupiedTokens.Contains(s.SeatNo)) ||
            mine?.Status == "entered" && r.AssignedEntryId == mine.EntryId);
        var myRoom = occupiedRoom is null ? null : new CustomerTeamRoomMyRoom(occupiedRoom.RoomId,
            (occupiedRoom.Seats ?? []).Select(s => new CustomerTeamRoomSeat(s.SeatNo,
                s.State == "using" ? "loggedIn" : s.State == "login_wait" ? "loginWait" : "empty",
                occupiedTokens.Contains(s.SeatNo))).ToArray(), occupiedRoom.LoginReadyUsers,
            occupiedRoom.MinUsers, !string.IsNullOrWhiteSpace(occupiedRoom.UnderMinStartedAtUtc),
            occupiedRoom.UnderMinRemainSeconds);
        return new CustomerTeamRoomState(nowUtc.ToString("O"), settings.Enabled, settings.AppQueueEnabled,
            settings.RemoteQueueEnabled,
            pools.Select(p => new CustomerTeamRoomPool(p.PoolId, p.Name, p.Capacity, p.MinUsers,
                p.TotalRoomCount, p.FreeRoomCount, Math.Max(0, p.TotalRoomCount - p.FreeRoomCount - p.HeldRoomCount),
                p.WaitingCount)).ToArray(),
            rooms.Select(r => new CustomerTeamRoomRoom(r.RoomId, r.Name, r.Capacity, r.Description,
                !r.IsActive ? "off" : r.IsUsing ? "using" : TeamRoomAggregation.IsFreeRoom(r) ? "empty" : "held",
                r.SeatNumbers ?? [], r.MinUsers)).ToArray(), myEntry, myRoom);
    }
}

/// <summary>앱의 예약 좌석 상태와 브로커의 좌석 상태를 서로 다른 이름으로 노출한다.</summary>
public sealed record CustomerTeamRoomSeat(string SeatNo, string State, bool IsMe);
