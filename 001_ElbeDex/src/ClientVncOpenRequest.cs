/*
 * Immutable request record where the view-only password and IP access control default to empty.
 */
namespace ElbeDex;

public sealed record ClientVncOpenRequest(
    string RequestId,
    string PcNumber,
    string ControlPassword,
    string ViewOnlyPassword = "",
    string IpAccessControl = "");
