namespace PcCafeMonitorClient;

/// <summary>
/// How the client was asked to start the image notice, straight from the command line.
/// Nothing in this record has been checked yet; the host does that before showing anything.
/// </summary>
internal sealed record NoticeLaunchOptions(string? Directory, string? MarkerPath = null);
