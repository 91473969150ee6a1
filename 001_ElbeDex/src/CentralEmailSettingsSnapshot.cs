/*
 * Records for central e-mail settings: a stored form with defaults, a view form that shows a
 * password flag and preview instead of the password, an update request, and a test-send address.
 */
namespace ElbeDex;

/// <summary>
/// With no arguments, sending is off, host and credentials are empty, and the port is 587 with SSL
/// on.
/// </summary>
public sealed record CentralEmailSettingsSnapshot(
    bool IsEnabled = false,
    string Host = "",
    int Port = 587,
    string UserName = "",
    string Password = "",
    string FromAddress = "",
    string FromName = "altalin",
    bool UseSsl = true);

/// <summary>
/// Carries no password, only whether one is configured and a preview string.
/// </summary>
public sealed record CentralEmailSettingsViewSnapshot(
    bool IsEnabled,
    string Host,
    int Port,
    string UserName,
    bool PasswordConfigured,
    string PasswordPreview,
    string FromAddress,
    string FromName,
    bool UseSsl,
    bool ReadyToSend);

public sealed record CentralEmailSettingsUpdateRequest(
    bool IsEnabled,
    string Host,
    int Port,
    string UserName,
    string Password,
    string FromAddress,
    string FromName,
    bool UseSsl);

public sealed record CentralEmailTestRequest(string ToAddress);
