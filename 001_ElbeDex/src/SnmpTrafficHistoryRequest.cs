namespace ElbeDex;

/// <summary>
/// Request for recent SNMP traffic history of one interface.
/// </summary>
public sealed record SnmpTrafficHistoryRequest(
    string Host,
    int Port,
    string Community,
    int InterfaceIndex = 0,
    string InterfaceName = "",
    int Minutes = 30);
