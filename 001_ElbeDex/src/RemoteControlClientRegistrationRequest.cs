/*
 * Holds a remote-control client's registration values in one immutable record, with only the
 * record's generated constructor, equality and with-copies.
 */
namespace ElbeDex;

/// <summary>
/// Only the first seven strings are required; the rest default to empty, zero, null, "rustdesk" or
/// "default". Equality compares LocalIpAddresses by reference, so two separate lists with equal
/// contents make the requests unequal.
/// </summary>
public sealed record RemoteControlClientRegistrationRequest(
    string PcNumber,
    string RustDeskId,
    string AccessPassword,
    string ClientStatus,
    string ClientVersion,
    string ServerHost,
    string ServerKey,
    string MachineName = "",
    string UserName = "",
    string RemoteIpAddress = "",
    IReadOnlyList<string>? LocalIpAddresses = null,
    string PrepareRequestId = "",
    string PreparedAtUtc = "",
    string Provider = "rustdesk",
    string ConnectionHost = "",
    int ConnectionPort = 0,
    string MoonlightAppName = "",
    string ConnectionUserName = "",
    string ConnectionPassword = "",
    string InputMode = "default",
    string VirtualHidInputHost = "",
    int VirtualHidInputPort = 0,
    string VirtualHidInputToken = "",
    int VirtualHidInputProtocolVersion = 0);
