/*
 * Holds one prefix, and its trailing pipe is part of the value.
 */
namespace ElbeDex;

public static class PaidGameActivityProtocol
{
    public const string MarkerPrefix = "__PAID_GAMES__|";
}
