/*
 * Issues ten-minute cancellation tokens for the fixed administrator account and later resolves a
 * token back to that actor. Authenticate checks the password and the cancel permission, then
 * stores only a hash of the token along with a hash of the staff settings it was issued against.
 * Actor must be given matching settings, or it drops the token.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ElbeDex;

public sealed class DranedorCancellationAuthorization
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by token hash, so the raw token exists only in the session returned to the caller.
    /// </summary>
    private readonly Dictionary<string, Proof> _proofs = new(StringComparer.Ordinal);
    public const string AdministratorName = "사장님";
    public CounterMonitoringSession Authenticate(string staffJson, DranedorCounterAuthorizationRequest request, DateTime now)
    {
        if (!StaffSettingsProtocol.ValidatePassword(staffJson, new StaffPasswordValidationRequest(AdministratorName, request.Password, true)).IsValid) return null;
        var document = StaffSettingsProtocol.Parse(staffJson, false);
        var staff = FindStaff(document, AdministratorName);
        if (!CanCancel(staff)) return null;
        var actor = staff["staffName"].GetValue<string>();
        var token = DranedorPolicy.Token();
        var expires = now.AddMinutes(10);
        lock (_gate)
        {
            foreach (var key in _proofs.Where(p => p.Value.ExpiresAtUtc <= now).Select(p => p.Key).ToArray()) _proofs.Remove(key);
            // Expired proofs are purged first, so the cap of 128 counts only live tokens; when the
            // cap is reached, no token is issued.
            if (_proofs.Count >= 128) return null;
            _proofs[DranedorPolicy.Hash(token)] = new(actor, DranedorPolicy.Hash(document.ToJsonString()), expires);
        }
        return new(token, actor, expires);
    }

    public string Actor(string token, string staffJson, DateTime now)
    {
        if (!DranedorPolicy.IsToken(token) || string.IsNullOrWhiteSpace(staffJson)) return null;
        lock (_gate)
        {
            var tokenHash = DranedorPolicy.Hash(token);
            if (!_proofs.TryGetValue(tokenHash, out var proof)) return null;
            var document = StaffSettingsProtocol.Parse(staffJson, false);
            // Any of three things revokes the proof: a change to the re-serialized staff settings,
            // an expiry at or before now, or a lost cancel permission. Once revoked, a later call
            // with the same token also fails.
            if (proof.ExpiresAtUtc <= now || proof.Revision != DranedorPolicy.Hash(document.ToJsonString()) || !CanCancel(FindStaff(document, proof.Actor)))
            {
                _proofs.Remove(tokenHash);
                return null;
            }
            return proof.Actor;
        }
    }

    private static JsonObject FindStaff(JsonObject document, string actor) =>
        document["staffMembers"].AsArray().OfType<JsonObject>().FirstOrDefault(s => string.Equals(s["staffName"]?.GetValue<string>(), actor.Trim(), StringComparison.OrdinalIgnoreCase));
    private static bool CanCancel(JsonObject staff)
    {
        // Requires an exact ordinal name match, even though FindStaff matched the trimmed name
        // case-insensitively.
        if (staff is null || !string.Equals(staff["staffName"]?.GetValue<string>(), AdministratorName, StringComparison.Ordinal)) return false;
        // A missing or JSON-null counterPermissions entry grants cancellation; otherwise
        // CanCancelPayments must deserialize as true.
        if (staff["counterPermissions"] is not JsonNode permissionsNode) return true;
        return permissionsNode.Deserialize<StaffCounterPermissions>(Json)?.CanCancelPayments == true;
    }
    private sealed record Proof(string Actor, string Revision, DateTime ExpiresAtUtc);
}
