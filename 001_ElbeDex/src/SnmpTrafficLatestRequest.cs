namespace ElbeDex;

/// <summary>
/// Request for the latest SNMP traffic reading of one interface.
/// </summary>
public sealed record SnmpTrafficLatestRequest(
    string Host,
    int Port,
    string Community,
    int InterfaceIndex = 0,
    string InterfaceName = "",
    bool ForceRefresh = false);
