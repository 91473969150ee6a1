using System.Text.Json.Nodes;

namespace ElbeDex;

/// <summary>
/// The seat client's admin password follows the owner's ("사장님") staff password when one is
/// stored; otherwise the stored client setting stays in force.
/// </summary>
public static class OwnerAdminPasswordPolicy
{
    private const string OwnerStaffName = "사장님";

    public static ClientOperationSettingsSnapshot Apply(ClientOperationSettingsSnapshot settings, string? staffSettingsJson)
    {
        JsonObject document;
        try
        {
            // A null string is parsed as empty. Any parse failure keeps the stored settings, so
            // bad staff data never blocks the client.
            document = StaffSettingsProtocol.Parse(staffSettingsJson ?? string.Empty, allowEmpty: true);
        }
        catch (Exception exception) when (exception is ArgumentException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return settings;
        }

        // Only the first staff entry named exactly OwnerStaffName, compared ordinally, counts. Its
        // password is trimmed, and a missing one becomes empty.
        var ownerPassword = ((JsonArray)document["staffMembers"]!).OfType<JsonObject>()
            .Where(staff => string.Equals(staff["staffName"]?.GetValue<string>(), OwnerStaffName, StringComparison.Ordinal))
            .Select(staff => staff["password"]?.GetValue<string>()?.Trim() ?? string.Empty)
            .FirstOrDefault();
        if (string.IsNullOrEmpty(ownerPassword)
            || StaffSettingsProtocol.IsRedactedPassword(ownerPassword)
            || !ClientOperationSettingsDefaults.TryCreateFromPlainText(ownerPassword, out var ownerSettings, out _))
        {
            return settings;
        }

        return settings with { AdminPasswordHash = ownerSettings.AdminPasswordHash };
    }
}
