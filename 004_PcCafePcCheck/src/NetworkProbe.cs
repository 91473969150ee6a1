/*
 * Measures connectivity from this PC to a configured HTTPS store server: a DNS lookup, eight ICMP
 * pings, then an 8 MiB download and upload through an INetworkTransport. RunAsync validates the
 * target and runs RunCore under a deadline. RunCore publishes running steps through Send, which
 * also keeps the latest step. When the deadline or a transport error interrupts RunCore, that
 * saved step is turned into the failed result, while a caller cancellation is rethrown.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using ElbeDex;

namespace PcCafePcCheck;

internal static class NetworkProbe
{
    internal static async Task<PcCheckStep> RunAsync(string item, PcCheckNetworkTarget target,
        Action<PcCheckStep> progress, CancellationToken ct, INetworkTransport transport = null,
        TimeSpan? timeout = null)
    {
        // Only the internal network item is accepted; a missing or non-HTTPS target gives an
        // unsupported step instead of an exception.
        if (item != "internal-network") throw new ArgumentException("매장 서버 전송 측정은 내부 네트워크에만 사용합니다.", nameof(item));
        if (target is null || !Uri.TryCreate(target.BaseUrl, UriKind.Absolute, out var uri) || uri.Scheme != "https")
            return new PcCheckStep(item, "unsupported", "네트워크 측정 서버가 준비되지 않았습니다.", 100);
        var duration = timeout ?? PcCheckPolicy.NetworkTestLimit;
        // The policy limit is the default and also the upper bound, so a timeout can only shorten
        // the test.
        if (duration <= TimeSpan.Zero || duration > PcCheckPolicy.NetworkTestLimit)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(duration);
        using var connection = transport ?? new NetworkTransport(target);
        var label = target.ServerLabel.Length > 0 ? target.ServerLabel : "매장 서버";
        var route = $"{label} ({uri.Host}:{uri.Port})";
        var clock = Stopwatch.StartNew();
        var latest = new PcCheckStep(item, "running", route + " · DNS 조회", 0);
        var stopped = 0;
        // stopped is set in finally, so a step from a RunCore still running after the result is
        // settled is dropped.
        void Send(PcCheckStep step)
        {
            // 응답 대기 중 CancelAfter가 느리게 실행되어도 확정된 step은 다시 보내지 않습니다.
            if (Volatile.Read(ref stopped) != 0) return;
            Volatile.Write(ref latest, step);
            progress(step);
        }
        try
        {
            // WaitAsync ends the wait at the deadline even if a transport call doesn't observe its
            // token.
            return await RunCore().WaitAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            var interrupted = Volatile.Read(ref latest);
            var message = exception is OperationCanceledException or TimeoutException
                ? deadline.IsCancellationRequested ? "네트워크 검사 전체 제한 60초를 초과했습니다." : "네트워크 검사 단계의 응답 제한 시간을 초과했습니다."
                : "네트워크 통신 실패: " + exception.Message;
            // 중단 전 확정된 단계 이력은 유지하고 총 경과와 제한 시간만 정확한 값으로 바꿉니다.
            var metrics = (interrupted.Metrics ?? Array.Empty<PcCheckMetric>())
                .Where(m => m.Label is not ("실행 시간" or "제한 시간"))
                .Concat(new[] { new PcCheckMetric("실행 시간", clock.Elapsed.TotalSeconds, "초"),
                                new PcCheckMetric("제한 시간", duration.TotalSeconds, "초") })
                .ToArray();
            return PcCheckPolicy.InterruptStep(interrupted, "failed", message) with { Progress = 100, Metrics = metrics };
        }
        finally
        {
            Interlocked.Exchange(ref stopped, 1);
            // Cancelling here stops any transport work RunCore still has pending after a return or
            // failure.
            deadline.Cancel();
        }

        async Task<PcCheckStep> RunCore()
        {
            // Keyed by label, so Set overwrites a metric instead of adding a duplicate.
            var metrics = new Dictionary<string, PcCheckMetric>();
            void Set(string label, double value, string unit) => metrics[label] = new PcCheckMetric(label, value, unit);
            PcCheckMetric[] Metrics()
            {
                Set("실행 시간", clock.Elapsed.TotalSeconds, "초");
                Set("제한 시간", duration.TotalSeconds, "초");
                return metrics.Values.ToArray();
            }
            void Update(string message, int percent)
                => Send(new PcCheckStep(item, "running", route + " · " + message, percent, Metrics()));
            var samples = new List<double>();
            var lost = 0;
            Update("DNS 조회", 0);
            var addresses = await connection.ResolveAsync(uri.Host, deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            // Timed from the start of RunAsync, so this is the lookup time.
            Set("DNS 조회", clock.Elapsed.TotalMilliseconds, "ms");
            if (addresses.Length == 0) throw new IOException("측정 서버 주소를 찾지 못했습니다.");
            for (var i = 0; i < 8; i++)
            {
                deadline.Token.ThrowIfCancellationRequested();
                // All pings go to the first resolved address.
                var roundTrip = await connection.PingAsync(addresses[0], deadline.Token);
                if (roundTrip is { } value) samples.Add(value);
                else lost++;
                Set("응답", samples.Count, "회");
                Set("무응답", lost, "회");
                // Loss percent over the pings sent so far; for example, 2 lost after 5 tries gives
                // 40%.
                Set("ICMP 무응답", lost / (double)(i + 1) * 100, "%");
                if (samples.Count > 0)
                    Set("평균 핑", samples.Average(), "ms");
                if (samples.Count > 1)
                    Set("지터", samples.Zip(samples.Skip(1), (a, b) => Math.Abs(a - b)).Average(), "ms");
                // Pings move progress from 4 to 32% before the transfers report 40 and 70.
                Update("ICMP 응답 확인", (i + 1) * 4);
            }
            Update("8 MiB 다운로드 측정", 40);
            Set("다운로드", await connection.DownloadAsync(uri, deadline.Token), "Mbps");
            deadline.Token.ThrowIfCancellationRequested();
            Update("8 MiB 업로드 측정", 70);
            Set("업로드", await connection.UploadAsync(uri, deadline.Token), "Mbps");
            deadline.Token.ThrowIfCancellationRequested();
            // Lost pings give a warning, not a failure, because both transfers still succeeded.
            return new PcCheckStep(item, lost > 0 ? "warning" : "passed",
                route + " · 8 MiB 양방향 통신 완료. " +
                (lost > 0 ? "ICMP 무응답은 방화벽 차단일 수 있습니다. " : "") +
                "해당 서버까지의 처리량입니다.", 100, Metrics());
        }
    }
}
