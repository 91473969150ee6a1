using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Port layout and virtual-HID crypto helpers shared by every component that talks to a seat.
/// </summary>
public static class RemoteControlDefaults
{
    public const int RustDeskNatTestPort = 21115;
    public const int RustDeskRelayPort = 21117;
    public const int SunshineBasePort = 47989;
    public const int SunshineWebUiPort = 47990;
    public const int SunshineVirtualHidRelativePort = 25;
    /// <summary>Distance between the base ports of two neighbouring Sunshine port families.</summary>
    public const int SunshinePortFamilyStride = 32;
    public const string SunshineMoonlightDefaultAppName = "Desktop";
    public const int SunshineExtendedBasePortStart = 1029;
    public const int SunshineExtendedSlotCount = 1467;
    /// <summary>
    /// Logical slot 627 is never handed out; ResolveExtendedSunshineBasePortFromSlot skips over it.
    /// </summary>
    private const int SunshineExtendedRustDeskReservedSlot = 627;
    private const int SunshineExtendedOverflowSlotStart = 0;
    private const int SunshineExtendedOverflowSlotCount = 256;
    private const int SunshineExtendedSingleLetterZoneSlotStart = 256;
    private const int SunshineExtendedSingleLetterZoneStride = 32;
    private const int SunshineExtendedHashedSlotStart = 1088;
    private const int SunshineExtendedHashedSlotCount = 378;
    /// <summary>
    /// Guards swaps and reads of the roster dictionary; the dictionary itself is never mutated
    /// after publication.
    /// </summary>
    private static readonly object ConfiguredSeatPortSync = new();
    private static Dictionary<string, int> _configuredSeatBasePorts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces the local connected-PC roster used for deterministic Sunshine port assignment.
    /// </summary>
    public static void RegisterConfiguredSeats(IEnumerable<string> seatNames)
    {
        if (seatNames is null)
        {
            return;
        }

        // Sorting makes collision probing independent of input order, so every process with the
        // same roster gets the same ports.
        var normalizedSeats = seatNames
            .Select(NormalizeSeatIdentifierForPortMap)
            .Where(static name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Built in full off-lock and then published by a single reference swap, so readers never
        // see a half-filled map.
        var assignedBasePorts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var occupiedBasePorts = new HashSet<int>();
        foreach (var seat in normalizedSeats)
        {
            // Seats that keep their formula port are unaffected by unrelated roster members,
            // except when they collide.
            var desiredPort = ResolveDeterministicSunshineBasePortForSeat(
                seat,
                out var extendedLogicalSlot);
            if (occupiedBasePorts.Add(desiredPort))
            {
                assignedBasePorts[seat] = desiredPort;
                continue;
            }

            // Two distinct seat names can land on the same port; probe forward
            // through the extended slots from the desired slot for a free one.
            var startSlot = extendedLogicalSlot ?? SunshineExtendedHashedSlotStart;
            // Probing wraps over 1466 usable logical slots, 0..1465.
            var slotDomain = SunshineExtendedSlotCount - 1; // the RustDesk-reserved slot is skipped.
            var assignedPort = desiredPort;
            // If every candidate is taken, the seat keeps its colliding desired port.
            for (var offset = 1; offset < slotDomain; offset++)
            {
                var candidatePort = ResolveExtendedSunshineBasePortFromSlot((startSlot + offset) % slotDomain);
                if (!occupiedBasePorts.Add(candidatePort))
                {
                    continue;
                }

                assignedPort = candidatePort;
                break;
            }
            assignedBasePorts[seat] = assignedPort;
        }

        // Null input leaves the previous roster untouched, but an empty list clears it.
        lock (ConfiguredSeatPortSync)
        {
            _configuredSeatBasePorts = assignedBasePorts;
        }
    }

    /// <summary>
    /// Any explicitly registered roster is used exactly; otherwise the
    /// deterministic seat formula selects the base port.
    /// </summary>
    public static int ResolveSunshineBasePortForSeat(string pcNumber)
    {
        // Roster keys are normalized the same way, so "pc3" and "PC-3" find the same entry.
        var normalized = NormalizeSeatIdentifierForPortMap(pcNumber);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            lock (ConfiguredSeatPortSync)
            {
                if (_configuredSeatBasePorts.TryGetValue(normalized, out var configuredPort))
                {
                    return configuredPort;
                }
            }
        }

        // Unregistered seats fall back to the formula, which may collide with a registered seat.
        return ResolveDeterministicSunshineBasePortForSeat(pcNumber, out _);
    }

