/*
 * Holds an RF preview button as an identifier and a label.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed record HvacRfPreviewButton(string ButtonId, string Label);
