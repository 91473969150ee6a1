using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace PcCafeMonitorAgent;

// 모니터링 서버의 Windows 방화벽 규칙.
//
// 운영 시나리오: 서버 + 에이전트가 **같은 PC** 에서 돌아, 다른 좌석 PC 가 이 서버의
// 포트로 접속한다(ws://192.168.0.3:18790/, UDP 18791 발견). 서버 PC 의 방화벽은 들어오는
// (inbound) 접속을 자동으로 막으므로, 프로그램을 실행해도 좌석 옆에 "방화벽 규칙이 없어
// 좌석이 연결할 수 없습니다" 경고가 뜬다 — 이 규칙을 한 번 만들어 막는다.
//
// 규칙은 TCP(받기·다운로드 서버) 1개 + UDP(발견) 1개 — 서버의 3개 port(management 는
// localhost 전용이라 제외) 중 org/PC 가 정하는 받기·다운로드 port 가 바뀌므로
// 프로필의 port 로 만든다.

internal static class FirewallRules
{
    public const string TcpRuleName = "PcCafe Monitor Agent (Seat TCP)";
    public const string UdpRuleName = "PcCafe Monitor Agent (Discovery UDP)";
    public const string ApplyArgument = "--add-firewall-rules";   // 눌림 시 관리자 권한으로 먼저 실행하는 인자

