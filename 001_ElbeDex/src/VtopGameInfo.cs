/*
 * Immutable record for one game entry: size, status code, optional progress, CanInstall and
 * CanDelete flags, and operation text, with Source defaulting to "vtop".
 */
namespace ElbeDex;

public sealed record VtopGameInfo(
    string Id,
    string Name,
    string Path,
    long? SizeBytes,
    int? StatusCode,
    string UpdatedDate,
    string IconUrl = "",
    string DisplayName = "",
    string Source = "vtop",
    double? ProgressPercent = null,
    string StatusText = "",
    bool Bound = false,
    bool CanInstall = false,
    bool CanDelete = false,
    string Operation = "",
    string OperationMessage = "");
