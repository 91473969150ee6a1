/*
 * Holds one disk's drive name and total size in gigabytes.
 */
namespace ElbeDex;

public sealed record SeatHardwareDisk(string Drive, int TotalGb);
