/*
 * Normalizes message-type text to SMS, LMS or MMS and picks the matching credit cost from the
 * settings snapshot; blank, "1" and unknown values fall to SMS.
 */
namespace ElbeDex;

public static class CentralSmsMessageTypes
{
    public const string Sms = "SMS";
    public const string Lms = "LMS";
    public const string Mms = "MMS";

    public static string Normalize(string? messageType)
    {
        // Matching is case-insensitive after trimming, e.g. " long " becomes LMS and "3" becomes
        // MMS.
        return (messageType ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "" or "1" or Sms => Sms,
            "2" or "LMS" or "LSM" or "LONG" => Lms,
            "3" or "MMS" or "MULTI" or "MULTIMEDIA" or "MULTIMESSAGE" => Mms,
            _ => Sms,
        };
    }

    public static int ResolveCreditCost(CentralSmsSettingsSnapshot settings, string? messageType)
    {
        return Normalize(messageType) switch
        {
            Lms => settings.LmsCreditCost,
            Mms => settings.MmsCreditCost,
            _ => settings.SmsCreditCost,
        };
    }
}
