// File-scoped namespaces collapse an otherwise deep indentation tree into one predictable level,
// which reduces whitespace noise in large contract and sample-data files.
namespace ElbeDex;

/// <summary>원격 모니터링이 사용하는 VNC 시작 예산의 단일 원본입니다.</summary>
/// <remarks>
/// TightVNC은 인증 연결을 열린 뒤 클라이언트 기본값인 정확히 20초 동안
/// 유지합니다. 하나의 예정 시간표가 central 준비, 에이전트 시작,
/// 클라이언트 요청이 서로 늦어지지 않게 합니다.
/// <code>
/// 사용자 버튼과 준비 요청  0초
/// central 예약 준비          3초부터 90초까지
/// 에이전트 1차 시작 72초예정
/// 클라이언트 요청            10초부터 80초까지, 최대 70초 마감
/// TightVNC 인증 예산         80초부터 100초까지
/// 클라이언트 최종 교체 마감 110초
/// 에이전트 2차 폐기 시각     120초
/// </code>
/// </remarks>
public static class MonitorVncStartupPolicy
{
    /// <summary>기존 에이전트라도 충분히 응답하며 안전하게 밀리는 서버 예약 시간입니다.</summary>
    public static readonly TimeSpan CentralPreparationTimeout = TimeSpan.FromSeconds(90);

    /// <summary>최신 에이전트 장치 식별을 끝까지 기다리는 시간입니다.</summary>
    public static readonly TimeSpan AgentPreparationTimeout = TimeSpan.FromSeconds(85);

    /// <summary>VNC 사용자의 준비 대기가 완전한 클라이언트 시작을 포함할 최대 마감입니다.</summary>
    public static readonly TimeSpan ClientRequestTimeout = TimeSpan.FromSeconds(80);

    /// <summary>준비된 listener 하나를 기다리는 클라이언트 시작 예산입니다.</summary>
    public static readonly TimeSpan ClientStartupTimeout = TimeSpan.FromSeconds(70);

    /// <summary>TightVNC 인증 창을 열 1차 시도 예산입니다.</summary>
    public static readonly TimeSpan FirstAttemptTimeout = TimeSpan.FromSeconds(45);

    /// <summary>클라이언트의 교체 창이 닫힌 뒤 쓰는 2차 에이전트 시도 예산입니다.</summary>
    public static readonly TimeSpan RetryAttemptTimeout = TimeSpan.FromSeconds(20);

    /// <summary>TightVNC의 고정 인증 대기 시간과 일치해야 하는 네트워크 예산입니다.</summary>
    public static readonly TimeSpan AuthenticationTimeout = TimeSpan.FromSeconds(5);

    /// <summary>종류별 명령 요청 예산입니다. VNC는 서버 준비와 클라이언트 시작이 모두 필요합니다.</summary>
    public static int MaximumClientRequestMilliseconds(string kind)
    {
        // Only "vnc", matched exactly, gets the 80-second client request budget; every other kind
        // gets 30 seconds.
        return string.Equals(kind, "vnc", StringComparison.Ordinal)
            ? (int)ClientRequestTimeout.TotalMilliseconds
            : 30_000;
    }
}
