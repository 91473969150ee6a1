using System.Net.Sockets;
using System.Security.Cryptography;

namespace ElbeDex;

/// <summary>Settings for one targeted SNMP alert.</summary>
/// <param name="UtilEnabled">Enables the sustained utilization alert.</param>
/// <param name="UtilPercent">Utilization percentage required to raise the alert.</param>
/// <param name="PingEnabled">Enables the ping latency alert.</param>
/// <param name="PingMs">Ping latency in milliseconds required to raise the alert.</param>
/// <param name="CpuEnabled">Enables the device CPU alert.</param>
/// <param name="CpuPercent">CPU percentage required to raise the alert.</param>
/// <param name="MissEnabled">Enables the missed-poll alert.</param>
/// <param name="MissCount">Number of missed polls required to raise the alert.</param>
/// <param name="LinkEnabled">Enables a link-establishment transition alert.</param>
public sealed record SnmpAlertSettings(
    bool UtilEnabled = true,
    int UtilPercent = 80,
    bool PingEnabled = true,
    int PingMs = 80,
    bool CpuEnabled = true,
    int CpuPercent = 90,
    bool MissEnabled = true,
    int MissCount = 3,
    bool LinkEnabled = true)
{
    /// <summary>Returns values clamped to supported slider ranges.</summary>
    public SnmpAlertSettings Normalize() => this with
    {
        UtilPercent = UtilPercent is >= 50 and <= 100 ? UtilPercent : 80,
        PingMs = PingMs is >= 10 and <= 1000 ? PingMs : 80,
        CpuPercent = CpuPercent is >= 50 and <= 100 ? CpuPercent : 90,
        MissCount = MissCount is >= 1 and <= 20 ? MissCount : 3
    };
}

/// <summary>The alert configuration for one NIC interface.</summary>
public sealed record SnmpInterfaceAlertTarget(int InterfaceIndex, int ContractDownMbps = 0, int ContractUpMbps = 0, SnmpAlertSettings? Alerts = null);

/// <summary>Configuration for one SNMP device poll.</summary>
/// <param name="Host">SNMP agent host.</param>
/// <param name="Port">SNMP agent UDP port.</param>
/// <param name="Community">SNMP v2c read community.</param>
/// <param name="SelectedInterfaceIndex">Optional network interface throughput sample index.</param>
/// <param name="ContractDownMbps">IP-bandwidth contract, downstream (device-perspective RX).</param>
/// <param name="ContractUpMbps">IP-bandwidth contract, upstream (device-perspective TX).</param>
/// <param name="Alerts">Per-alert enable flags and thresholds; null keeps defaults.</param>
public sealed record SnmpDeviceStatusRequest(
    string Host,
    int Port,
    string Community,
    int SelectedInterfaceIndex = 0,
    int ContractDownMbps = 0,
    int ContractUpMbps = 0,
    SnmpAlertSettings? Alerts = null,
    bool ForceRefresh = false,
    IReadOnlyList<SnmpInterfaceAlertTarget>? InterfaceAlerts = null);

/// <summary>Status for one optional SNMP triage module.</summary>
/// <param name="Key">Stable UI module key.</param>
/// <param name="Responding">Whether this module was collected successfully.</param>
public sealed record SnmpModuleStatus(string Key, bool Responding);
