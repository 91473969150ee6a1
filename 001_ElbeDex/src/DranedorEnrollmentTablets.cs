/*
 * Defines the records for enrollment tablet views and requests, plus a signed enrollment ticket
 * that expires after a set time. Create builds a compact JSON payload holding the store, the
 * normalized actor, a random nonce and an expiry. It base64url-encodes the payload after a version
 * prefix and appends an HMAC-SHA256 signature keyed from a store API token. Verify undoes these
 * steps in order: it splits and decodes the ticket, checks the signature against the supplied
 * tokens, reads the claims, then checks the store and the time window.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using Npgsql;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed record DranedorEnrollmentTabletView(
    string TabletId,
    string Name,
    string Color,
    int SeatCount,
    bool IsConnected,
    bool CanConnect);

public sealed record DranedorEnrollmentTabletList(string StoreName, IReadOnlyList<DranedorEnrollmentTabletView> Tablets);

public sealed record DranedorEnrollmentClaimRequest(string DeviceId, string DeviceName, string? ProposedToken = null);

public sealed record DranedorCreateTabletRequest(string Name, string Color);

public static partial class DranedorEnrollmentTicket
{
    public const string Header = "X-PcCafe-Dranedor-Enrollment";
    /// <summary>
    /// Create uses this to set the expiry, and Verify subtracts it from the expiry to recover the
    /// issue time.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);
    private const string Version = "v1";
    private const int MaxLength = 1024;
    private static readonly byte[] KeyPurpose = Encoding.ASCII.GetBytes("pccafe-dranedor-enrollment-v1");

    public static string Create(string storeId, string storeApiToken, string actor, DateTime utcNow)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(storeApiToken);
        var normalizedActor = InputSecurity.NormalizePlainText(actor, 80, false);
        // An actor that normalizes to empty is rejected rather than signed into a ticket.
        if (normalizedActor.Length == 0)
            throw new ArgumentException("연결 표에 남길 계정이 없습니다.", nameof(actor));
        var payload = new JsonObject
        {
            ["s"] = storeId.Trim(),
            ["a"] = normalizedActor,
            ["n"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            ["e"] = new DateTimeOffset(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc).Add(Lifetime)).ToUnixTimeSeconds(),
        }.ToJsonString();
        // The signature covers the version and encoded payload exactly as they appear in the
        // ticket, so Verify recomputes it from the first two parts without re-serializing the
        // JSON.
        var signed = Version + "." + ToBase64Url(Encoding.UTF8.GetBytes(payload));
        return signed + "." + ToBase64Url(Sign(storeApiToken, signed));
    }

    public static DranedorEnrollmentClaims? Verify(string ticket, string storeId, IEnumerable<string> storeApiTokens, DateTime utcNow) =>
        Verify(ticket, storeId, storeApiTokens, utcNow, out _);

    /// <summary>
    /// Accepts a ticket of Create's form signed with any of the given store API tokens, for the
    /// given store, not yet expired (2 minutes of clock skew allowed either way). error names the
    /// first failed check.
    /// </summary>
    public static DranedorEnrollmentClaims? Verify(string ticket, string storeId, IEnumerable<string> storeApiTokens, DateTime utcNow, out string error)
    {
        var parts = (ticket ?? string.Empty).Trim().Split('.');
        var payload = parts.Length == 3 && parts[0] == Version ? FromBase64Url(parts[1]) : null;
        var signature = payload is null ? null : FromBase64Url(parts[2]);
        if (payload is null || signature is null) { error = "malformed"; return null; }
        var signed = parts[0] + "." + parts[1];
        // Blank tokens are skipped. A ticket signed with any listed token is accepted, which lets
        // several tokens stay valid at once.
        if (!storeApiTokens.Any(token => !string.IsNullOrWhiteSpace(token) && CryptographicOperations.FixedTimeEquals(Sign(token, signed), signature)))
        {
            error = "signature";
            return null;
        }
        string store, actor, nonce;
        DateTime expiresAtUtc;
        try
        {
            // Parsing happens only after the signature matches. A missing key, a wrong value type
            // or an out-of-range expiry throws, and each of these maps to "malformed".
            var claims = JsonNode.Parse(payload)!.AsObject();
            store = claims["s"]!.GetValue<string>();
            actor = claims["a"]!.GetValue<string>();
            nonce = claims["n"]!.GetValue<string>();
            expiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(claims["e"]!.GetValue<long>()).UtcDateTime;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or NullReferenceException or ArgumentOutOfRangeException)
        {
            error = "malformed";
            return null;
        }
        // Create trimmed the store id too, so both sides compare trimmed values. An empty actor or
        // nonce is also reported as "store".
        if (!string.Equals(store, (storeId ?? string.Empty).Trim(), StringComparison.Ordinal) || actor.Length == 0 || nonce.Length == 0)
        {
            error = "store";
            return null;
        }
        var now = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        // With an expiry of 12:10, a ticket is rejected after 12:12. Its implied issue time is
        // 12:00, so it is also rejected before 11:58.
        if (now > expiresAtUtc + ClockSkew || expiresAtUtc - Lifetime > now + ClockSkew)
        {
            error = "expired";
            return null;
        }
        error = string.Empty;
        return new DranedorEnrollmentClaims(store, actor, nonce, expiresAtUtc);
    }

    private static byte[] Sign(string storeApiToken, string signed)
    {
        // The per-token key is an HMAC of the fixed purpose bytes under the trimmed token, so
        // tokens that differ only in surrounding whitespace sign the same way.
        var key = HMACSHA256.HashData(Encoding.UTF8.GetBytes(storeApiToken.Trim()), KeyPurpose);
        return HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(signed));
    }

    private static string ToBase64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[]? FromBase64Url(string value)
    {
        // Empty input, input over 1024 characters and any character outside the base64url alphabet
        // are refused before decoding.
        if (value.Length is > MaxLength or 0 || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            return null;
        var base64 = value.Replace('-', '+').Replace('_', '/')
            + (value.Length % 4) switch { 0 => "", 2 => "==", 3 => "=", _ => "!" };
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
