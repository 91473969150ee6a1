/*
 * Measures how much RAM can be taken without starving the operating system, commits that much in
 * 64 MiB blocks, and then writes and verifies test patterns across it until a deadline or
 * cancellation. Budget sets the target from a GlobalMemoryStatusEx snapshot. Run allocates toward
 * that target while rechecking live free memory. Pass spreads each fill or verify over all blocks
 * in 1 MiB slots on parallel workers. The workers share the error tally and the progress throttle
 * under one lock, and the blocks are released before the final step is built.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ElbeDex;

namespace PcCafePcCheck;

internal static class MemoryStress
{
    const ulong MiB = 1024UL * 1024;
    /// <summary>
    /// This commit headroom is left untouched; both Budget and the allocation loop subtract it from
    /// the available commit figure.
    /// </summary>
    internal const ulong CommitReserve = 1024UL * MiB;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint VirtualAlloc(nint address, nuint size, uint type, uint protection);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool VirtualFree(nint address, nuint size, uint type);

    /// <summary>
    /// Keeps 2% of total RAM for the OS, clamped to 1–2 GiB. For example, 16 GiB total gives 327.68
    /// MiB, which is raised to 1024 MiB; 64 GiB gives 1310.72 MiB as is; 128 GiB gives 2621.44 MiB,
    /// which is capped at 2048 MiB.
    /// </summary>
    internal static ulong PhysicalReserve(ulong total) => Math.Clamp(total / 50, 1024UL * MiB, 2048UL * MiB);
    /// <summary>
    /// Takes the smaller of the physical and commit headroom left after both reserves and rounds it
    /// down to whole 64 MiB blocks; it returns 0 if either reserve isn't covered. With 16 GiB
    /// total, 8100 MiB available and ample commit: 8100 − 1024 = 7076 MiB, rounded down to 110
    /// blocks = 7040 MiB.
    /// </summary>
    internal static ulong Budget(ulong available, ulong total, ulong commitAvailable)
    {
        ulong physicalReserve = PhysicalReserve(total);
        if (available <= physicalReserve || commitAvailable <= CommitReserve)
            return 0;
        return Math.Min(available - physicalReserve, commitAvailable - CommitReserve) / (64 * MiB) * (64 * MiB);
    }

    /// <summary>
    /// maxBytes can only lower the budget, and it is also rounded down to 64 MiB. Caller
    /// cancellation through ct is rethrown, while the internal deadline ends the test normally with
    /// whatever was allocated and verified.
    /// </summary>
    internal static unsafe PcCheckStep Run(TimeSpan duration, Action<PcCheckStep> progress, CancellationToken ct, ulong? maxBytes = null)
    {
        if (duration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        var status = ReadMemory();
        var budget = Budget(status.AvailablePhysical, status.TotalPhysical, status.AvailablePageFile);
        if (maxBytes is { } limit) budget = Math.Min(budget, limit / (64 * MiB) * (64 * MiB));
        if (budget < 64 * MiB)
            return new PcCheckStep("memory", "unsupported", "운영체제 여유 공간을 확보하면 검사 가능한 RAM이 부족합니다.", 100, null, null, null);

        // Holds the base addresses of the committed blocks; Pass indexes it by slot / 64, and its
        // count still drives the metrics after the blocks are freed.
        var regions = new List<nint>();
        var errors = new MemoryErrors();
        var pattern = 0; var completedPatterns = 0; var cycles = 0;
        var sweep = 0; var walkingBits = 0; var threads = CpuTopology.Logical().Count;
        var progressSync = new object();
        var stopReason = "";
        var lastReport = -1d;
        var watch = Stopwatch.StartNew();
        // Linked so that either the caller's token or the duration timer stops the workers.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(duration);
        // Called from parallel workers, so the lock serializes the progress callback and the 0.5 s
        // throttle on lastReport; force bypasses the throttle at phase changes. Percent is capped
        // at 99, so only the returned step shows 100.
        void Report(string phase, bool force = false)
        {
            lock (progressSync)
            {
                if (!force && watch.Elapsed.TotalSeconds - lastReport < 0.5) return;
                lastReport = watch.Elapsed.TotalSeconds;
                progress(new PcCheckStep("memory", "running",
                    $"{cycles + 1}회차 · {MemoryPatterns.Names[Math.Min(pattern, MemoryPatterns.Names.Length - 1)]} · {phase}" +
                    (pattern == (int)MemoryPattern.WalkingBits ? $" · 비트 {sweep + 1}/32" : "") + (errors.Count > 0 ? $" · 첫 오류 +0x{errors.FirstByte:X}: {errors.Expected:X8} → {errors.Actual:X8}" : ""),
                    Math.Min(99, (int)(watch.Elapsed / duration * 100)),
                    Metrics()));
            }
        }
        // Splits every block into 64 slices of 1 MiB, giving regions.Count × 64 work items. Slot
        // 70 is block 1 at byte 6 MiB, and its offset of 70 × 262144 counts 4-byte words from the
        // start of the test area, since each MiB holds 262144 uints. reverse mirrors the slot
        // index.
        void Pass(bool fill, bool inverted = false, bool rewrite = false, bool reverse = false, bool move = false)
        {
            Parallel.For(0, regions.Count * 64,
                new ParallelOptions { CancellationToken = deadline.Token, MaxDegreeOfParallelism = threads },
                n =>
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    var slot = reverse ? regions.Count * 64 - 1 - n : n;
                    var value = MemoryMarshal.Cast<byte, uint>(new Span<byte>((void*)(regions[slot / 64] + slot % 64 * 1048576), 1048576));
                    var offset = (ulong)slot * 262144;
                    // Walking bits varies by sweep, so each of its sweeps shifts the pattern; the
                    // other patterns vary by cycle, so each round writes different data.
                    var periodArgument = (uint)(pattern == (int)MemoryPattern.WalkingBits ? sweep : cycles);
                    if (fill)
                    {
                        MemoryPatterns.Fill(value, offset, pattern, periodArgument, deadline.Token);
                    }
                    else
                    {
                        // Each work item counts into its own tally and merges it in finally, so
                        // errors found before a cancellation are kept and the shared tally is
                        // locked once per slot.
                        var localErrors = new MemoryErrors();
                        try
                        {
                            if (move)
                            {
                                MemoryPatterns.Move(value, 1024, deadline.Token);
                                MemoryPatterns.VerifyMoved(value, offset, periodArgument, 1024, localErrors, deadline.Token);
                            }
                            else MemoryPatterns.Verify(value, offset, pattern, periodArgument, inverted, rewrite, reverse, localErrors, deadline.Token);
                        }
                        finally
                        {
                            lock (progressSync) errors.Merge(localErrors);
                        }
                    }
                    Report(fill ? "전체 영역 쓰기" : move ? "겹친 블록 이동·대조" : reverse ? "역방향 읽기·대조" : "정방향 읽기·대조");
                });
        }

        try
        {
            Report("", true);
            // Commits one block per iteration and re-reads live memory each time, because headroom
            // can shrink after the budget was taken; a break records why allocation stopped short.
            for (ulong reserved = 0; reserved < budget; reserved += 64 * MiB)
            {
                deadline.Token.ThrowIfCancellationRequested();
                var current = ReadMemory();
                if (current.AvailablePhysical < PhysicalReserve(status.TotalPhysical) + 64 * MiB)
                {
                    stopReason = "물리 RAM 여유 한도 도달";
                    break;
                }
                if (current.AvailablePageFile < CommitReserve + 64 * MiB)
                {
                    stopReason = "시스템 커밋 여유 한도 도달";
                    break;
                }
                // Uses MEM_COMMIT | MEM_RESERVE with PAGE_READWRITE; a zero result ends allocation
                // and records the Win32 error code.
                var memory = VirtualAlloc(0, (nuint)(64 * MiB), 0x00001000 | 0x00002000, 0x04);
                if (memory == 0)
                {
                    stopReason = $"메모리 할당 실패 (Windows 오류 {Marshal.GetLastWin32Error()})";
                    break;
                }
                regions.Add(memory);
                // Writing zeros touches every page, so the block is resident before the next
                // availability check measures what is left.
                new Span<byte>((void*)memory, (int)(64 * MiB)).Clear();
                Report("");
            }
            if (regions.Count == 0)
                return new PcCheckStep("memory", "unsupported", "RAM 검사 영역을 할당하지 못했습니다.", 100, Metrics(), null, null);
            // Each outer iteration is one cycle, in which every pattern runs its Sweeps count of
            // fill-then-verify rounds. Patterns other than move verify three times: forward with
            // rewrite, then reverse inverted with rewrite, then a plain forward read.
            while (!deadline.IsCancellationRequested)
            {
                for (pattern = 0; pattern < MemoryPatterns.Names.Length; pattern++)
                {
                    Report("", true);
                    for (sweep = 0; sweep < MemoryPatterns.Sweeps(pattern); sweep++)
                    {
                        Pass(fill: true);
                        if (pattern == (int)MemoryPattern.Move) Pass(false, move: true);
                        else
                        {
                            Pass(false, rewrite: true);
                            Pass(false, inverted: true, rewrite: true, reverse: true);
                            Pass(false);
                        }
                        if (pattern == (int)MemoryPattern.WalkingBits) walkingBits = Math.Max(walkingBits, sweep + 1);
                    }
                    completedPatterns++;
                }
                // cycles counts only rounds in which every pattern finished.
                cycles++; pattern = 0;
            }
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !ct.IsCancellationRequested) { }
        finally
        {
            // MEM_RELEASE needs size 0 to free a whole allocation; this runs on every exit path.
            foreach (var region in regions) VirtualFree(region, 0, 0x8000);
            Report("", true);
        }
        // The loop condition can see a caller cancellation through the linked token and exit
        // without throwing, so this line still surfaces it.
        ct.ThrowIfCancellationRequested();

        var actual = regions.Count * 64.0;
        var message = $"{actual:N0} MiB · 6종 쓰기·정/역방향 대조 · {cycles}회차 완료";
        message += $" · 시작 시 가용 RAM의 {actual * MiB / status.AvailablePhysical * 100:F1}% 검사 · {threads}개 스레드";
        if (stopReason.Length > 0) message += $" · {stopReason}";
        // With a 7040 MiB budget the limit is 6336 MiB, so 99 blocks pass and 98 count as a
        // shortfall.
        var shortfall = (ulong)(regions.Count * (long)(64 * MiB)) < budget * 9 / 10;
        if (shortfall) message += " · 목표 용량의 90% 미만 확보, 확보 용량을 확인해 주세요.";
        if (cycles == 0) message += " · 전체 패턴 1회 미완료, 시간을 늘려 재검사해 주세요.";
        if (errors.Count > 0)
            message += $" · 첫 오류 +0x{errors.FirstByte:X}: 기대 {errors.Expected:X8}, 실제 {errors.Actual:X8}";
        // Any error fails the check. Otherwise passed needs at least one complete cycle and no
        // shortfall, and anything else is a warning.
        return new PcCheckStep("memory", errors.Count > 0 ? "failed" : cycles > 0 && !shortfall ? "passed" : "warning",
            message, 100, Metrics());

        // Captures the live counters, so Report and the final step both see current values.
        PcCheckMetric[] Metrics() => new[]
        {
            new PcCheckMetric("검사 영역", regions.Count * 64.0, "MiB"),
            new PcCheckMetric("오류", errors.Count, "건"),
            new PcCheckMetric("실행 시간", watch.Elapsed.TotalSeconds, "초"),
            new PcCheckMetric("설정 시간", duration.TotalSeconds, "초"),
            new PcCheckMetric("현재 패턴", pattern + 1, "번"),
            new PcCheckMetric("완료 패턴", completedPatterns, "개"),
            new PcCheckMetric("완료 사이클", cycles, "회"),
            new PcCheckMetric("검증 데이터", errors.VerifiedBytes / (double)MiB, "MiB"),
            new PcCheckMetric("전체 RAM", status.TotalPhysical / (double)MiB, "MiB"),
            new PcCheckMetric("워킹 비트 검증", walkingBits, "/ 32"),
            new PcCheckMetric("목표 검사 영역", budget / (double)MiB, "MiB"),
            new PcCheckMetric("시작 시 가용 RAM", status.AvailablePhysical / (double)MiB, "MiB"),
            new PcCheckMetric("가용 RAM 검사 비율", regions.Count * 64.0 * MiB / status.AvailablePhysical * 100, "%"),
            new PcCheckMetric("전체 RAM 검사 비율", regions.Count * 64.0 * MiB / status.TotalPhysical * 100, "%"),
            new PcCheckMetric("OS 여유 RAM", PhysicalReserve(status.TotalPhysical) / (double)MiB, "MiB"),
            new PcCheckMetric("검사 스레드", threads, "개")
        };
    }
    /// <summary>
    /// Length must hold the struct size before the call; a failed call throws instead of returning
    /// zeroed figures.
    /// </summary>
    static MemoryStatus ReadMemory()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new InvalidOperationException("사용 가능한 RAM 정보를 읽지 못했습니다.");
        return status;
    }

    /// <summary>
    /// The sequential fields follow the MEMORYSTATUSEX order, and AvailablePageFile is the commit
    /// headroom that Budget uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }
}
