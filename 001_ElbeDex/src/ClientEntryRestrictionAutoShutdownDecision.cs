/*
 * Decides on each evaluation whether a logged-in client session should get an auto-shutdown
 * notice, be pushed to settle, or be left alone, and returns that as an action, a category and a
 * message. The scheduler keeps per-session state in its fields and clears it whenever the session
 * key changes. A window that is still upcoming gets one advance notice. A window already in force
 * gets a late notice first, and settlement waits until the advance-notice lead has passed on the
 * monotonic clock. After that, settlement is repeated at most once per retry interval.
 */
namespace ElbeDex;

public sealed record ClientEntryRestrictionAutoShutdownDecision(
    string Action,
    string Kind,
    string Message)
{
    public const string NoneAction = "none";
    public const string NoticeAction = "notice";
    public const string SettleAction = "settle";

    /// <summary>
    /// Shared no-op result with an empty kind and message, returned for every outcome that needs no
    /// action.
    /// </summary>
    public static ClientEntryRestrictionAutoShutdownDecision None { get; } =
        new(NoneAction, string.Empty, string.Empty);
}

public sealed class ClientEntryRestrictionAutoShutdownScheduler
{
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Identifies the session the other fields belong to, so their state never carries over to a
    /// new login.
    /// </summary>
    private string? _sessionKey;
    /// <summary>
    /// Start of the window already announced, which lets each window produce a single notice.
    /// </summary>
    private DateTime? _noticedWindowStart;
    /// <summary>
    /// Monotonic time before which settlement must wait after a late notice; null when the notice
    /// went out in advance.
    /// </summary>
    private TimeSpan? _settleNotBefore;
    /// <summary>
    /// MinValue lets the first settlement happen as soon as the other waits allow it.
    /// </summary>
    private TimeSpan _nextAttempt = TimeSpan.MinValue;

    public ClientEntryRestrictionAutoShutdownDecision Evaluate(
        ClientOperationSettingsSnapshot settings,
        ClientEntryRestrictionSession session,
        TimeSpan monotonicNow)
    {
        if (!session.IsLoggedIn || session.IsUsageEndExcluded)
        {
            return ClientEntryRestrictionAutoShutdownDecision.None;
        }

        // Ordinal comparison, so a key that differs only in case still counts as a new session and
        // resets all state.
        if (!string.Equals(_sessionKey, session.SessionKey, StringComparison.Ordinal))
        {
            _sessionKey = session.SessionKey;
            _noticedWindowStart = null;
            _settleNotBefore = null;
            _nextAttempt = TimeSpan.MinValue;
        }

        // 성인 확인/보호자 동반 좌석에는 고정 종료 자동화와 종료 강제를 멈춘다.
        if ((session.IsIdentityChecked && SeatIdentityCheckPolicy.IsEnabled(settings))
            || (session.IsParentAccompanied && !session.IsGuest))
        {
            // Clearing state here means the window is announced again once the seat no longer
            // qualifies for the exemption.
            _noticedWindowStart = null;
            _settleNotBefore = null;
            _nextAttempt = TimeSpan.MinValue;
            return ClientEntryRestrictionAutoShutdownDecision.None;
        }

        if (ClientEntryRestrictionAutoShutdownPolicy.TryGetUpcomingAutoShutdown(
            settings,
            session.IsGuest,
            session.BirthDate,
            session.AgeCategory,
            session.LocalNow,
            ClientEntryRestrictionAutoShutdownPolicy.AdvanceNoticeLead,
            out var category,
            out var noticeStart,
            session.IsIdentityChecked,
            session.IsParentAccompanied))
        {
            // Repeated calls within the same upcoming window return None, so the advance notice is
            // shown once.
            if (_noticedWindowStart == noticeStart)
            {
                return ClientEntryRestrictionAutoShutdownDecision.None;
            }

            _noticedWindowStart = noticeStart;
            _settleNotBefore = null;

            return new ClientEntryRestrictionAutoShutdownDecision(
                ClientEntryRestrictionAutoShutdownDecision.NoticeAction,
                category,
                ClientEntryRestrictionAutoShutdownPolicy.CreateAdvanceNoticeMessage(category, noticeStart));
        }

        if (!ClientEntryRestrictionAutoShutdownPolicy.ShouldAutoSettle(
            settings,
            session.IsGuest,
            session.BirthDate,
            session.AgeCategory,
            session.LocalNow,
            out var activeCategory,
            out var activeStart,
            session.IsIdentityChecked,
            session.IsParentAccompanied))
        {
            return ClientEntryRestrictionAutoShutdownDecision.None;
        }

        // The active window was never announced, for example when the login started inside it, so
        // a late notice goes out and settlement is deferred by the lead, measured from now.
        if (_noticedWindowStart != activeStart)
        {
            _noticedWindowStart = activeStart;
            _settleNotBefore = monotonicNow + ClientEntryRestrictionAutoShutdownPolicy.AdvanceNoticeLead;

            return new ClientEntryRestrictionAutoShutdownDecision(
                ClientEntryRestrictionAutoShutdownDecision.NoticeAction,
                activeCategory,
                ClientEntryRestrictionAutoShutdownPolicy.CreateLateNoticeMessage(activeCategory, settings));
        }

        // Settlement waits for both the late-notice grace period and the retry gate.
        if ((_settleNotBefore is { } notBefore && monotonicNow < notBefore)
            || monotonicNow < _nextAttempt)
        {
            return ClientEntryRestrictionAutoShutdownDecision.None;
        }

        // For example, a settlement returned at monotonic 600 s makes calls before 660 s return
        // None, and a call at or after 660 s settles again.
        _nextAttempt = monotonicNow + RetryInterval;
        return new ClientEntryRestrictionAutoShutdownDecision(
            ClientEntryRestrictionAutoShutdownDecision.SettleAction,
            activeCategory,
            ClientEntryRestrictionAutoShutdownPolicy.CreateSettlementMessage(activeCategory, settings));
    }
}
