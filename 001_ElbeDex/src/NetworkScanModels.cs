/*
 * Records for one network scan: the subnets covered, each device seen by MAC and IP, and trigger
 * and error text that default to empty.
 */
using System;
using System.Collections.Generic;

namespace ElbeDex;

public sealed record NetworkDeviceObservation(
    string Mac,
    string Ip,
    string Name = "",
    string Seat = "",
    bool Self = false);

public sealed record NetworkScanResult(
    DateTime StartedAtUtc,
    DateTime CompletedAtUtc,
    IReadOnlyList<string> Subnets,
    IReadOnlyList<NetworkDeviceObservation> Devices,
    string Trigger = "",
    string Error = "");
