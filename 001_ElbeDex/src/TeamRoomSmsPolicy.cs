/*
 * Decides which SMS notices a team-room queue entry should carry, and builds their push requests,
 * recipient numbers and message text. Prepare compares the previous and current snapshots of an
 * entry and returns a new snapshot. When a call is reverted to waiting, it skips pending call
 * notices and adds call-returned corrections, then appends fresh notices deduplicated by kind and
 * event key. It ends by passing the result through ReconcileReturns. IsCurrent is checked later
 * and re-validates a stored notice against the live entry, the settings and its age, so notices
 * that no longer apply are not sent.
 */
namespace ElbeDex;
public static class TeamRoomSmsPolicy
{
    public const string Reservation="reservation";
    public const string Call="call";
    public const string Cancel="cancel";
    public const string CallReturned="call-returned";
    public const string MessageType="LMS";

    /// <summary>
    /// Builds the fingerprint from entry id, kind and event key and passes it to
    /// RewardMarketingRules.Id; the result serves as both the delivery id and part of the request
    /// key. Unknown kinds map to the called template.
    /// </summary>
    public static CustomerAutomaticPushRequest PushRequest(TeamRoomQueueEntrySnapshot entry,TeamRoomSmsNotice notice){
        var fingerprint="team-notice|"+entry.EntryId+"|"+notice.Kind+"|"+notice.EventKey;
        // The delivery id is appended only when it is non-empty, so separate deliveries of the
        // same event get distinct fingerprints.
        if(notice.DeliveryId.Length>0) fingerprint+="|"+notice.DeliveryId;
        var deliveryUuid=RewardMarketingRules.Id(fingerprint);
        return new(
            "team-notice:"+deliveryUuid,
            deliveryUuid,
            entry.MemberId,
            notice.Kind switch{
                Reservation=>"team-room-reserved",
                Cancel=>"team-room-canceled",
                CallReturned=>"team-room-call-returned",
                _=>"team-room-called"});
    }

    /// <summary>
    /// The master Enabled flag gates every kind. CallReturned reuses SendCallSms, and any
    /// unrecognised kind is disabled.
    /// </summary>
    public static bool IsEnabled(TeamRoomSettingsSnapshot settings,string kind)=>settings.Enabled&&kind switch{
        Reservation=>settings.SendReservationSms,
        Call=>settings.SendCallSms,
        Cancel=>settings.SendCancelSms,
        CallReturned=>settings.SendCallSms,
        _=>false};

    /// <summary>
    /// Call and CallReturned share the call-time-plus-room key, so a correction matches its
    /// original call. Re-assigning at the same time to another room changes the key, for example
    /// "T|A" versus "T|B".
    /// </summary>
    public static string EventKey(TeamRoomQueueEntrySnapshot entry,string kind)=>kind switch{
        Reservation=>entry.RegisteredAtUtc,
        Cancel=>entry.CompletedAtUtc,
        _=>entry.CalledAtUtc+"|"+entry.RoomId};

    public static string Title(string kind)=>kind switch{
        Reservation=>"팀룸 예약 접수",
        Cancel=>"팀룸 예약 취소",
        CallReturned=>"팀룸 호출 취소",
        _=>"팀룸 입장 호출"};

