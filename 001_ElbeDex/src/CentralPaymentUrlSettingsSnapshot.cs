/*
 * Holds the public base URL, which defaults to a fixed address when omitted.
 */
namespace ElbeDex;

public sealed record CentralPaymentUrlSettingsSnapshot(
    string PublicBaseUrl = "https://pc.example");
