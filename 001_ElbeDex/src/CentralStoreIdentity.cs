/*
 * Builds store identifiers in three forms: a random GUID-based id, a check for an older id derived
 * from a hashed machine name, and a fixed id hashed from the local API token. The token-based form
 * gives the same id each time it is called with the same token.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElbeDex;

/// <summary>
/// Creates a store identifier that can survive a Windows computer-name
/// change.
/// </summary>
internal static class CentralStoreIdentity
{
    internal static string Create()
    {
        return $"store-{Guid.NewGuid():N}";
    }

    internal static bool IsLegacyMachineIdentity(string storeId, string machineName)
    {
        // A blank machine name hashes as "store", so even empty names compare against one fixed
        // id.
        string normalizedMachineName = string.IsNullOrWhiteSpace(machineName)
            ? "store"
            : machineName.Trim();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedMachineName));
        string prefix = Convert.ToHexString(hash).ToLowerInvariant()[..12];
        return string.Equals(storeId, "store-" + prefix, StringComparison.OrdinalIgnoreCase);
    }

    internal static string ForConflictingInstallation(string localApiToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localApiToken);

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            "pccafe-db-installation:" + localApiToken.Trim()));
        // Keeps 32 hex characters (128 bits) of the hash, longer than the 12-character legacy
        // prefix.
        return "store-" + Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }
}