    public static TeamRoomQueueEntrySnapshot Prepare(
        TeamRoomQueueEntrySnapshot? previous,
        TeamRoomQueueEntrySnapshot current,
        TeamRoomSettingsSnapshot settings,
        DateTime now){
        // Works on a copy so the previous snapshot's list is left untouched; with no previous
        // entry or notices it starts empty.
        var notices=previous?.SmsNotices?.ToList()??[];
        // A reservation is fresh only while waiting, and only if the entry is new, was
        // re-registered, or previously had an inactive status.
        var reservation=current.Status=="waiting"&&
            (previous==null||
             previous.RegisteredAtUtc!=current.RegisteredAtUtc||
             !TeamRoomQueueStatuses.IsActive(previous.Status));
        // When previous is null the first test is already true, so EventKey is never called with a
        // null entry.
        var call=current.Status=="called"&&
            (previous?.Status!="called"||
             EventKey(previous,Call)!=EventKey(current,Call));
        var callReturned=previous!=null
            &&(TeamRoomQueueStatuses.IsActive(previous.Status)||previous.Status=="entered")
            &&current.Status=="canceled"
            &&current.CanceledBy is "staff" or "system";
        // Detects a call undone back to waiting without a deferral. The defer count must be
        // unchanged, and the registration time must still equal the original's, taken from
        // AssignedFrom when present.
        var deferred=previous?.Status=="called"&&
            current.Status=="waiting"&&
            current.DeferCount==previous.DeferCount&&
            current.RegisteredAtUtc==(previous.AssignedFrom?.RegisteredAtUtc??previous.RegisteredAtUtc);
        if(deferred){
            var callKey=EventKey(previous!,Call);
            // Pending call notices for the undone call are never sent, so they are closed with
            // zero charged credits.
            notices=notices.Select(n=>
                n.Kind==Call&&n.EventKey==callKey&&n.State=="pending"
                    ? n with{
                        State="skipped",
                        ChargedCredits=0m,
                        Result="배정 취소로 호출 미발송",
                        FinishedAtUtc=now.ToString("O",System.Globalization.CultureInfo.InvariantCulture)}
                    : n).ToList();
            var calls=notices
                .Where(n=>n.Kind==Call&&n.EventKey==callKey)
                .ToList();
            // Sending counts as delivered because the message may already have gone out and could
            // need a correction.
            var delivered=calls.Any(n=>n.State is "sending"
                or "sent" or "partial" or "unknown");
            // At most one correction per call key is added. If a send is still in flight, it waits
            // in waiting-result for ReconcileReturns to decide.
            if(delivered&&!notices.Any(n=>n.Kind==CallReturned&&n.EventKey==callKey))
                notices.Add(new TeamRoomSmsNotice(
                    CallReturned,callKey,
                    now.ToString("O",System.Globalization.CultureInfo.InvariantCulture),
                    calls.Any(n=>n.State=="sending")
                        ?"waiting-result"
                        :"pending",
                    null,"","","",
                    calls.Any(n=>n.SendAppAndSmsTogether),""));
        }
        // The Cancel notice is driven by the callReturned flag, meaning a staff or system cancel
        // of an entry that was active or entered.
        foreach(var kind in new[]{Reservation,Call,Cancel}){
            // Reservation is suppressed when deferred, so a call reverted to waiting does not
            // raise a second reservation notice.
            var fresh=kind==Reservation?reservation&&!deferred:
                kind==Call?call:callReturned;
            if(!fresh||!IsEnabled(settings,kind))continue;
            var key=EventKey(current,kind);
            // An existing notice with the same kind and key blocks a duplicate, so calling Prepare
            // repeatedly is stable.
            if(notices.Any(n=>n.Kind==kind&&n.EventKey==key))continue;
            notices.Add(new TeamRoomSmsNotice(
                kind,key,now.ToString("O",System.Globalization.CultureInfo.InvariantCulture),
                "pending",null,"","","",
                settings.SendAppAndSmsTogether,""));
        }
        // An empty list is stored as null.
        var result=current with{SmsNotices=notices.Count==0?null:notices};
        // Entries from the app also get push-notice handling, but only when a called push for that
        // call time exists.
        if(deferred&&previous!.Source=="app"){
            var callTime=previous.CalledAtUtc;
            var calledNotice=(previous.PushNotices??[])
                .Where(n=>n.Kind=="team-room-called"&&n.SourceState==callTime)
                .ToList();
            if(calledNotice.Count>0){
                var source=callTime+"|"+previous.RoomId;
                // The old room alert must expire; otherwise polling it later
                // would lie about the currently assigned room.
                var pushes=(current.PushNotices??[])
                    .Select(n=>n.Kind=="team-room-called"&&
                        n.SourceState==callTime&&
                        !n.Delivered
                            ?n with{ExpiresAtUtc=now.ToString("O",System.Globalization.CultureInfo.InvariantCulture)}
                            :n)
                    .ToList();
                // The call-returned push is added once per call time and room; its id comes from
                // the entry id and that source, and it expires thirty minutes after now.
                if(!pushes.Any(n=>n.Kind=="team-room-call-returned"&&n.SourceState==source))
                {
                    var id=RewardMarketingRules.Id(current.EntryId+"|team-room-call-returned|"+source);
                    pushes.Add(new TeamRoomPushNoticeSnapshot(
                        "team-room-call-returned","team:"+id,id,
                        now.ToString("O",System.Globalization.CultureInfo.InvariantCulture),
                        now.AddMinutes(30).ToString("O",System.Globalization.CultureInfo.InvariantCulture),
                        source,false,null,"","",0));
                }
                // Only the last sixteen push notices are kept.
                result=result with{PushNotices=pushes.TakeLast(16).ToList()};
            }
        }
        return ReconcileReturns(result,now);
    }

