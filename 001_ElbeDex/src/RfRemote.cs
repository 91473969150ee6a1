/*
 * Converts board token lists between a per-user Windows-protected local form and a portable
 * AES-GCM backup form keyed by a caller-supplied backup key. It also defines the board
 * registration records and the HMAC proof for counter USB boards, and holds the ceiling-fan
 * temperature automation rules. TryValidate checks a profile before automation may run. Evaluate
 * turns normalized settings and sensor readings into a desired fan state with hysteresis.
 * FilterOccupancySequence removes fan-driving steps from occupancy button sequences so they do not
 * fight the temperature control. BuildAutomationFingerprint yields a string that differs whenever
 * a normalized setting differs.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElbeDex;

/// <summary>Encrypted, portable backup format for board authentication tokens.</summary>
internal static class RfBoardBackupCodec
{
    /// <summary>
    /// Secondary entropy for ProtectedData; Export's Unprotect and Import's Protect must use the
    /// same bytes, or tokens protected by one cannot be read by the other.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PcCafe.RfWirelessBoard.v1");

    /// <summary>
    /// SHA-256 of the backup key followed by a fixed label gives a 32-byte AES-256 key from a
    /// backup key of any length, so Export and Import must receive identical backupKey bytes.
    /// </summary>
    private static byte[] Key(byte[] backupKey)
        => SHA256.HashData(backupKey.Concat(Encoding.UTF8.GetBytes("PcCafe.RfBackup.v1")).ToArray());

    /// <summary>
    /// The boards array belongs to the parsed document, so rewriting each node in place changes the
    /// returned JSON; when "boards" is absent the output only gains the version marker.
    /// </summary>
    public static string Export(string localJson, byte[] backupKey)
    {
        var document = JsonNode.Parse(localJson)?.AsObject()
            ?? throw new InvalidDataException("RF 보드 설정이 올바르지 않습니다.");
        var boards = document["boards"]?.AsArray() ?? new JsonArray();
        foreach (var node in boards)
        {
            // One board without a protected token aborts the whole export instead of being
            // skipped.
            var encryptedToken = node?["protectedAuthenticationToken"]?.GetValue<string>()
                ?? throw new InvalidDataException("RF 보드 인증 정보가 없습니다.");
            // Unprotect succeeds only for the Windows user whose scope protected the token; the
            // plaintext is zeroed in the finally block.
            var token = ProtectedData.Unprotect(Convert.FromBase64String(encryptedToken), Entropy, DataProtectionScope.CurrentUser);
            try
            {
                // A fresh random 12-byte nonce per board keeps nonces from repeating when the same
                // backup key is reused across exports.
                var nonce = RandomNumberGenerator.GetBytes(12);
                var encrypted = new byte[token.Length];
                var tag = new byte[16];
                using var aes = new AesGcm(Key(backupKey), 16);
                // The boardId is passed as associated data, so a token copied under another
                // boardId fails the tag check on Import.
                aes.Encrypt(nonce, token, encrypted, tag, Encoding.UTF8.GetBytes(node!["boardId"]!.GetValue<string>()));
                // Blob layout is nonce(12) | tag(16) | ciphertext; a 32-byte token gives 60 bytes,
                // which is 80 Base64 characters.
                node["backupAuthenticationToken"] = Convert.ToBase64String(nonce.Concat(tag).Concat(encrypted).ToArray());
                node.AsObject().Remove("protectedAuthenticationToken");
            }
            finally { CryptographicOperations.ZeroMemory(token); }
        }
        // Import rejects any document whose marker is not exactly 1.
        document["backupFormatVersion"] = 1;
        return document.ToJsonString();
    }

    public static string Import(string portableJson, byte[] backupKey)
    {
        var document = JsonNode.Parse(portableJson)?.AsObject()
            ?? throw new InvalidDataException("RF 보드 백업이 올바르지 않습니다.");
        // A missing marker compares as null != 1 and is rejected.
        if (document["backupFormatVersion"]?.GetValue<int>() != 1)
        {
            throw new InvalidDataException("지원하지 않는 RF 보드 백업입니다.");
        }
        var boards = document["boards"]?.AsArray() ?? new JsonArray();
        foreach (var node in boards)
        {
            // A missing token becomes an empty blob, which the length check then rejects.
            var blob = Convert.FromBase64String(node?["backupAuthenticationToken"]?.GetValue<string>() ?? "");
            // 28 is the 12-byte nonce plus the 16-byte tag; a blob of exactly 28 bytes decrypts to
            // an empty token.
            if (blob.Length < 28) throw new InvalidDataException("RF 보드 인증 백업이 손상되었습니다.");
            var token = new byte[blob.Length - 28];
            try
            {
                using var aes = new AesGcm(Key(backupKey), 16);
                // Decrypt throws a CryptographicException on a wrong key, an altered blob or a
                // mismatched boardId; the exception leaves the method, so no partly converted
                // document is returned.
                aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), token,
                    Encoding.UTF8.GetBytes(node!["boardId"]!.GetValue<string>()));
                // The token is re-protected under the current user, so only the account running
                // the import can read it later.
                node["protectedAuthenticationToken"] = Convert.ToBase64String(ProtectedData.Protect(token, Entropy, DataProtectionScope.CurrentUser));
                node.AsObject().Remove("backupAuthenticationToken");
            }
            finally { CryptographicOperations.ZeroMemory(token); }
        }
        // Dropping the marker restores the local shape that Export expects as input.
        document.Remove("backupFormatVersion");
        return document.ToJsonString();
    }
}

/// <summary>Stable local assistant identity and bearer token for one wireless board.</summary>
public sealed record RfWirelessBoardRegistration(
    string BoardId,
    string DisplayName,
    string AuthenticationToken,
    string CreatedAtUtc,
    string UpdatedAtUtc)
{
    /// <summary>
    /// Overriding the record's generated ToString keeps AuthenticationToken out of logs and
    /// debugger output.
    /// </summary>
    public override string ToString() => $"RF board {BoardId} ({DisplayName})";
}

/// <summary>Board identity submitted during the explicit pairing flow.</summary>
public sealed record RfBoardRegistrationRequest(string BoardId, string DisplayName);

/// <summary>Shared constants and proof calculation for the Counter board's HMAC channel.</summary>
public static class RfCounterUsbProtocol
{
    public const string BoardPrefix = "counter-usb-";
    public const string SocketPath = "api/rf/counter-usb/tunnel";

    /// <summary>
    /// The prefix match ignores case; a null id yields null, which "== true" turns into false.
    /// </summary>
    public static bool IsCounterUsb(string? boardId)
        => boardId?.StartsWith(BoardPrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The proof is uppercase hex of HMAC-SHA256, keyed by the token, over "nonce:boardId"; for
    /// nonce "abc" and board "counter-usb-1" the message is "abc:counter-usb-1".
    /// </summary>
    public static string ComputeProof(string token, string nonce, string boardId)
        => Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(nonce + ":" + boardId)));
}

/// <summary>Desired ceiling-fan state derived from one cached environment sensor.</summary>
public sealed record RfFanTemperatureDecision(bool? DesiredIsRunning, string Message);

/// <summary>Shared hysteresis rules for the atomic ceiling-fan AND-temperature automation.</summary>
public static class RfFanTemperaturePlanner
{
    /// <summary>
    /// Null settings become built-in disabled defaults. Only TemperatureSource is normalized, so an
    /// empty or unknown source becomes "indoor" and the temperatures pass through unchanged.
    /// </summary>
    public static RfFanTemperatureAutomationSnapshot Normalize(
        RfFanTemperatureAutomationSnapshot? settings)
    {
        settings ??= new(false, "indoor", 26, 24, 24, 22, false, 60);
        var normalized = settings with { };
        normalized = normalized with { TemperatureSource = (settings.TemperatureSource ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "outdoor" => "outdoor",
            "both" => "both",
            _ => "indoor"
        } };
        return normalized;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure's message is returned; disabled or absent
    /// automation passes with an empty error.
    /// </summary>
    public static bool TryValidate(RfRemoteProfileSnapshot profile, out string error)
    {
        error = string.Empty;
        var settings = profile.FanTemperatureAutomation;
        if (settings?.IsEnabled != true) return true;
        if (RfRemoteModes.Normalize(profile.Mode) != "ceiling-fan")
            return Fail("온도 자동제어는 실링팬 모드에서만 사용할 수 있습니다.", out error);
        var source = (settings.TemperatureSource ?? string.Empty).Trim().ToLowerInvariant();
        if (source != "indoor" && source != "outdoor" && source != "both")
            return Fail("실링팬의 온도 기준을 내부·외부·내부와 외부 중에서 선택해 주세요.", out error);
        // With source "both", the indoor and outdoor ranges must each be valid.
        if ((source == "indoor" || source == "both")
            && !ValidRange(settings.IndoorOnTemperature, settings.IndoorOffTemperature))
            return Fail("내부 온도는 -50~60℃이며, 켜짐 온도가 꺼짐 온도보다 높아야 합니다.", out error);
        if ((source == "outdoor" || source == "both")
            && !ValidRange(settings.OutdoorOnTemperature, settings.OutdoorOffTemperature))
            return Fail("외부 온도는 -50~60℃이며, 켜짐 온도가 꺼짐 온도보다 높아야 합니다.", out error);
        // The interval bounds are inclusive, so 10 and 3600 both pass.
        if (settings.MinimumCommandIntervalSeconds is < 10 or > 3_600)
            return Fail("실링팬 명령 간격은 10~3600초로 설정해 주세요.", out error);

        // Both dedicated fan buttons must be learned, meaning they have a signal, and their
        // signals must differ.
        var onSignal = SelectFanButton(profile, true);
        var offSignal = SelectFanButton(profile, false);
        if (onSignal is null || offSignal is null)
            return Fail("조명을 건드리지 않도록 '실링팬 ON'과 '실링팬 OFF' 전용 신호를 모두 학습해 주세요.", out error);
        if (string.Equals(onSignal.SignalId, offSignal.SignalId, StringComparison.OrdinalIgnoreCase))
            return Fail("실링팬 ON·OFF에는 서로 다른 전용 신호를 학습해 주세요.", out error);
        // A fan-on button whose guest action is "off", or a fan-off button whose action is "on",
        // would run against its own direction.
        if (RfGuestSeatControlActions.Normalize(onSignal.GuestSeatControlAction) == "off"
            || RfGuestSeatControlActions.Normalize(offSignal.GuestSeatControlAction) == "on")
            return Fail("실링팬 ON·OFF의 손님 제어 동작이 버튼 방향과 반대로 설정되어 있습니다.", out error);
        // Every other automatic button is checked so that occupancy automation cannot also switch
        // the fan.
        foreach (var button in profile.Buttons ?? [])
        {
            if (!IsAutomatic(button)) continue;
            var id = (button.ButtonId ?? string.Empty).Trim().ToLowerInvariant();
            if (id is "fan-on" or "fan-off") continue;
            if (id is "light-on" or "light-off"
                && (string.Equals(button.SignalId, onSignal.SignalId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(button.SignalId, offSignal.SignalId, StringComparison.OrdinalIgnoreCase)))
                return Fail($"'{button.Label}'에는 실링팬 신호와 다른 조명 전용 신호를 학습해 주세요.", out error);
            // FilterOccupancySequence replaces these combined buttons with the matching light
            // button. That button must therefore exist, carry no guest action and use a signal
            // separate from both fan signals.
            if (id is "power-on" or "power-off" or "fan-light-on" or "fan-light-off")
            {
                var turnsOn = id is "power-on" or "fan-light-on";
                var lightButton = FindLearnedButton(profile, turnsOn ? "light-on" : "light-off");
                if (lightButton is not null
                    && string.IsNullOrWhiteSpace(RfGuestSeatControlActions.Normalize(lightButton.GuestSeatControlAction))
                    && !string.Equals(lightButton.SignalId, onSignal.SignalId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(lightButton.SignalId, offSignal.SignalId, StringComparison.OrdinalIgnoreCase))
                    continue;
                return Fail($"'{button.Label}'의 기존 조명 동작을 유지하려면 '{(turnsOn ? "조명 ON" : "조명 OFF")}' 전용 신호를 따로 학습하고 손님 제어는 '사용 안 함'으로 설정해 주세요.", out error);
            }
            // Any remaining automatic button with a guest seat action would compete with the
            // temperature control.
            if (!string.IsNullOrWhiteSpace(RfGuestSeatControlActions.Normalize(button.GuestSeatControlAction)))
                return Fail($"'{button.Label}'의 손님용 팬 자동제어가 온도 제어와 충돌합니다. 이 버튼의 좌석 조건을 '수동만'으로 바꾸거나 실링팬 전용 버튼을 사용해 주세요.", out error);
        }
        return true;
    }

    /// <summary>
    /// A null DesiredIsRunning means no command. For example, with an indoor source set to on 26
    /// and off 24, a reading of 25 keeps currentFanRunning, 26 gives true and 24 gives false.
    /// </summary>
    public static RfFanTemperatureDecision Evaluate(
        RfFanTemperatureAutomationSnapshot settings,
        double? indoorTemperature,
        double? outdoorTemperature,
        int? occupiedSeatCount,
        bool? currentFanRunning)
    {
        if (!settings.IsEnabled) return new(null, "온도 자동제어 사용 안 함");
        settings = Normalize(settings);
        // The occupancy gate comes before temperature, so with no occupied seat the fan is turned
        // off even when it is hot.
        if (settings.RequireOccupiedSeat)
        {
            if (occupiedSeatCount is null) return new(null, "대상 좌석을 확인할 수 없어 현재 상태 유지");
            if (occupiedSeatCount <= 0) return new(false, "사용 중인 좌석 없음");
        }

        var useIndoor = settings.TemperatureSource is "indoor" or "both";
        var useOutdoor = settings.TemperatureSource is "outdoor" or "both";
        // Any required sensor that is unreadable or out of range keeps the current state rather
        // than guessing.
        if ((useIndoor && !Available(indoorTemperature)) || (useOutdoor && !Available(outdoorTemperature)))
            return new(null, "필요한 온도를 읽지 못해 현재 상태 유지");

        // Starting needs every used source at or above its on threshold, while stopping needs any
        // used source at or below its off threshold. Start is tested first, so it wins if both
        // conditions hold.
        var shouldStart =
            (!useIndoor || indoorTemperature >= settings.IndoorOnTemperature) &&
            (!useOutdoor || outdoorTemperature >= settings.OutdoorOnTemperature);
        var shouldStop =
            (useIndoor && indoorTemperature <= settings.IndoorOffTemperature) ||
            (useOutdoor && outdoorTemperature <= settings.OutdoorOffTemperature);
        return shouldStart
            ? new(true, "켜짐 온도에 도달")
            : shouldStop
                ? new(false, "꺼짐 온도에 도달")
                : new(currentFanRunning, "켜짐·꺼짐 온도 사이여서 현재 상태 유지");
    }

    public static RfRemoteButtonSnapshot? SelectFanButton(
        RfRemoteProfileSnapshot profile, bool powerOn)
        => FindLearnedButton(profile, powerOn ? "fan-on" : "fan-off");

    /// <summary>
    /// When automation is enabled, fan steps are dropped and power or fan-light steps become
    /// light-only buttons, which are dropped if unlearned. Other steps with guest actions are
    /// dropped, and duplicates by ButtonId are removed. For example, [power-on, fan-on, light-on]
    /// becomes [light-on].
    /// </summary>
    public static IReadOnlyList<RfRemoteButtonSnapshot> FilterOccupancySequence(
        RfRemoteProfileSnapshot profile, IReadOnlyList<RfRemoteButtonSnapshot> sequence)
    {
        if (profile.FanTemperatureAutomation?.IsEnabled != true) return sequence;
        var result = new List<RfRemoteButtonSnapshot>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in sequence)
        {
            var id = (step.ButtonId ?? string.Empty).Trim().ToLowerInvariant();
            var selected = step;
            if (id is "fan-on" or "fan-off")
                continue;
            if (id is "power-on" or "fan-light-on") selected = FindLearnedButton(profile, "light-on");
            else if (id is "power-off" or "fan-light-off") selected = FindLearnedButton(profile, "light-off");
            else if (!string.IsNullOrWhiteSpace(RfGuestSeatControlActions.Normalize(step.GuestSeatControlAction)))
                continue;
            if (selected is not null && seen.Add(selected.ButtonId)) result.Add(selected);
        }
        return result;
    }

    /// <summary>
    /// The "R" format with the invariant culture keeps the doubles round-trippable and independent
    /// of locale.
    /// </summary>
    public static string BuildAutomationFingerprint(
        RfFanTemperatureAutomationSnapshot settings)
    {
        settings = Normalize(settings);
        return string.Join("|",
            settings.IsEnabled,
            settings.TemperatureSource,
            settings.IndoorOnTemperature.ToString("R", CultureInfo.InvariantCulture),
            settings.IndoorOffTemperature.ToString("R", CultureInfo.InvariantCulture),
            settings.OutdoorOnTemperature.ToString("R", CultureInfo.InvariantCulture),
            settings.OutdoorOffTemperature.ToString("R", CultureInfo.InvariantCulture),
            settings.RequireOccupiedSeat,
            settings.MinimumCommandIntervalSeconds);
    }

    /// <summary>
    /// Returns the first button with a matching id (case ignored) that has a signal, so an
    /// unlearned entry is passed over in favour of a later learned one.
    /// </summary>
    private static RfRemoteButtonSnapshot? FindLearnedButton(
        RfRemoteProfileSnapshot profile, string id)
        => (profile.Buttons ?? []).FirstOrDefault(button =>
            string.Equals(button.ButtonId, id, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(button.SignalId));

    /// <summary>
    /// A button counts as automatic when it is learned and its normalized occupancy condition is
    /// anything other than "manual".
    /// </summary>
    private static bool IsAutomatic(RfRemoteButtonSnapshot button) =>
        !string.IsNullOrWhiteSpace(button.SignalId)
        && RfSeatOccupancyConditions.Normalize(button.OccupancyCondition) != "manual";

    /// <summary>
    /// Null, NaN, infinity and values outside -50..60 all count as unreadable.
    /// </summary>
    private static bool Available(double? value)
        => value is { } temperature && double.IsFinite(temperature)
        && temperature >= -50 && temperature <= 60;

    /// <summary>
    /// On must be strictly above off, so equal thresholds are rejected and a hysteresis band always
    /// remains.
    /// </summary>
    private static bool ValidRange(double on, double off) =>
        double.IsFinite(on) && double.IsFinite(off)
        && on is >= -50 and <= 60 && off is >= -50 and <= 60 && on > off;

    /// <summary>
    /// Sets the error and returns false, so each validation failure can be returned in one
    /// statement.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }
}
