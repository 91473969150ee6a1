/*
 * Holds fixed central server values: the default endpoint, request header names, credit costs per
 * message type, image and identity checks, and TTS and payment defaults. NormalizePublicEndpoint
 * maps empty input to the default endpoint and rewrites the default host on port 9999 to a secure
 * scheme on the default port. Any other value is returned trimmed but otherwise unchanged.
 */
namespace ElbeDex;

public static class CentralServerDefaults
{
    public const int Port = 443;
    public const string DefaultEndpoint = "https://central-server.example/";
    public const string TokenHeaderName = "X-PcCafe-Central-Token";
    public const string StoreIdHeaderName = "X-PcCafe-Store-Id";

    // Default per-message-type credit cost: a short SMS costs 30 credits, a long LMS costs 80, and an MMS costs 150.
    public const int DefaultSmsCreditCost = 30;
    public const int DefaultLmsCreditCost = 80;
    public const int DefaultMmsCreditCost = 150;
    public const string DefaultTtsBackendUrl = "http://127.0.0.1:17493/";
    public const string DefaultTtsLanguage = "ko";
    public const string DefaultPaymentPublicBaseUrl = "https://central-server.example";
    /// <summary>
    /// Returns the same value as DefaultEndpoint.
    /// </summary>
    public static string DefaultLoopbackEndpoint => DefaultEndpoint;

    public static string NormalizePublicEndpoint(string endpoint)
    {
        var value = (endpoint ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return DefaultEndpoint;
        }

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Host.Equals("central-server.example", StringComparison.OrdinalIgnoreCase)
            && uri.Port == 9999
            && uri.UserInfo.Length == 0
            && uri.Scheme is "http" or "https" or "ws" or "wss")
        {
            var builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme is "ws" or "wss" ? "wss" : "https",
                Port = -1,
            };
            return builder.Uri.AbsoluteUri;
        }

        return value;
    }
    public static readonly decimal ImageGenerationCreditCost = 50m;

    // TTS cost is per input character.
    public static readonly decimal DefaultTtsCreditCostPerCharacter = 1m;

    public static readonly decimal IdentityVerificationCreditCost = 60m;
}