    public static TeamRoomQueueEntrySnapshot ReconcileReturns(
        TeamRoomQueueEntrySnapshot entry,DateTime now)
    {
        var result=entry with{SmsNotices=entry.SmsNotices?.Select(notice=>
        {
            // Only corrections still waiting on an in-flight send are reconsidered; all other
            // notices pass through unchanged.
            if(notice.Kind!=CallReturned||notice.State!="waiting-result")
                return notice;
            var calls=entry.SmsNotices?.Where(n=>n.Kind==Call&&n.EventKey==notice.EventKey)
                .ToList()??[];
            // While any matching call is still sending, the correction keeps waiting for a later
            // pass.
            if(calls.Any(n=>n.State=="sending"))return notice;
            var delivered=calls.Any(n=>n.State is "sent"
                or "partial" or "unknown");
            // A failed original must not get a correction saying it arrived.
            return notice with{
                State=delivered?"pending":"skipped",
                Result=delivered?"":"원래 호출이 미발송되어 정정 안내 생략",
                FinishedAtUtc=delivered
                    ?""
                    :now.ToString("O",System.Globalization.CultureInfo.InvariantCulture)};
        }).ToList()};
        return result;
    }

    /// <summary>
    /// The age check is strict: a notice created at 12:00 passes at 12:09 and fails at 12:10. A
    /// CallReturned notice skips the event-key comparison and relies on its matching delivered call
    /// instead.
    /// </summary>
    public static bool IsCurrent(
        TeamRoomSettingsSnapshot settings,
        TeamRoomQueueEntrySnapshot entry,
        TeamRoomSmsNotice notice,
        DateTime now)
    {
        var enabled=IsEnabled(settings,notice.Kind);
        // A Call notice with a delivery id can stay current after the entry stops being active, as
        // long as its call deadline is pending.
        if(enabled)enabled=notice.Kind==CallReturned
            ?entry.Status=="waiting"&&
                notice.State is "pending" or "sending"&&
                (entry.SmsNotices?.Any(n=>n.Kind==Call&&n.EventKey==notice.EventKey&&
                    n.State is "sent" or "partial"
                        or "unknown")??false)
            :notice.Kind==Cancel
                ?entry.Status=="canceled"&&
                    entry.CanceledBy is "staff" or "system"
                :TeamRoomQueueStatuses.IsActive(entry.Status)||
                    notice.Kind==Call&&
                    notice.DeliveryId.Length>0&&
                    TeamRoomCallDeadline.IsPending(entry);
        if(enabled)
            enabled=(notice.Kind==CallReturned||
                     notice.EventKey==EventKey(entry,notice.Kind))&&
                TeamRoomDefaults.ParseUtc(notice.CreatedAtUtc) is {} created&&
                now-created<TimeSpan.FromMinutes(10);
        // Call notices get an extra check: a pending deadline for tracked deliveries, otherwise
        // the called status, then the deadline time itself.
        if(!enabled||notice.Kind!=Call)return enabled;
        if(!(notice.DeliveryId.Length>0
            ?TeamRoomCallDeadline.IsPending(entry)
            :entry.Status=="called"))return false;
        // With no deadline configured, the notice stays current.
        return TeamRoomCallDeadline.ExpiresAtUtc(settings,entry) is not{} deadline||
            now<deadline;
    }

