/*
 * Request shapes for fetching a widget's latest ping or a host's history over a number of minutes,
 * plus one recorded ping attempt with defaulted optional details.
 */
namespace ElbeDex;

public sealed record NetworkPingLatestRequest(string WidgetId, string TargetHost, bool ForceRefresh = false);
public sealed record NetworkPingHistoryRequest(string TargetHost, int Minutes = 60);

public sealed record NetworkPingHistoryEntry(
    string WidgetId,
    string TargetHost,
    string CheckedAtUtc,
    bool Success,
    double LatencyMilliseconds,
    string StatusText = "",
    int TimeToLive = -1,
    string ResponseAddress = "",
    string IpStatus = "",
    string ErrorText = "");
