using System.Globalization;
using System.Text.Json;
using ElbeDex;

namespace PcCafePcCheck;

/// <summary>
/// The external-network item: runs the Speedtest CLI and turns its JSON lines (testStart, ping,
/// download, upload, result, log) into progress and a final step.
/// </summary>
internal static class SpeedtestProbe
{
    internal const string Item = "external-network";

    internal static async Task<PcCheckStep> RunAsync(Action<PcCheckStep> progress, CancellationToken ct,
        ISpeedtestRunner? runner = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(PcCheckPolicy.ExternalNetworkTestLimit);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var gate = new object();
        var metrics = new Dictionary<string, PcCheckMetric>();
        var server = "외부 측정 서버";
        string? error = null;
        var finished = false;
        var latest = new PcCheckStep(Item, "running", server + " · 연결 준비", 0);
        void Set(string label, double value, string unit) => metrics[label] = new PcCheckMetric(label, value, unit);
        PcCheckMetric[] Metrics()
        {
            Set("실행 시간", clock.Elapsed.TotalSeconds, "초");
            return metrics.Values.ToArray();
        }
        // Bandwidth is reported in bytes per second.
        void Bandwidth(string label, JsonElement phase)
        {
            if (phase.TryGetProperty("bandwidth", out var b) && b.TryGetDouble(out var bytes)) Set(label, bytes * 8 / 1e6, "Mbps");
        }
        void Ping(JsonElement ping)
        {
            if (ping.TryGetProperty("latency", out var l) && l.TryGetDouble(out var latency)) Set("평균 핑", latency, "ms");
            if (ping.TryGetProperty("jitter", out var j) && j.TryGetDouble(out var jitter)) Set("지터", jitter, "ms");
        }
        void Output(string line)
        {
            JsonElement root;
            try { using var document = JsonDocument.Parse(line); root = document.RootElement.Clone(); }
            catch (JsonException) { return; }
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeValue)) return;
            lock (gate)
            {
                var type = typeValue.GetString();
                var fraction = root.TryGetProperty(type ?? "", out var phase) && phase.ValueKind == JsonValueKind.Object
                    && phase.TryGetProperty("progress", out var p) && p.TryGetDouble(out var f) ? Math.Clamp(f, 0, 1) : 0;
                // Progress bands follow the screen's phases: response < 40, download < 70, upload < 100.
                switch (type)
                {
                    case "testStart" when root.TryGetProperty("server", out var s):
                        server = string.Join(" · ", new[] { "name", "location" }
                            .Select(k => s.TryGetProperty(k, out var v) ? v.GetString() : null).Where(v => !string.IsNullOrEmpty(v)));
                        Send("응답 확인", 0);
                        break;
                    case "ping" when phase.ValueKind == JsonValueKind.Object: Ping(phase); Send("응답 확인", (int)(fraction * 39)); break;
                    case "download" when phase.ValueKind == JsonValueKind.Object: Bandwidth("다운로드", phase); Send("다운로드 측정", 40 + (int)(fraction * 29)); break;
                    case "upload" when phase.ValueKind == JsonValueKind.Object: Bandwidth("업로드", phase); Send("업로드 측정", 70 + (int)(fraction * 29)); break;
                    case "result":
                        if (root.TryGetProperty("ping", out var ping)) Ping(ping);
                        if (root.TryGetProperty("download", out var download)) Bandwidth("다운로드", download);
                        if (root.TryGetProperty("upload", out var upload)) Bandwidth("업로드", upload);
                        if (root.TryGetProperty("packetLoss", out var loss) && loss.TryGetDouble(out var lost)) Set("패킷 손실", lost, "%");
                        finished = true;
                        break;
                    case "log" when root.TryGetProperty("level", out var level) && level.GetString() == "error":
                        error ??= root.TryGetProperty("message", out var m) ? m.GetString() : null;
                        break;
                }
            }
        }
        void Error(string line)
        {
            if (line.Trim().Length == 0) return;
            lock (gate) error ??= line.Trim();
        }
        void Send(string phase, int percent)
        {
            latest = new PcCheckStep(Item, "running", server + " · " + phase, percent, Metrics());
            progress(latest);
        }

        int exitCode;
        try
        {
            progress(latest);
            exitCode = await (runner ?? new SpeedtestRunner()).RunAsync(Output, Error, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            lock (gate)
            {
                var message = exception is OperationCanceledException
                    ? $"외부 네트워크 검사 제한 {PcCheckPolicy.ExternalNetworkTestLimit.TotalSeconds:0}초를 초과했습니다."
                    : "Speedtest 실행 실패: " + exception.Message;
                return PcCheckPolicy.InterruptStep(latest, "failed", message) with { Progress = 100, Metrics = Metrics() };
            }
        }
        lock (gate)
        {
            if (exitCode != 0 || !finished)
                return PcCheckPolicy.InterruptStep(latest, "failed",
                    $"Speedtest가 결과 없이 종료되었습니다(종료 코드 {exitCode.ToString(CultureInfo.InvariantCulture)})" + (error is null ? "" : ": " + error))
                    with { Progress = 100, Metrics = Metrics() };
            var lossy = metrics.TryGetValue("패킷 손실", out var loss) && loss.Value > 0;
            return new PcCheckStep(Item, lossy ? "warning" : "passed",
                server + " · Speedtest 완료" + (lossy ? " · 패킷 손실이 있습니다." : ""), 100, Metrics());
        }
    }
}

/// <summary>Finds the Speedtest CLI that the seat client installs beside the check program.</summary>
internal static class SpeedtestInstall
{
    internal static readonly string[] Candidates =
    [
        Path.Combine(AppContext.BaseDirectory, "Speedtest", "speedtest.exe"),
        Path.Combine(AppContext.BaseDirectory, "..", "Speedtest", "speedtest.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PcCafePlatform", "speedtest", "speedtest.exe")
    ];

    internal static Task<string> EnsureAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var found = Candidates.Select(Path.GetFullPath).FirstOrDefault(File.Exists);
        return found is null
            ? Task.FromException<string>(new FileNotFoundException("Speedtest CLI가 설치되어 있지 않습니다.", Candidates[0]))
            : Task.FromResult(found);
    }
}
