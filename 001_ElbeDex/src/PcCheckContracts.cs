namespace ElbeDex;

/// <summary>관리자 단말이 저장한 매장 서버 연결 가능 경로이다.</summary>
public sealed record PcCheckNetworkTarget(
    string BaseUrl, string Ticket, string CertificateThumbprint = "", string ServerLabel = "") {
    /// <summary>검증된 서버 인증서 Thumbprint로 HTTPS 연결 대상을 바꾼다.</summary>
    public PcCheckNetworkTarget OnStoreServer(string endpoint, string? thumbprint = null) {
        // Only an absolute HTTPS address without user info is accepted, so credentials or plain
        // HTTP never replace the stored target.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var parsedEndpoint)
         || parsedEndpoint.Scheme != Uri.UriSchemeHttps
         || parsedEndpoint.UserInfo.Length > 0) {
            throw new ArgumentException("매장 서버의 HTTPS 연결 주소를 확인해 주세요.");
        }
        // Only scheme, host and port come from the endpoint; the path and query of the stored
        // BaseUrl are kept.
        return this with {
            BaseUrl = new UriBuilder(BaseUrl) {
                Scheme = Uri.UriSchemeHttps, Host = parsedEndpoint.Host,
                Port = parsedEndpoint.Port }.Uri.AbsoluteUri,
            CertificateThumbprint = thumbprint ?? CertificateThumbprint
        };
    }
}

/// <summary>항목별 점검 제한 시간이다.</summary>
public sealed record PcCheckDurations(
    int CpuMinutes = 20,
    int MemoryMinutes = 20,
    int GpuMinutes = 20) {
    /// <summary>항목별 제한 시간이 1분에서 60분 사이인지 확인한다.</summary>
    public bool Valid => CpuMinutes is >= 1 and <= 60 && MemoryMinutes is >= 1 and <= 60
        && GpuMinutes is >= 1 and <= 60;
    /// <summary>선택한 점검 항목의 감시 제한 시간이다.</summary>
    public TimeSpan For(string item) => item switch {
        "cpu" => TimeSpan.FromMinutes(CpuMinutes), "memory" => TimeSpan.FromMinutes(MemoryMinutes),
        "gpu" => TimeSpan.FromMinutes(GpuMinutes),
        "external-network" => PcCheckPolicy.ExternalNetworkTestLimit,
        _ => PcCheckPolicy.NetworkTestLimit
    };
}

/// <summary>관리자가 내부 PC에서 원하는 항목을 점검하도록 만든 요청이다.</summary>
public sealed record PcCheckRequest(string RunId, string Action, string[]? Items = null,
    string InternalHost = "", string PcNumber = "", PcCheckNetworkTarget? InternalTarget = null,
    PcCheckNetworkTarget? ExternalTarget = null, PcCheckDurations? Durations = null);

/// <summary>사람이 읽고 점검 결과에 넣을 측정값이다.</summary>
public sealed record PcCheckMetric(string Label, double Value, string Unit);
