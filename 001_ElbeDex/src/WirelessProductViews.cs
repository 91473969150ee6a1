/*
 * Immutable records describe an editable product as a tree: each product holds option groups, and
 * each group holds priced options, with Min and Max bounds at both levels.
 */
using System.Text.Json.Serialization;

namespace ElbeDex;

public sealed record WirelessEditOption(
    string ProductId,
    string Name,
    int UnitPrice,
    int Min,
    int Max,
    bool Available);

public sealed record WirelessEditOptionGroup(
    string GroupId,
    string Name,
    int Min,
    int Max,
    IReadOnlyList<WirelessEditOption> Options);

public sealed record WirelessEditProduct(
    string ProductId,
    string Name,
    string Category,
    int UnitPrice,
    bool Available,
    IReadOnlyList<WirelessEditOptionGroup> OptionGroups);
