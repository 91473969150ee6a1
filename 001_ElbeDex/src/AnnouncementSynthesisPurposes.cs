namespace ElbeDex;

/// <summary>
/// Named owner-voice synthesis purposes, one per 안내방송 follow-up rung, so a purpose's
/// provenance label stays in one place.
/// </summary>
public static class AnnouncementSynthesisPurposes
{
    /// <summary>첫 오전 10시 청소년·비회원 이용 제한 안내.</summary>
    public const string EntryRestriction = "entry-restriction";
    /// <summary>카운터 안내방송 첫 음성.</summary>
    public const string CounterAnnouncement = "counter-announcement";
    /// <summary>좌석 안내방송 첫 음성.</summary>
    public const string SeatAnnouncement = "seat-announcement";
    /// <summary>팀룸 안내방송 첫 음성.</summary>
    public const string TeamRoomAnnouncement = "team-room-announcement";
    /// <summary>엔플무선결제 안내방송 첫 음성.</summary>
    public const string WirelessPaymentAnnouncement = "wireless-payment-announcement";
    /// <summary>엔플보조결제 안내방송 첫 음성.</summary>
    public const string DranedorAnnouncement = "dranedor-announcement";

    /// <summary>엔진별 음성 식별자의 길이 한도 (합성기 계약과 같은 상수).</summary>
    public const int MaxVoiceNameLength = 100;

    /// <summary>
    /// 합성 이력에 적히는 목적 표시이름의 단일 출처. 알 수 없는 목적과 입장 제한 안내는
    /// "입장 제한 안내방송"을 돌려준다.
    /// </summary>
    public static string ToSourceLabel(string? purpose)
    {
        // Any null or unknown purpose falls back to the entry-restriction label, so new purposes
        // need a case here to get their own label.
        return purpose switch
        {
            CounterAnnouncement => "카운터 안내방송",
            SeatAnnouncement => "좌석 안내방송",
            TeamRoomAnnouncement => "팀룸 안내방송",
            WirelessPaymentAnnouncement => "엔플무선결제 안내방송",
            DranedorAnnouncement => "엔플보조결제 안내방송",
            _ => "입장 제한 안내방송",
        };
    }
}
