namespace ElbeDex;

/// <summary>
/// Request payload for synthesising one entry-restriction announcement text with the
/// client's owner voice.
/// </summary>
public sealed record EntryRestrictionAnnouncementSynthesizeRequest(
    string Text,
    string? Purpose = null,
    string? VoiceName = null);
