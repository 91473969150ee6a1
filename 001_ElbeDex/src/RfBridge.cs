/*
 * Defines immutable snapshot records for a USB serial RF bridge's settings, ports and status, plus
 * two helpers that pick a board and gate features by firmware version. RfBoardIds turns a
 * configured board id, the USB status and a list of wireless boards into the board to use. It
 * prefers the configured ready wireless board, then a connected and ready USB device, then the
 * first ready wireless board. RfFirmwareCompatibility parses a firmware version string and
 * compares it with a fixed minimum.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.Serialization.Json;
using System.Text.Json;

namespace ElbeDex;

public sealed record RfSerialSettingsSnapshot(
    string PortName,
    int BaudRate,
    long FrequencyHz,
    double ReceiveThresholdDbm,
    int TransmitPowerDbm,
    int RepeatCount,
    int RepeatGapMicroseconds,
    int CaptureTimeoutSeconds);

public sealed record RfSerialPortSnapshot(string PortName, string DisplayName);

/// <summary>
/// When callers omit them, BoardId and ConnectionType default to the USB board id and "usb".
/// </summary>
public sealed record RfBridgeStatusSnapshot(
    bool IsConnected,
    bool DeviceReady,
    bool IsBusy,
    string State,
    string Message,
    string FirmwareVersion,
    string BoardName,
    string RadioName,
    string LastError,
    string LastLine,
    string UpdatedAtUtc,
    RfSerialSettingsSnapshot Settings,
    IReadOnlyList<RfSerialPortSnapshot> AvailablePorts,
    string BoardId = "usb-local",
    string ConnectionType = "usb");

public static class RfBoardIds
{
    public const string Usb = "usb-local";

    /// <summary>
    /// A non-blank capture board id wins after trimming, with no check that the board is online;
    /// only a blank one falls through to the profile rules.
    /// </summary>
    public static string ResolveCaptureBoardId(string captureBoardId, string profileBoardId, RfBridgeStatusSnapshot usbStatus, IEnumerable<RfWirelessBoardSnapshot> wirelessBoards)
    {
        if (!string.IsNullOrWhiteSpace(captureBoardId))
        {
            return captureBoardId.Trim();
        }

        return ResolveProfileBoardId(profileBoardId, usbStatus, wirelessBoards);
    }

    /// <summary>
    /// Null, blank or "usb-local" in any letter case all count as USB, so an unset board id means
    /// the USB board.
    /// </summary>
    public static bool IsUsb(string boardId)
    {
        return string.IsNullOrWhiteSpace(boardId)
            || string.Equals(boardId.Trim(), Usb, StringComparison.OrdinalIgnoreCase);
    }

    public static string ResolveProfileBoardId(string configuredBoardId, RfBridgeStatusSnapshot usbStatus, IEnumerable<RfWirelessBoardSnapshot> wirelessBoards)
    {
        return ResolveBoardId(configuredBoardId, usbStatus, wirelessBoards, allowCounterFallback: false);
    }

    /// <summary>
    /// Transmit differs from profile resolution only in that counter USB ids are not returned
    /// early; they run through the same fallback chain as any other id.
    /// </summary>
    public static string ResolveTransmitBoardId(string configuredBoardId, RfBridgeStatusSnapshot usbStatus, IEnumerable<RfWirelessBoardSnapshot> wirelessBoards)
    {
        return ResolveBoardId(configuredBoardId, usbStatus, wirelessBoards, allowCounterFallback: true);
    }

    private static string ResolveBoardId(string configuredBoardId, RfBridgeStatusSnapshot usbStatus, IEnumerable<RfWirelessBoardSnapshot> wirelessBoards, bool allowCounterFallback)
    {
        var normalizedBoardId = configuredBoardId?.Trim() ?? string.Empty;
        // For profile resolution a counter USB id is kept even if no device is connected.
        if (!allowCounterFallback && RfCounterUsbProtocol.IsCounterUsb(normalizedBoardId))
        {
            return normalizedBoardId;
        }
        var boards = wirelessBoards?.ToList() ?? [];

        if (!IsUsb(normalizedBoardId))
        {
            // The configured id was trimmed above, so only the wireless board's id needs trimming
            // before the case-insensitive match.
            if (boards.Any(board => string.Equals((board.BoardId ?? string.Empty).Trim(), normalizedBoardId, StringComparison.OrdinalIgnoreCase)
                && board.IsOnline
                && board.DeviceReady))
            {
                return normalizedBoardId;
            }

            if (usbStatus.IsConnected && usbStatus.DeviceReady)
            {
                return Usb;
            }

            // If no board is ready, the configured id is returned unchanged rather than being
            // replaced by the USB id.
            return FirstReadyWirelessBoardId(boards) ?? normalizedBoardId;
        }

        if (usbStatus.IsConnected && usbStatus.DeviceReady)
        {
            return Usb;
        }

        // Example: a blank configured id, disconnected USB and no ready wireless board gives
        // "usb-local".
        return FirstReadyWirelessBoardId(boards) ?? Usb;
    }

    private static string? FirstReadyWirelessBoardId(IEnumerable<RfWirelessBoardSnapshot> wirelessBoards)
    {
        // Sorting by display name and then by id makes the pick independent of list order; boards
        // with blank ids are skipped.
        return wirelessBoards
            .Where(board => board.IsOnline && board.DeviceReady)
            .OrderBy(board => board.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(board => board.BoardId, StringComparer.OrdinalIgnoreCase)
            .Select(board => board.BoardId?.Trim())
            .FirstOrDefault(boardId => !string.IsNullOrWhiteSpace(boardId));
    }
}

/// <summary>
/// Resolves firmware versions to the optional protocol features this app can safely call.
/// </summary>
public static class RfFirmwareCompatibility
{
    public const string ReliableWifiTransmitVersion = "1.3.6";
    public const string ReliableWifiCaptureVersion = "1.3.6";

    private static readonly Version MinimumReliableWifiTransmitVersion = new(ReliableWifiTransmitVersion);
    private static readonly Version MinimumReliableWifiCaptureVersion = new(ReliableWifiCaptureVersion);

    public static bool SupportsReliableWifiTransmit(string? firmwareVersion)
    {
        // Comparison is numeric per part, so "1.3.10" passes against 1.3.6. "1.3" fails because
        // its missing build part sorts below 6. Null or unparseable text such as "v1.4" returns
        // false.
        return Version.TryParse(firmwareVersion?.Trim(), out var version)
            && version >= MinimumReliableWifiTransmitVersion;
    }

    public static bool SupportsReliableWifiCapture(string? firmwareVersion)
    {
        return Version.TryParse(firmwareVersion?.Trim(), out var version)
            && version >= MinimumReliableWifiCaptureVersion;
    }
}
