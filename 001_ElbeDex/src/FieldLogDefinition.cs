/*
 * Immutable description of a field log: identifier, display label and file name.
 */
namespace ElbeDex;

public sealed record FieldLogDefinition(string Id, string Label, string FileName);
