/*
 * Carries the new public base URL for a settings update.
 */
namespace ElbeDex;

public sealed record CentralPaymentUrlSettingsUpdateRequest(string PublicBaseUrl);
