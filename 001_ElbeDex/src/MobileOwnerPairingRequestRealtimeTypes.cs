/*
 * Two realtime type classes with identical values, plus a payment method enum whose Cash is 0 and
 * so the default.
 */
namespace ElbeDex;

public static class MobileOwnerPairingRequestRealtimeTypes
{
    public const string Snapshot = "snapshot";
    public const string RequestChanged = "request-changed";
    public const string Error = "error";
}

public static class AppPaymentCancelRequestRealtimeTypes
{
    public const string Snapshot = "snapshot";
    public const string RequestChanged = "request-changed";
    public const string Error = "error";
}

public enum PaymentMethodKind
{
    Cash,
    Card,
    Transfer
}
