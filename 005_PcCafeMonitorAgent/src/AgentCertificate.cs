/*
 * Gives the agent its TLS identity. If the profile already holds a certificate or a thumbprint, it
 * reuses the stored PKCS#12 certificate and throws rather than replacing it. Otherwise it creates
 * a self-signed RSA certificate whose subject alternative names cover the machine name, localhost,
 * loopback and the machine's IPv4 addresses, and saves it to the profile. CollectAddresses lists
 * those addresses from adapters that are up and sorts them by rank, then by the order they were
 * found; SeatAddresses also drops link-local ones.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PcCafeMonitorAgent;

static class AgentCertificate
{
    /// <summary>
    /// A lower rank sorts earlier in CollectAddresses, so private LAN addresses come first, then
    /// carrier NAT, public and link-local ones.
    /// </summary>
    private const int RankPrivate = 0;
    private const int RankCarrierNat = 1;
    private const int RankPublic = 2;
    private const int RankLinkLocal = 3;

    public static X509Certificate2 LoadOrCreate(AgentProfile profile)
    {
        // A stored PFX or a recorded thumbprint means an identity already exists. Load failures
        // then throw instead of falling through to creation, so the recorded thumbprint is never
        // replaced. A thumbprint with an empty PFX fails in LoadExisting.
        if (profile.CertificatePfxProtected.Length > 0 ||
            profile.CertificateThumbprint.Length > 0)
        {
            var existing = LoadExisting(profile);
            // On success the caller owns the returned certificate. If recording the thumbprint or
            // PreserveIdentity throws, the certificate is disposed before rethrowing, so its key
            // handle does not leak.
            try
            {
                profile.CertificateThumbprint = existing.Thumbprint;
                profile.PreserveIdentity();
                return existing;
            }
            catch
            {
                existing.Dispose();
                throw;
            }
        }
        // Without permission to create, startup aborts here instead of minting a new thumbprint.
        if (!profile.CanCreateCertificate)
            throw new CryptographicException("기존 모니터링 인증서가 없습니다. 새 지문을 만들지 않고 시작을 중단합니다. 기존 설정 또는 백업을 복구하세요.");
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=PcCafeMonitorAgent",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        foreach (var address in LocalAddresses())
            san.AddIpAddress(address);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            critical: false));
        // This extended key usage is the standard server-authentication purpose, which marks the
        // certificate for TLS server use.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") },
            false));
        // NotBefore is one day back, so a client clock slightly behind still accepts the
        // certificate. The certificate is valid for ten years.
        using var self = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1),
            DateTimeOffset.UtcNow.AddYears(10));
        // Round-tripping through PKCS#12 stores the same bytes in the profile that are loaded
        // here. The returned certificate gets an exportable user key set and no longer depends on
        // the disposed key and self objects.
        var pfx = self.Export(X509ContentType.Pfx);
        profile.CertificatePfx = pfx;
        var loaded = X509CertificateLoader.LoadPkcs12(
            pfx,
            password: null,
            keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.UserKeySet);
        try
        {
            profile.CertificateThumbprint = loaded.Thumbprint;
            profile.PreserveIdentity();
            return loaded;
        }
        catch
        {
            loaded.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Checks run in order: a non-empty PFX, a parseable blob, a private key, a thumbprint equal to
    /// the recorded one (skipped when that is blank), and a NotAfter still in the future. Each
    /// failure disposes the certificate and throws CryptographicException, and none of them changes
    /// the profile.
    /// </summary>
    internal static X509Certificate2 LoadExisting(AgentProfile profile)
    {
        var pfx = profile.CertificatePfx;
        if (pfx.Length == 0)
            throw new CryptographicException("저장된 모니터링 인증서를 복호화하지 못했습니다. 기존 실행 계정과 프로필을 확인하세요. 인증서 지문은 변경하지 않았습니다.");
        X509Certificate2 loaded;
        try
        {
            loaded = X509CertificateLoader.LoadPkcs12(
                pfx,
                password: null,
                keyStorageFlags: X509KeyStorageFlags.Exportable | X509KeyStorageFlags.UserKeySet);
        }
        catch (CryptographicException exception)
        {
            throw new CryptographicException("저장된 모니터링 인증서를 읽지 못했습니다. 기존 인증서를 보존하고 시작을 중단합니다.", exception);
        }
        if (!loaded.HasPrivateKey)
        {
            loaded.Dispose();
            throw new CryptographicException("모니터링 인증서의 개인 키가 없습니다. 기존 인증서를 보존하고 시작을 중단합니다.");
        }
        // The comparison ignores case, so an upper- and lower-case hex spelling of the same
        // thumbprint still matches.
        if (!string.IsNullOrWhiteSpace(profile.CertificateThumbprint) &&
            !string.Equals(profile.CertificateThumbprint, loaded.Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            loaded.Dispose();
            throw new CryptographicException("저장된 인증서와 기존 지문이 다릅니다. 지문을 덮어쓰지 않고 시작을 중단합니다.");
        }
        // NotAfter is local time, so it is converted before comparing with UtcNow.
        if (loaded.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
        {
            loaded.Dispose();
            throw new CryptographicException("모니터링 인증서가 만료되었거나 PC 시간이 잘못되었습니다. 기존 지문은 유지합니다. PC 시간과 인증서를 확인하세요.");
        }
        return loaded;
    }

    public static IReadOnlyList<IPAddress> LocalAddresses() => CollectAddresses(false);

    public static IReadOnlyList<IPAddress> SeatAddresses() => CollectAddresses(true);

    private static IReadOnlyList<IPAddress> CollectAddresses(bool seatOnly)
    {
        var candidates = new List<(IPAddress Address, int Rank, int Order)>();
        var order = 0;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down, loopback or tunnel are skipped entirely.
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    continue;
                foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                {
                    var address = unicast.Address;
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    // An address that appears on two adapters is kept once, at the position of the
                    // first one found.
                    if (IPAddress.IsLoopback(address) || candidates.Any(one => one.Address.Equals(address)))
                        continue;
                    var rank = RankOf(address);
                    // SeatAddresses leaves out 169.254.x.x. LocalAddresses keeps it but sorts it
                    // last.
                    if (seatOnly && rank == RankLinkLocal)
                        continue;
                    // The counter only advances for accepted addresses, so it records discovery
                    // order as the tie-breaker.
                    candidates.Add((address, rank, order++));
                }
            }
        }
        catch
        {
            // IP 목록이 없어도 계속합니다.
        }
        return candidates
            .OrderBy(one => one.Rank)
            .ThenBy(one => one.Order)
            .Select(one => one.Address)
            .ToList();
    }

    /// <summary>
    /// Private means 10/8, 172.16/12 or 192.168/16. Link-local is 169.254/16 and carrier NAT is
    /// 100.64/10. Anything else, including non-IPv4 bytes, ranks as public.
    /// </summary>
    private static int RankOf(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length != 4) return RankPublic;
        if (bytes[0] == 10 ||
            (bytes[0] == 192 && bytes[1] == 168) ||
            (bytes[0] == 172 && bytes[1] is >= 16 and <= 31)) return RankPrivate;
        if (bytes[0] == 169 && bytes[1] == 254) return RankLinkLocal;
        if (bytes[0] == 100 && bytes[1] is >= 64 and <= 127) return RankCarrierNat;
        return RankPublic;
    }
}
