/*
 * Immutable records with value equality hold one client's mainboard, disk, monitor and
 * memory-module details; every parameter has a default, so unknown values stay empty or zero.
 */
namespace ElbeDex;

public sealed record ClientMainboardHardwareSnapshot(
    string Manufacturer = "",
    string Model = "",
    string Name = "",
    string BiosVersion = "");

/// <summary>
/// The record stores the byte counts and FreePercent as given, without deriving one from another or
/// checking that they agree.
/// </summary>
public sealed record ClientDiskHardwareSnapshot(
    string Drive = "",
    string Name = "",
    string Type = "",
    long TotalBytes = 0,
    long UsedBytes = 0,
    long FreeBytes = 0,
    double FreePercent = 0,
    string HealthStatus = "",
    string Temperature = "");

public sealed record ClientMonitorHardwareSnapshot(
    int Index = 0,
    string Name = "",
    int ResolutionWidth = 0,
    int ResolutionHeight = 0,
    int Frequency = 0);

public sealed record ClientMemoryModuleHardwareSnapshot(
    string Manufacturer = "",
    string Model = "",
    string PartNumber = "",
    string SerialNumber = "",
    long CapacityBytes = 0,
    int SpeedMhz = 0,
    string BankLabel = "",
    string DeviceLocator = "");
