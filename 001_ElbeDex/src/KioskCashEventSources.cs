namespace ElbeDex;

/// <summary>
/// Who recorded a kiosk cash event: the kiosk "device" itself or the "counter" operator. Any
/// other or empty value counts as the device.
/// </summary>
public static class KioskCashEventSources
{
    public const string Device = "device";
    public const string Counter = "counter";

    public static string Normalize(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == Counter ? Counter : Device;
    }
}
