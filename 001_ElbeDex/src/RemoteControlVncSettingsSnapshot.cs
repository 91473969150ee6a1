/*
 * Immutable VNC settings record holding only a port, with a shared default value.
 */
namespace ElbeDex;

public sealed record RemoteControlVncSettingsSnapshot(int Port = RemoteControlVncSettingsDefaults.DefaultPort);
