using System;

namespace ElbeDex;

/// <summary>
/// Announces entry-restriction notices exactly once per window (e.g. once 5 minutes
/// before a 청소년 window opens).
/// </summary>
public sealed class ClientEntryRestrictionAnnouncementScheduler
{
    /// <summary>
    /// Remembers the window already announced for the current session key, so each window is
    /// announced at most once per session.
    /// </summary>
    private string? _sessionKey;
    private DateTime? _announcedWindowStart;

    public ClientEntryRestrictionAnnouncementDecision Evaluate(
        ClientOperationSettingsSnapshot settings,
        ClientEntryRestrictionSession session)
    {
        if (!session.IsLoggedIn)
        {
            return ClientEntryRestrictionAnnouncementDecision.None;
        }

        // A new session key resets the remembered window, so a fresh login hears the announcement
        // again even for the same window.
        if (!string.Equals(_sessionKey, session.SessionKey, StringComparison.Ordinal))
        {
            _sessionKey = session.SessionKey;
            _announcedWindowStart = null;
        }

        // A member who presented a valid ID is never a minor, and a parent-accompanied
        // member is a paying adult: a pending 청소년 window must not even superseded to
        // the active announcement.
        if ((session.IsIdentityChecked && SeatIdentityCheckPolicy.IsEnabled(settings))
            || (session.IsParentAccompanied && !session.IsGuest))
        {
            // Clearing the remembered window means that if the exemption later lapses in the same
            // session, the window can be announced again.
            _announcedWindowStart = null;
            return ClientEntryRestrictionAnnouncementDecision.None;
        }

        if (ClientEntryRestrictionAnnouncementPolicy.TryGetUpcoming(
                settings,
                session.IsGuest,
                session.BirthDate,
                session.AgeCategory,
                session.LocalNow,
                ClientEntryRestrictionAutoShutdownPolicy.AdvanceNoticeLead,
                out var upcomingKind,
                out var startsAt,
                session.IsIdentityChecked,
                session.IsParentAccompanied))
        {
            // The evaluation repeats across the five-minute lead; comparing the window start keeps
            // the advance notice to one announcement.
            if (_announcedWindowStart == startsAt)
            {
                return ClientEntryRestrictionAnnouncementDecision.None;
            }

            _announcedWindowStart = startsAt;
            return Create(settings, upcomingKind, isLate: false);
        }

        // Runs only when no advance notice applies, since upcoming and active windows never
        // overlap for the same bounds.
        if (ClientEntryRestrictionAnnouncementPolicy.IsActive(
                settings,
                session.IsGuest,
                session.BirthDate,
                session.AgeCategory,
                session.LocalNow,
                out var activeKind,
                out var windowStart,
                session.IsIdentityChecked,
                session.IsParentAccompanied)
            && _announcedWindowStart != windowStart)
        {
            // The advance notice never fired (client joined inside the window or announcement
            // was enabled mid-window): announce once as a "restriction time has started" notice.
            _announcedWindowStart = windowStart;
            return Create(settings, activeKind, isLate: true);
        }

        return ClientEntryRestrictionAnnouncementDecision.None;
    }

    /// <summary>
    /// The audio hash is built from the final text, so a changed text gives a different hash.
    /// </summary>
    private static ClientEntryRestrictionAnnouncementDecision Create(
        ClientOperationSettingsSnapshot settings,
        string kind,
        bool isLate)
    {
        var text = ClientEntryRestrictionAnnouncementPolicy.ResolveText(settings, kind, isLate);
        var audioHash = ClientEntryRestrictionAnnouncementPolicy.BuildAudioHash(text);

        return new ClientEntryRestrictionAnnouncementDecision(true, kind, text, audioHash, isLate);
    }
}
