/*
 * Immutable records describe an order edit request: device and operation identifiers, an expected
 * revision, and lines of product quantities with optional selections.
 */
using System.Text.Json;

namespace ElbeDex;

public sealed record WirelessOrderEditLine(
    string ProductId,
    int Quantity,
    IReadOnlyList<WirelessOrderOptionSelection>? Selections = null);

public sealed record WirelessOrderEditRequest(
    string DeviceKind,
    string DeviceId,
    string OperationId,
    string ExpectedRevision,
    IReadOnlyList<WirelessOrderEditLine> Lines,
    string RequestedAtUtc = "");
