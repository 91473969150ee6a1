namespace ElbeDex;
/// <summary>
/// Four positional records with value equality, except that KioskIds is a mutable List compared by
/// reference; timestamps are kept as strings, and GpuPercent is nullable, so a process snapshot can
/// omit GPU usage.
/// </summary>
public sealed record DoorBroadcastKioskPlayRequest(List<string> KioskIds, string DoorDeviceId, string Slot, string AudioHash, string Script, int Volume, int Rate, string VoiceName, bool Interrupt); public sealed record KioskVncOpenRequestSnapshot(string RequestId, string KioskId, string ControlPassword, string ViewOnlyPassword, string IpAccessControl, string RequestedAtUtc); public sealed record KioskVncOpenResultSnapshot(string RequestId, string KioskId, bool Success, bool Ready, string Status, string Message, int Port, string CompletedAtUtc); public sealed record ClientProcessSnapshot(int ProcessId, string ProcessName, string WindowTitle, double CpuPercent, double? GpuPercent, long MemoryBytes, bool CanTerminate);