    /// <summary>
    /// For example " 010-1234-5678" becomes "01012345678". "010.1234.5678" gives "" because a dot
    /// is not an allowed separator, and "021234567" gives "" because it lacks the 01 prefix or
    /// valid length.
    /// </summary>
    public static string NormalizePhone(string? value)
    {
        var text=(value??"").Trim();
        if(text.Any(c=>!char.IsAsciiDigit(c)&&c is not(' 'or'-'or'('or')')))return "";
        var digits=new string(text.Where(char.IsAsciiDigit).ToArray());
        return digits.StartsWith("01",StringComparison.Ordinal)&&
            digits.Length is 10 or 11
                ?digits
                :"";
    }

    public static string FormatMessage(
        string? storeName,TeamRoomSettingsSnapshot settings,
        TeamRoomQueueEntrySnapshot entry,string kind)
    {
        // The store name is limited to 40 characters and falls back to a fixed label when empty.
        // The ticket line appears only when a ticket number is non-blank.
        var shop=InputSecurity.NormalizePlainText(storeName,40,allowLineBreaks:true);
        if(shop.Length==0)shop="PC방";
        var room=InputSecurity.NormalizePlainText(entry.RoomName,TeamRoomDefaults.MaxNameLength,allowLineBreaks:true);
        var ticket=string.IsNullOrWhiteSpace(entry.TicketNo)
            ?""
            :"\n접수번호: "+entry.TicketNo;
        if(kind==Reservation)
            return $"[{shop}] 팀룸 예약 접수\n{room} / {entry.PartySize}명{ticket}\n"+
                "대기 접수가 완료되었습니다. 입장 차례가 되면 안내해 드립니다.";
        if(kind==CallReturned)
            return $"[{shop}] 팀룸 호출 취소\n{room} / {entry.PartySize}명{ticket}\n"+
                "호출이 취소되어 원래 순번으로 대기 중입니다.";
        if(kind==Cancel){
            // Staff cancels always use one fixed text; system cancels choose their text by
            // matching CancelReason exactly, with a generic fallback.
            var reason=entry.CanceledBy=="staff"
                ?"매장에서 예약을 취소했습니다. 자세한 내용은 카운터에 문의해 주세요."
                :entry.CancelReason switch{
                    "호출 응답 없음 · 자동 취소"=>
                        TeamRoomCallDeadline.ExpiresAtUtc(settings,entry) is{} deadline
                            ?"입장 마감 시각("+deadline.AddHours(9).ToString("MM/dd HH:mm",System.Globalization.CultureInfo.InvariantCulture)+")"+
                            "까지 이용을 시작하지 않아 예약이 자동 취소되었습니다."
                            :"입장 마감 시각까지 이용을 시작하지 않아 예약이 자동 취소"+
                            "되었습니다.",
                    "not-on-site"=>
                        "차례가 왔을 때 매장 도착 확인이 없어 대기가 자동 취소"+
                        "되었습니다.",
                    "좌석 로그아웃 자동 취소"=>
                        "좌석에서 로그아웃해 대기가 자동 취소되었습니다.",
                    _=>"팀룸 예약이 자동 취소되었습니다. 자세한 내용은 카운터에 문의해 주세요."};
            return $"[{shop}] 팀룸 예약 취소\n{room} / {entry.PartySize}명{ticket}\n{reason}";
        }
        // Call is the fallthrough for any other kind. The deadline is shown nine hours ahead of
        // the stored value in MM/dd HH:mm; without a deadline a fixed line is used instead.
        var ready=TeamRoomCallDeadline.ExpiresAtUtc(settings,entry) is {} expiresAt
            ?"\n"+expiresAt.AddHours(9).ToString("MM/dd HH:mm",System.Globalization.CultureInfo.InvariantCulture)+
                "까지 최소 인원을 채워 이용을 시작해 주세요. 미시작 시 예약이 취소됩니다."
            :"\n일행과 함께 카운터로 와 주세요.";
        return $"[{shop}] 팀룸 입장 호출\n{room} / {entry.PartySize}명{ticket}{ready}";
    }
}
