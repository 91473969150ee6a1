/*
 * Persists store link request handles in one JSON file encrypted with DPAPI for the current
 * Windows user, falling back to a .bak copy when the main file cannot be read. Each public method
 * takes a lock, loads the whole list, changes at most one entry and writes the whole list back.
 * GetOrCreate issues a local handle with a random request key. RecordResult then attaches the
 * server's request id and status. GetOrCreateRemoteIdentityKey adds a device key once that status
 * is "approved".
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElbeDex;

/// <summary>
/// Keeps store link requests, including their request keys, encrypted
/// for the current user on this device.
/// </summary>
public sealed class CentralStoreLinkRequestStore
{
    /// <summary>
    /// Extra DPAPI entropy; data protected with these bytes can only be unprotected with the same
    /// bytes, so changing this string leaves existing files unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        "PcCafe.DbServer.StoreLinkRequests.v1");
    /// <summary>
    /// Serializes load-modify-save only among callers sharing this instance.
    /// </summary>
    private readonly object _sync = new();

    public CentralStoreLinkRequestStore(string? path = null)
    {
        FilePath = path ?? Path.Combine(
            StoragePaths.SecurityDirectory, "db-server-store-link-requests.dat");
    }

    public string FilePath { get; }

    /// <summary>
    /// Exactly 43 base64url characters, the unpadded form of 32 random bytes: 44 base64 characters
    /// minus one '=' gives 43.
    /// </summary>
    public static bool IsRequestKey(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length == 43
            && value.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_');
    }

    public IReadOnlyList<CentralStoreLinkRequestHandle> LoadForAccount(string loginId)
    {
        lock (_sync)
        {
            // The login match is case-insensitive on the trimmed value; read failures surface as
            // InvalidOperationException from Load.
            return Load().Where(item => string.Equals(
                item.LoginId, loginId.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    public CentralStoreLinkRequestHandle GetOrCreate(
        string loginId,
        string storeId,
        string storeName,
        string machine,
        string certificate,
        string counterServerEndpoint = "",
        int apiPort = LocalServerDefaults.Port,
        IReadOnlyList<string>? endpoints = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(loginId);
        // A store may be named by id or, when no id is known, by name alone; machine and
        // certificate are always required.
        if (string.IsNullOrWhiteSpace(machine) || string.IsNullOrWhiteSpace(certificate)
            || (string.IsNullOrWhiteSpace(storeId) && string.IsNullOrWhiteSpace(storeName)))
        {
            throw new ArgumentException("신청 대상을 확인해 주세요.");
        }

        lock (_sync)
        {
            List<CentralStoreLinkRequestHandle> handles = Load();
            // Reuses the newest matching request so that repeated calls keep one request key. When
            // storeId is empty, the name is compared case-sensitively instead. Rejected,
            // cancelled, expired or superseded requests are skipped, so a new key is issued for
            // them. Endpoints and port are not compared.
            CentralStoreLinkRequestHandle? existing = handles.LastOrDefault(item =>
                string.Equals(item.LoginId, loginId.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.StoreId, storeId.Trim(), StringComparison.OrdinalIgnoreCase)
                && (storeId.Trim().Length > 0
                    || string.Equals(item.StoreName, storeName.Trim(), StringComparison.Ordinal))
                && string.Equals(item.ComputerName, machine.Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.CertificateThumbprint, certificate.Trim(),
                    StringComparison.OrdinalIgnoreCase)
                && item.Status is not "rejected" and not "cancelled" and not "expired" and not "superseded");
            if (existing is not null)
            {
                return existing;
            }

            // The key is 32 random bytes in unpadded base64url, which passes IsRequestKey.
            // RequestId stays empty until RecordResult fills it.
            var handle = new CentralStoreLinkRequestHandle(
                loginId.Trim(), storeId.Trim(), storeName.Trim(), machine.Trim(), certificate.Trim(),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                "", "unconfirmed", counterServerEndpoint, apiPort, endpoints?.ToArray() ?? [], "");
            handles.Add(handle);
            Save(handles);
            return handle;
        }
    }

    public void RecordResult(
        CentralStoreLinkRequestHandle handle, CentralStoreLinkRequestResult result)
    {
        // These checks run before the file is read; a failed result throws with the server's
        // message and nothing is saved.
        if (!result.Success || string.IsNullOrWhiteSpace(result.RequestId))
        {
            throw new InvalidOperationException(result.Message);
        }
        // A recorded id must not change; an empty stored id accepts whatever the server returns.
        if (handle.RequestId.Length > 0
            && !string.Equals(handle.RequestId, result.RequestId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("연결 신청 번호가 저장된 정보와 다릅니다.");
        }
        // Name-only requests have an empty StoreId, so any store the server reports is accepted
        // for them.
        if (handle.StoreId.Length > 0
            && !string.Equals(handle.StoreId, result.StoreId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("연결 신청 대상 매장이 저장된 정보와 다릅니다.");
        }

        lock (_sync)
        {
            List<CentralStoreLinkRequestHandle> handles = Load();
            // Matches by request key and exact login as stored; the entry's other fields are kept.
            int index = handles.FindIndex(item => item.RequestKey == handle.RequestKey
                && item.LoginId == handle.LoginId);
            if (index < 0)
            {
                throw new InvalidOperationException("저장된 연결 신청 정보를 찾지 못했습니다.");
            }
            // Lower-casing the status keeps later comparisons such as "approved" and GetOrCreate's
            // skip list consistent.
            handles[index] = handles[index] with
            {
                RequestId = result.RequestId,
                Status = result.Status.Trim().ToLowerInvariant()
            };
            Save(handles);
        }
    }

    public string GetOrCreateRemoteIdentityKey(string loginId, string requestId)
    {
        lock (_sync)
        {
            List<CentralStoreLinkRequestHandle> handles = Load();
            int index = handles.FindIndex(item => item.RequestId == requestId
                && string.Equals(item.LoginId, loginId.Trim(), StringComparison.OrdinalIgnoreCase));
            // Only an approved request for this login may get a device key.
            if (index < 0 || handles[index].Status != "approved")
            {
                throw new InvalidOperationException("원격 지원 연결을 갱신할 승인 신청 정보를 확인하지 못했습니다.");
            }
            // A valid stored key is returned unchanged, so the device key stays stable across
            // calls; an empty or invalid one is replaced and saved.
            if (RemoteSupportProtocol.IsDeviceKey(handles[index].RemoteDeviceKey))
            {
                return handles[index].RemoteDeviceKey;
            }

            string deviceKey = RemoteSupportProtocol.NewDeviceKey();
            handles[index] = handles[index] with { RemoteDeviceKey = deviceKey };
            Save(handles);
            return deviceKey;
        }
    }

    private List<CentralStoreLinkRequestHandle> Load()
    {
        Exception? lastError = null;
        // The main file is tried first, then the .bak copy; the first copy that decrypts, parses
        // and holds only valid request keys is used.
        foreach (string path in new[] { FilePath, FilePath + ".bak" })
        {
            if (!File.Exists(path))
            {
                continue;
            }
            try
            {
                byte[] encrypted = File.ReadAllBytes(path);
                byte[] json = ProtectedData.Unprotect(
                    encrypted, Entropy, DataProtectionScope.CurrentUser);
                var handles = JsonSerializer.Deserialize<List<CentralStoreLinkRequestHandle>>(json)
                    ?? throw new JsonException();
                // One malformed key rejects the whole file and moves on to the backup.
                if (handles.Any(item => !IsRequestKey(item.RequestKey)))
                {
                    throw new JsonException();
                }
                return handles;
            }
            catch (Exception error) when (error is IOException
                or CryptographicException or JsonException)
            {
                // Other exception types are not caught and propagate at once.
                lastError = error;
            }
        }
        // Having no files gives an empty list, but an unreadable file throws, so a following Save
        // cannot replace stored requests with a near-empty list.
        if (lastError is not null)
        {
            throw new InvalidOperationException(
                "저장된 연결 신청을 읽지 못했습니다. 신청 파일 백업을 확인해 주세요.", lastError);
        }
        return [];
    }

    private void Save(List<CentralStoreLinkRequestHandle> entries)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(entries);
        var encrypted = ProtectedData.Protect(
            json, Entropy, DataProtectionScope.CurrentUser);
        // The whole list is rewritten on every change.
        SettingsFileStore.WriteAllBytes(FilePath, encrypted, backupExisting: true);
    }
}
