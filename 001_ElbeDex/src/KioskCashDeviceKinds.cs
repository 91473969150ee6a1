namespace ElbeDex;

/// <summary>
/// Kiosk cash devices: the note "dispenser" that pays change, the note "acceptor" that takes
/// cash, and "payment" for purchase records without note movement. An unknown value normalizes
/// to the dispenser; IsKnown tells whether it was one of the three.
/// </summary>
public static class KioskCashDeviceKinds
{
    public const string Dispenser = "dispenser";
    public const string Acceptor = "acceptor";
    public const string Payment = "payment";

    public static bool IsKnown(string? value)
    {
        return (value ?? string.Empty).Trim().ToLowerInvariant() is Dispenser or Acceptor or Payment;
    }

    public static string Normalize(string? value)
    {
        return IsKnown(value) ? value!.Trim().ToLowerInvariant() : Dispenser;
    }

    public static string GetDisplayName(string? value) => Normalize(value) switch
    {
        Acceptor => "지폐 인식기",
        Payment => "결제",
        _ => "지폐 방출기"
    };
}