    /// <summary>
    /// Normalizes explicit or bare-numeric PC labels into the canonical
    /// <c>PC-N</c> identity, and other prefix-plus-number labels into
    /// <c>PREFIX-N</c>, so the same seat always maps to the same port.
    /// </summary>
    private static string NormalizeSeatIdentifierForPortMap(string pcNumber)
    {
        var normalized = (pcNumber ?? string.Empty)
            .Trim()
            .ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (TryParseExplicitOrNumericPcSeatNumber(normalized, out var numericSeat))
        {
            // Leading zeros collapse, for example "pc007" becomes "PC-7".
            return "PC-" + numericSeat.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        var suffixStart = normalized.Length;
        // Finds the trailing run of digits; an all-digit name was already handled above.
        while (suffixStart > 0 && char.IsDigit(normalized[suffixStart - 1]))
        {
            suffixStart--;
        }

        if (suffixStart > 0 && suffixStart < normalized.Length)
        {
            var prefix = normalized[..suffixStart]
                .TrimEnd('-', '_', ' ', '#');
            var suffix = normalized[suffixStart..];
            if (prefix.Length > 0
                && int.TryParse(
                    suffix,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var seatNumber)
                && seatNumber > 0)
            {
                return prefix + "-" + seatNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // Names with no usable positive suffix are kept uppercase as they are.
        return normalized;
    }

    /// <summary>
    /// Recognizes only explicit PC-prefixed or bare-numeric PC names with a positive number.
    /// </summary>
    private static bool TryParseExplicitOrNumericPcSeatNumber(
        string normalizedPcNumber,
        out int pcSeatNumber)
    {
        pcSeatNumber = 0;
        var text = normalizedPcNumber;
        var hadExplicitPcPrefix = false;
        if (text.StartsWith("PC-", StringComparison.Ordinal)
            || text.StartsWith("PC_", StringComparison.Ordinal)
            || text.StartsWith("PC ", StringComparison.Ordinal))
        {
            // "PC 12" becomes "12" after the prefix is dropped.
            text = text[3..].Trim();
            hadExplicitPcPrefix = true;
        }
        else if (text.StartsWith("PC", StringComparison.Ordinal))
        {
            // Plain "PC" plus digits, for example "PC12", is also accepted.
            text = text[2..].Trim();
            hadExplicitPcPrefix = true;
        }

        // Zero, or a number too large for int, is rejected, so "PC0" falls through to the prefix
        // rules.
        if ((hadExplicitPcPrefix || normalizedPcNumber.All(char.IsDigit))
            && text.Length > 0
            && text.All(char.IsDigit)
            && int.TryParse(
                text,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out pcSeatNumber))
        {
            return pcSeatNumber > 0;
        }

        return false;
    }

    /// <summary>Deterministic base-port formula; also used to extend beyond reserved-slot boundaries.</summary>
    private static int ResolveDeterministicSunshineBasePortForSeat(
        string pcNumber,
        out int? extendedLogicalSlot)
    {
        extendedLogicalSlot = null;

        // Seats 1..547 use the base range: 47989 + 547*32 = 65493, the last family that fits below
        // 65535.
        var maxBaseSlot = Math.Max(1, 547);

        var text = (pcNumber ?? string.Empty).Trim().ToUpperInvariant();
        if (TryParseExplicitOrNumericPcSeatNumber(text, out var pcSeatNumber))
        {
            if (pcSeatNumber <= maxBaseSlot)
            {
                // Example: PC-3 maps to 47989 + 96 = 48085.
                return SunshineBasePort + (pcSeatNumber * SunshinePortFamilyStride);
            }

            // Seats above the base ceiling wrap into the 256 overflow slots at the
            // start of the extended block.
            var overflowSlot = (pcSeatNumber - maxBaseSlot - 1) % SunshineExtendedOverflowSlotCount;
            extendedLogicalSlot = overflowSlot;
            return ResolveExtendedSunshineBasePortFromSlot(overflowSlot);
        }

        var prefixEnd = text.Length;
        while (prefixEnd > 0 && char.IsDigit(text[prefixEnd - 1]))
        {
            prefixEnd--;
        }

        if (prefixEnd > 0 && prefixEnd < text.Length)
        {
            var prefix = text[..prefixEnd].TrimEnd('-', '_', ' ', '#');
            var suffix = text[prefixEnd..];
            if (prefix.Length > 0
                && int.TryParse(
                    suffix,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var suffixNumber)
                && suffixNumber >= 1)
            {
                // Level 1A: single uppercase letter + suffix 1–32.
                // Each letter owns 32 slots, so 26 × 32 = 832 entries fill the 256–1087 zone.
                if (prefix.Length == 1 && prefix[0] >= 'A' && prefix[0] <= 'Z' && suffixNumber <= SunshineExtendedSingleLetterZoneStride)
                {
                    // Example: "B7" maps to slot 256 + 32 + 6 = 294.
                    var letterSlot = SunshineExtendedSingleLetterZoneSlotStart
                        + ((prefix[0] - 'A') * SunshineExtendedSingleLetterZoneStride)
                        + (suffixNumber - 1);
                    extendedLogicalSlot = letterSlot;
                    return ResolveExtendedSunshineBasePortFromSlot(letterSlot);
                }

                // Level 1B (suffix > 32 or multi-char prefix): the FNV hash of the
                // prefix picks a start slot within 1088..1465, and suffix N then
                // occupies start+N-1, wrapping inside that range.
                var prefixHash = (int)(ComputeFnv1aHash(prefix) % (uint)SunshineExtendedHashedSlotCount);
                var slotWithinHashedRange = SunshineExtendedHashedSlotStart
                    + ((int)((uint)(prefixHash + (suffixNumber - 1)) % (uint)SunshineExtendedHashedSlotCount));
                extendedLogicalSlot = slotWithinHashedRange;
                return ResolveExtendedSunshineBasePortFromSlot(slotWithinHashedRange);
            }
        }

        // Other identifiers use the FNV hash into 1088..1465.
        var generalHash = ComputeFnv1aHash(NormalizeSeatIdentifierForPortMap(text));
        var generalSlot = SunshineExtendedHashedSlotStart
            + (int)(generalHash % (uint)SunshineExtendedHashedSlotCount);
        extendedLogicalSlot = generalSlot;
        return ResolveExtendedSunshineBasePortFromSlot(generalSlot);
    }

    /// <summary>Converts a zero-based extended slot to its Moonlight TCP base port, skipping the RustDesk-owned slot.</summary>
    public static int ResolveExtendedSunshineBasePortFromSlot(int logicalSlot)
    {
        // Out-of-range slots are clamped rather than rejected; the top usable slot 1465 becomes
        // physical 1466.
        var clampedSlot = Math.Clamp(logicalSlot, 0, SunshineExtendedSlotCount - 2);
        if (clampedSlot >= SunshineExtendedRustDeskReservedSlot)
        {
            // Example: slot 627 maps to 1029 + 628*32 = 21125, and slot 626 to 21061, so the
            // RustDesk ports 21115 and 21117 stay clear.
            clampedSlot++;
        }
        // The highest port is 1029 + 1466*32 = 47941, whose 32-port family ends below the Sunshine
        // base port.
        return SunshineExtendedBasePortStart + (clampedSlot * SunshinePortFamilyStride);
    }

    /// <summary>FNV-1a 32-bit over the string's characters — deterministic across processes and platforms.</summary>
    private static uint ComputeFnv1aHash(string value)
    {
        const uint fnvOffsetBasis = 2_166_136_261;
        const uint fnvPrime = 16_777_619;
        var hash = fnvOffsetBasis;
        foreach (var ch in value)
        {
            // Works on UTF-16 code units, so the result does not depend on culture or encoding.
            hash ^= ch;
            hash *= fnvPrime;
        }
        return hash;
    }

    /// <summary>Sunshine owns the virtual HID feature channel at base_port + 25 in its retained port family.</summary>
    public static int ResolveVirtualHidPortForSeat(string pcNumber) =>
        ResolveSunshineBasePortForSeat(pcNumber) + SunshineVirtualHidRelativePort;

    /// <summary>Versioned virtual-HID binary frame prefix.</summary>
    public const byte VirtualHidBinaryProtocolMagic = 0x7E;
    public const byte VirtualHidLegacyBinaryProtocolVersion = 2;
    public const byte VirtualHidEncryptedBinaryProtocolVersion = 3;
    public const int VirtualHidBinaryFrameLength = 12;
    public const int VirtualHidEncryptedClientNonceLength = 16;
    public const int VirtualHidEncryptedHandshakeHmacLength = 32;
    /// <summary>
    /// 2 bytes of magic and version, a 16-byte nonce and a 32-byte HMAC: 50 bytes in all.
    /// </summary>
    public const int VirtualHidEncryptedHandshakeTotalLength = 2 + VirtualHidEncryptedClientNonceLength + VirtualHidEncryptedHandshakeHmacLength;
    public const int VirtualHidEncryptedGcmNonceLength = 12;
    public const int VirtualHidEncryptedGcmTagLength = 16;
    public const int VirtualHidEncryptedMaxBatchFrames = 32;

    /// <summary>
    /// Wall-clock age limit for a per-PC client-capability contract. Ten minutes.
    /// </summary>
    public static readonly TimeSpan ClientRegistrationFreshnessWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// ClientRegistrationAfterPrepareWindow is 2 minutes.
    /// </summary>
    public static readonly TimeSpan ClientRegistrationAfterPrepareWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Bounded future-clock skew for trusted agent-owned fact timestamps.
    /// </summary>
    public static readonly TimeSpan ClientRegistrationClockSkewTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Derives the VHF authentication key from the existing Sunshine HTTPS token.
    /// Domain-separated SHA-256 ensures the derived key cannot be used for TLS or
    /// Sunshine token reuse.
    /// </summary>
    public static byte[] DeriveVirtualHidAuthKey(string? token) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("pccafe-vhf-auth-v3:" + (token ?? "").Trim()));

    /// <summary>
    /// Derives the per-connection AES key from the token and a client nonce.
    /// </summary>
    public static byte[] DeriveVirtualHidConnectionEncryptionKey(string? token, ReadOnlySpan<byte> clientNonce) =>
        HMACSHA256.HashData(
            SHA256.HashData(Encoding.UTF8.GetBytes("pccafe-vhf-enc-v3:" + (token ?? "").Trim())),
            clientNonce);

    /// <summary>Creates the versioned encrypted-channel HMAC over a fresh 16-byte client nonce.</summary>
    public static byte[] CreateVirtualHidEncryptedHandshake(string? token, out byte[] clientNonce)
    {
        clientNonce = new byte[VirtualHidEncryptedClientNonceLength];
        // A fresh random nonce per connection gives each connection its own encryption key.
        RandomNumberGenerator.Fill(clientNonce);
        var payload = HMACSHA256.HashData(DeriveVirtualHidAuthKey(token), clientNonce);
        var handshake = new byte[VirtualHidEncryptedHandshakeTotalLength];
        handshake[0] = VirtualHidBinaryProtocolMagic;
        handshake[1] = VirtualHidEncryptedBinaryProtocolVersion;
        Buffer.BlockCopy(clientNonce, 0, handshake, 2, VirtualHidEncryptedClientNonceLength);
        Buffer.BlockCopy(
            payload,
            0,
            handshake,
            2 + VirtualHidEncryptedClientNonceLength,
            VirtualHidEncryptedHandshakeHmacLength);
        return handshake;
    }

    /// <summary>
    /// Verifies the fixed 48-byte encrypted-channel handshake proof. The caller
    /// must send the same authentication failure for every rejection branch.
    /// </summary>
    public static bool VerifyVirtualHidEncryptedHandshakePayload(
        ReadOnlySpan<byte> clientNonceAndHmac,
        string? expectedToken,
        out byte[] clientNonce)
    {
        clientNonce = [];
        // Checks length before slicing; a blank expected token is always rejected, so an empty
        // token can never authenticate.
        if (string.IsNullOrWhiteSpace(expectedToken)
            || clientNonceAndHmac.Length != VirtualHidEncryptedClientNonceLength + VirtualHidEncryptedHandshakeHmacLength)
        {
            return false;
        }

        var nonce = clientNonceAndHmac[..VirtualHidEncryptedClientNonceLength];
        var suppliedHmac = clientNonceAndHmac[VirtualHidEncryptedClientNonceLength..];
        var expectedHmac = HMACSHA256.HashData(DeriveVirtualHidAuthKey(expectedToken), nonce);
        // A constant-time compare keeps the HMAC check from revealing anything through timing.
        if (!CryptographicOperations.FixedTimeEquals(expectedHmac, suppliedHmac))
        {
            return false;
        }

        // The nonce is copied out only after it has been verified; on failure the caller gets an
        // empty array.
        clientNonce = nonce.ToArray();
        return true;
    }

    /// <summary>
    /// Builds the protocol-v3 GCM nonce and AAD for the whole batch.
    /// The nonce combines the first client-nonce bytes with the 64-bit sequence;
    /// the AAD binds connection nonce, sequence and advertised frame count.
    /// </summary>
    public static void BuildVirtualHidEncryptedPacketNonceAndAad(
        ReadOnlySpan<byte> clientNonce,
        ulong packetSequence,
        byte frameCount,
        Span<byte> gcmNonce,
        Span<byte> associatedData)
    {
        // Uniqueness rests on the sequence: within one connection key, a packetSequence must never
        // be reused.
        clientNonce[..4].CopyTo(gcmNonce[..4]);
        BinaryPrimitives.WriteUInt64LittleEndian(gcmNonce[4..12], packetSequence);

        clientNonce[..VirtualHidEncryptedClientNonceLength].CopyTo(associatedData[..VirtualHidEncryptedClientNonceLength]);
        BinaryPrimitives.WriteUInt64LittleEndian(
            associatedData[VirtualHidEncryptedClientNonceLength..(VirtualHidEncryptedClientNonceLength + 8)],
            packetSequence);
        // The AAD is 25 bytes; associatedData needs at least 25 and gcmNonce at least 12, or the
        // spans throw.
        associatedData[VirtualHidEncryptedClientNonceLength + 8] = frameCount;
    }
}
