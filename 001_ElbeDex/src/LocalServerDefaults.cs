/*
 * Holds fixed connection constants: the default port, two header names and a loopback HTTPS URL
 * built from that port.
 */
namespace ElbeDex;

public static class LocalServerDefaults
{
    public const int Port = 18778;

    public const string TokenHeaderName = "X-PcCafe-Token";

    public const string PublicApiKeyHeaderName = "X-PcCafe-Public-Api-Key";

    public static string DefaultLoopbackEndpoint => $"https://127.0.0.1:{Port}/";
}
