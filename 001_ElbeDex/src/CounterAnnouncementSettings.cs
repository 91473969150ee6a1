/*
 * Holds counter announcement settings: an IsEnabled flag and one flag per announced event, all
 * defaulting to true, plus an optional list of key-and-text script entries.
 */
using System.Collections.Generic;

namespace ElbeDex
{
    /// <summary>
    /// Scripts defaults to null rather than an empty list, so code reading it must handle null.
    /// </summary>
    public sealed record CounterAnnouncementSettingsSnapshot(
        bool IsEnabled = true,
        bool ProductOrderEnabled = true,
        bool MemberSessionStartedEnabled = true,
        bool GuestSessionStartedEnabled = true,
        bool UsageEndedEnabled = true,
        bool ScreenLockedEnabled = true,
        bool PaidGameDuplicateStartedEnabled = true,
        bool BankTransferTimeChargeAutoCompletedEnabled = true,
        bool BankTransferProductOrderPaidEnabled = true,
        bool ClientMessageEnabled = true,
        IReadOnlyList<CounterAnnouncementScriptSnapshot>? Scripts = null);

    public sealed record CounterAnnouncementScriptSnapshot(
        string Key,
        string Text);
}