    public static bool IsElevated
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                // Any failure to read the identity counts as not elevated, which falls through to
                // the UAC path.
                return false;
            }
        }
    }

    public static IReadOnlyList<(string Rule, string Protocol, int[] Ports)> Required(AgentProfile profile)
    {
        int[] tcpPorts = { profile.LanPort, profile.DownloadPort };
        int[] udpPorts = { 18791 };
        // Ports below 1024 or above 65535 give an empty list. Ensure then refuses to act, while
        // Check and Apply find nothing to do, so Check returns true on an invalid profile.
        if (tcpPorts.Concat(udpPorts).Any(port => port is < 1024 or > 65535))
        {
            return Array.Empty<(string, string, int[])>();
        }
        return new[]
        {
            (Rule: TcpRuleName, Protocol: "TCP", Ports: tcpPorts),
            (Rule: UdpRuleName, Protocol: "UDP", Ports: udpPorts),
        };
    }

    /// <summary>TCP·UDP 규칙이 모두 있고 포트까지 맞는가.</summary>
    public static bool Check(AgentProfile profile)
    {
        foreach (var (name, _, ports) in Required(profile))
        {
            if (!RuleMatches(name, ports))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// 방화벽 규칙 보장. 서버 시작 직전에 친다(프로필의 포트가 그대로 규칙으로 만들어진다).
    /// 관리자 권한이면 바로 만들고, 아니면 <paramref name="allowPrompt"/> 에 따라 UAC 확인을 띄워 만든다.
    /// 한 번 만들어지면 다음부터는 바로 붙는다(이미 규칙이 있으면 아무 것도 하지 않는다).
    /// </summary>
    public static (bool Ok, bool PromptCancelled, string Message) Ensure(AgentProfile profile, bool allowPrompt)
    {
        if (Required(profile).Count == 0)
        {
            return (false, false, "포트 설정이 올바르지 않아 방화벽 규칙을 만들지 않았습니다.");
        }
        var portText = $"TCP {PortList(profile)}, UDP {18791.ToString(CultureInfo.InvariantCulture)}";
        if (Check(profile))
        {
            return (true, false, $"방화벽 규칙이 있습니다 ({portText}).");
        }
        if (IsElevated)
        {
            Apply(profile);
            // Apply ignores netsh results, so success is judged only by checking again.
            return Check(profile)
                ? (true, false, $"방화벽 규칙을 만들었습니다 ({portText}).")
                : (false, false, "방화벽 규칙을 만들지 못했습니다. netsh 가 실패했습니다.");
        }
        if (!allowPrompt)
        {
            return (false, false, "방화벽 규칙이 없습니다. 관리자 권한이 필요합니다 — [방화벽 규칙 추가] 를 눌러 주세요.");
        }
        // 프로세스를 관리자 권한으로 다시 실행한다(action=runas) — 프로세스의 권한은 바꿀 수
        // 없으므로(더 필요해지면) 이 방법밖에 없다. 관리자 인스턴스가 규칙을 먼저 만들고 곧
        // 끝나므로, 메인은 그 인스턴스가 끝나기를 기다린 뒤 규칙을 확인·보고한다.
        var module = Environment.ProcessPath ?? string.Empty;
        if (module.Length == 0)
        {
            return (false, false, "실행 파일 경로를 알 수 없어 방화벽 규칙을 만들지 못했습니다.");
        }
        try
        {
            // Verb only takes effect with UseShellExecute = true, so the elevated run cannot
            // redirect output.
            var psi = new ProcessStartInfo(module, ApplyArgument) { UseShellExecute = true, Verb = "runas" };
            using var process = Process.Start(psi);
            if (process == null)
            {
                return (false, false, "관리자 권한 실행을 시작하지 못했습니다.");
            }
            // netsh(최대 15초 + 여유) — 무한정 기다리지 않는다.
            if (!process.WaitForExit((int)TimeSpan.FromMinutes(2).TotalMilliseconds))
            {
                return (false, false, "방화벽 규칙 추가가 끝나지 않았습니다(관리자 권한 확인 대기).");
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, true, "관리자 권한 확인이 거절되어 방화벽 규칙을 만들지 못했습니다. [방화벽 규칙 추가] 로 다시 시도할 수 있습니다.");
        }
        catch (Exception exception)
        {
            return (false, false, $"방화벽 규칙 추가 실패: {exception.Message}");
        }
        // The elevated instance's exit code is not trusted; success is decided by checking the
        // rules again from this process.
        return Check(profile)
            ? (true, false, $"방화벽 규칙을 만들었습니다 ({portText}).")
            : (false, false, "관리자 권한으로 실행했지만 방화벽 규칙이 확인되지 않습니다.");
    }

    /// <summary>현재 프로필 포트로 규칙을 다시 만든다(기존 규칙은 지우고 새로 — 포트 변경 대비). 관리자 권한 필요.</summary>
    public static void Apply(AgentProfile profile)
    {
        foreach (var (name, protocol, ports) in Required(profile))
        {
            // The old rule is deleted first, since adding under the same name would leave a second
            // rule alongside a stale one with old ports. The exit code is ignored because the
            // delete fails when no rule exists yet.
            Netsh(new[] { "advfirewall", "firewall", "delete", "rule", $"name={name}" }, out _);
            Netsh(
                new[]
                {
                    "advfirewall", "firewall", "add", "rule", $"name={name}",
                    "dir=in", "action=allow", $"protocol={protocol}",
                    $"localport={string.Join(",", ports.Select(port => port.ToString(CultureInfo.InvariantCulture)))}",
                    "profile=any", "enable=yes",
                    "description=PcCafe 모니터링 서버가 좌석 클라이언트 접속을 받기 위해 만든 규칙입니다.",
                },
                out _);
        }
    }

    private static string PortList(AgentProfile profile) =>
        $"{profile.LanPort.ToString(CultureInfo.InvariantCulture)},{profile.DownloadPort.ToString(CultureInfo.InvariantCulture)}";

    private static bool RuleMatches(string name, int[] ports)
    {
        if (Netsh(new[] { "advfirewall", "firewall", "show", "rule", $"name={name}" }, out var output) != 0)
        {
            return false;
        }
        // A zero exit code alone does not prove the rule exists, so the output must also contain
        // the rule name.
        if (!output.Contains(name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // 이름이 기본값과 같아도 내용(포트)이 다른 규칙이 있을 수 있다 — 실제 프로필 포트가
        // 들어 있는지 본다. netsh 출력 언어와 무관하게 포트 번호 자체를 찾는다.
        return ports.All(port =>
            Regex.IsMatch(output, $@"(?<![\d.]){port.ToString(CultureInfo.InvariantCulture)}(?![\d.])"));
    }

    private static int Netsh(string[] arguments, out string output)
    {
        output = string.Empty;
        try
        {
            // ArgumentList 로 인자를 토큰 단위로 넘긴다(인자 문자열 조립 금지 원칙).
            var psi = new ProcessStartInfo("netsh") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments)
            {
                psi.ArgumentList.Add(argument);
            }
            using var process = Process.Start(psi);
            if (process == null)
            {
                return -1;
            }
            // Both streams are read to the end before waiting, so a full stderr pipe cannot stall
            // netsh; the 15-second limit only applies after both streams have closed.
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            if (!process.WaitForExit(15000))
            {
                // Kill can throw if netsh exits between the timeout and the call, so that is
                // ignored.
                try { process.Kill(); } catch { }
                return -1;
            }
            output = stdout + stderr;
            return process.ExitCode;
        }
        catch
        {
            return -1;
        }
    }
}
