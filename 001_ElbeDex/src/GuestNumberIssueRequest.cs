namespace ElbeDex;

/// <summary>
/// Body of api/guest-numbers/issue: the server picks the number, so the request carries no field.
/// </summary>
public sealed record GuestNumberIssueRequest();
