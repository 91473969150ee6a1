using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ElbeDex;

/// <summary>
/// Canonical view of a seat's hardware. Agent snapshots and reported JSON each fold
/// into one of these, so every consumer reads a single rule rather than
/// re-deriving components inline.
/// </summary>
public sealed record SeatHardwareProfile(
    string Cpu = "",
    string Gpu = "",
    int GpuMemoryGb = 0,
    double RamGb = 0,
    string RamModel = "",
    string LanAdapter = "",
    string LanSpeed = "",
    string Mainboard = "",
    string Bios = "",
    IReadOnlyList<SeatHardwareDisk>? Disks = null,
    int Displays = 0,
    string Mac = "",
    string MainboardMaker = "",
    string RamLayout = "",
    string GpuHardwareId = "")
{
    // Tracked components, also the vocabulary of hardware-history rows.
    public const string ComponentCpu = "cpu";
    public const string ComponentGpu = "gpu";
    public const string ComponentRam = "ram";
    public const string ComponentLan = "lan";
    public const string ComponentMainboard = "mainboard";
    public const string ComponentBios = "bios";
    public const string ComponentDisk = "disk";
    public const string ComponentDisplay = "display";
    public const string ComponentMac = "mac";

    /// <summary>
    /// Disk and display are left out, matching IsTracked.
    /// </summary>
    public static readonly IReadOnlyList<string> Components =
        [ComponentCpu, ComponentGpu, ComponentRam, ComponentLan, ComponentMainboard, ComponentBios, ComponentMac];

    /// <summary>
    /// One layout part such as "16G 3200Mhz x2", speed optional. The digit limits keep each
    /// captured number inside int.
    /// </summary>
    private static readonly Regex RamLayoutPartPattern =
        new(@"^(\d{1,4})G(?: (\d{1,5})Mhz)? x(\d{1,2})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Standard bank sizes in GB, ascending; NominalRamCapacity depends on this order to pick the
    /// smallest size that fits.
    /// </summary>
    private static readonly int[] RamCapacities = [2, 4, 6, 8, 12, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024];

    private static readonly Regex RecordedRamPattern =
        new(@"^(\d+(?:\.\d+)?)\s*G(?:i?B)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex LinkSpeedPattern =
        new(@"(\d+(?:\.\d+)?)\s*([GMK])?\s*(?:bps|bit/s|b/s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex CapacityOnlyPattern =
        new(@"^\s*\d+(?:\.\d+)?\s*[GMT]B\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex MacPattern =
        new("^[0-9A-F]{2}(?:[-:]?[0-9A-F]{2}){5}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True for the components kept in hardware history; disks and displays,
    /// whose values are lists, are not.</summary>
    public static bool IsTracked(string component) => component is not (null or "" or ComponentDisk or ComponentDisplay);

    /// <summary>
    /// Disks may be null after construction or deserialization, so readers use this non-null view.
    /// JsonIgnore keeps it out of the stored form.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<SeatHardwareDisk> DiskList => Disks ?? [];

    /// <summary>Disks compare by content, so two reads of the same body are equal.</summary>
    public bool Equals(SeatHardwareProfile? other) =>
        other is not null && Cpu == other.Cpu && Gpu == other.Gpu && GpuMemoryGb == other.GpuMemoryGb &&
        RamGb.Equals(other.RamGb) && RamModel == other.RamModel && RamLayout == other.RamLayout &&
        LanAdapter == other.LanAdapter && LanSpeed == other.LanSpeed && Mainboard == other.Mainboard &&
        MainboardMaker == other.MainboardMaker && Bios == other.Bios && Displays == other.Displays &&
        Mac == other.Mac && GpuHardwareId == other.GpuHardwareId &&
        DiskList.SequenceEqual(other.DiskList);

    /// <summary>
    /// Must cover the same members Equals compares, with disks hashed element by element in order.
    /// A member added to one must be added to the other.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Cpu);
        hash.Add(Gpu);
        hash.Add(GpuMemoryGb);
        hash.Add(GpuHardwareId);
        hash.Add(RamGb);
        hash.Add(RamModel);
        hash.Add(RamLayout);
        hash.Add(LanAdapter);
        hash.Add(LanSpeed);
        hash.Add(Mainboard);
        hash.Add(MainboardMaker);
        hash.Add(Bios);
        hash.Add(Displays);
        hash.Add(Mac);
        foreach (var disk in DiskList) hash.Add(disk);
        return hash.ToHashCode();
    }

    /// <summary>True when nothing was observed at all.</summary>
    [JsonIgnore]
    public bool IsEmpty => Cpu.Length == 0 && Gpu.Length == 0 && GpuMemoryGb == 0 && RamGb <= 0 &&
                           RamModel.Length == 0 && RamLayout.Length == 0 && LanSpeed.Length == 0 && Mainboard.Length == 0 && Bios.Length == 0 && DiskList.Count == 0 &&
                           Displays == 0 && Mac.Length == 0;

    public string Fingerprint()
    {
        var text = new StringBuilder(256);
        // Each value sits on its own line, and RamGb is written invariantly with one decimal, so
        // the hash does not depend on server culture. LanAdapter, MainboardMaker and Displays are
        // not hashed, so a change to only those keeps the fingerprint.
        text.Append(Cpu).Append('\n').Append(Gpu).Append('\n').Append(GpuMemoryGb).Append('\n')
            .Append(RamGb.ToString("0.0", CultureInfo.InvariantCulture)).Append('\n')
            .Append(RamModel).Append('\n')
            .Append(LanSpeed).Append('\n')
            .Append(Mainboard).Append('\n')
            .Append(Bios).Append('\n');
        // Disk order enters the hash; Build and Normalized sort by drive, so the same disks give
        // the same text.
        foreach (var disk in DiskList) text.Append(disk.Drive).Append('=').Append(disk.TotalGb).Append(';');
        text.Append('\n').Append(Mac);
        // These two lines are appended only when present. A profile without them hashes exactly
        // the text up to this point.
        if (RamLayout.Length > 0) text.Append('\n').Append(RamLayout);
        if (GpuHardwareId.Length > 0) text.Append('\n').Append(GpuHardwareId);
        // The first 16 bytes of the SHA-256, as 32 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())), 0, 16);
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. WhenWritingDefault leaves
    /// out zero numbers and a null disk list, but empty strings are still written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static SeatHardwareProfile? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // A stored blob is normalized again on load, so it obeys the same limits as a fresh
        // observation. Malformed JSON yields null rather than an exception.
        try { return JsonSerializer.Deserialize<SeatHardwareProfile>(json, Json)?.Normalized(); }
        catch (JsonException) { return null; }
    }

    /// <summary>The agent reports under a "hardware" envelope; a non-object seat
    /// (an offline heartbeat) carries none. Members are matched
    /// case-insensitively wherever they are read on agent-reported data.</summary>
    public static SeatHardwareProfile? Parse(JsonElement seat)
    {
        if (seat.ValueKind != JsonValueKind.Object) return null;
        // Without a hardware object there is nothing to read, so the result is null rather than an
        // empty profile.
        if (Child(seat, "hardware", JsonValueKind.Object) is not { } hardware) return null;
        var cpu = Child(hardware, ComponentCpu);
        var gpu = Child(hardware, ComponentGpu);
        var ram = Child(hardware, ComponentRam);
        var lan = Child(hardware, "ethernet");
        var board = Child(hardware, ComponentMainboard);
        var disks = new List<SeatHardwareDisk>();
        if (Child(hardware, "disks", JsonValueKind.Array) is { } diskArray)
        {
            foreach (var disk in diskArray.EnumerateArray())
            {
                // Non-object entries are skipped without counting, and only kept disks count
                // toward the 16. Later entries are still walked but ignored.
                if (disk.ValueKind != JsonValueKind.Object || disks.Count >= 16) continue;
                var kept = Disk(Text(disk, "drive", 8), Text(disk, "type", 20), Number(disk, "totalBytes"));
                if (kept is not null) disks.Add(kept);
            }
        }

        var monitors = 0;
        if (Child(hardware, "monitors", JsonValueKind.Array) is { } monitorArray)
        {
            foreach (var monitor in monitorArray.EnumerateArray())
            {
                if (monitor.ValueKind != JsonValueKind.Object || monitors >= 8) continue;
                monitors++;
            }
        }

        var ramModules = new List<(long CapacityBytes, int SpeedMhz)>();
        if (ram is { } memory && Child(memory, "modules", JsonValueKind.Array) is { } memories)
        {
            foreach (var module in memories.EnumerateArray())
            {
                if (module.ValueKind != JsonValueKind.Object || ramModules.Count >= 32) continue;
                // Clamping before the casts keeps absurd values from overflowing long and int, and
                // turns negative values into 0.
                ramModules.Add(((long)Math.Clamp(Number(module, "capacityBytes"), 0, 1e15), (int)Math.Clamp(Number(module, "speedMhz"), 0, 100000)));
            }
        }

        return Build(
            cpu is { } c ? Text(c, "name", 120) : "",
            gpu is { } g ? Text(g, "name", 120) : "",
            gpu is { } g2 ? Number(g2, "memoryTotalGb") : 0,
            ram is { } r ? Number(r, "totalBytes") : 0,
            ram is { } r2 ? Text(r2, "modelName", 160) : "",
            lan is { } n ? Text(n, "adapterName", 80) : "",
            lan is { } n2 ? Text(n2, "stableLinkSpeed", 60) : "",
            board is { } b ? Text(b, "manufacturer", 60) : "",
            board is { } b2 ? FirstText(b2, "model", "name") : "",
            board is { } b3 ? Text(b3, "biosVersion", 60) : "",
            disks,
            monitors,
            Text(seat, "macAddress", 40),
            ramModules,
            gpu is { } g3 ? Text(g3, "hardwareId", 256) : "");
    }

    /// <summary>Wire inputs are truncated to the limits the server already applies, so
    /// the in-memory snapshot, the stored blob, and the echo to the page all agree.</summary>
    public static SeatHardwareProfile FromSnapshot(ClientProcessListSnapshot snapshot, string mac = "")
    {
        var disks = new List<SeatHardwareDisk>();
        foreach (var disk in snapshot.Disks ?? [])
        {
            // Up to 16 kept disks; rejected entries do not use up a slot.
            if (disks.Count >= 16) break;
            var kept = Disk(disk.Drive, disk.Type, disk.TotalBytes);
            if (kept is not null) disks.Add(kept);
        }

        var board = snapshot.Mainboard;
        return Build(
            snapshot.CpuName,
            snapshot.GpuDeviceName,
            snapshot.GpuMemoryTotalGb,
            snapshot.TotalMemoryBytes,
            snapshot.MemoryModelName,
            snapshot.NetworkAdapterName,
            snapshot.StableLanSpeedText ?? string.Empty,
            board?.Manufacturer ?? string.Empty,
            // Prefer the board's model; fall back to its name otherwise.
            string.IsNullOrWhiteSpace(board?.Model) ? board?.Name ?? string.Empty : board.Model,
            board?.BiosVersion ?? string.Empty,
            disks,
            Math.Min(8, (snapshot.Monitors ?? []).Count),
            mac,
            (snapshot.MemoryModules ?? []).Take(32).Select(module => (module.CapacityBytes, module.SpeedMhz)).ToList(),
            snapshot.GpuHardwareId ?? string.Empty);
    }

    private static SeatHardwareProfile Build(
        string cpu, string gpu, double gpuMemoryGb, double ramBytes, string ramModel, string lanAdapter, string lanSpeed,
        string boardManufacturer, string boardModel, string bios,
        List<SeatHardwareDisk> disks, int displays, string mac, IReadOnlyList<(long CapacityBytes, int SpeedMhz)> ramModules,
        string gpuHardwareId)
    {
        // Bytes become GiB rounded to one decimal: 17,179,869,184 bytes gives 16.0 and
        // 16,963,563,520 bytes gives 15.8. Zero or negative input stays 0.
        var ramGb = ramBytes > 0 ? Math.Round(ramBytes / 1024 / 1024 / 1024, 1) : 0;

        // Values pass Plain and the placeholder filters here, then Normalized caps them again, so
        // Parse and FromSnapshot yield the same limits. GPU memory rounds to whole GB (7.9 gives
        // 8), and anything outside 0..1024 exclusive becomes 0.
        return new SeatHardwareProfile(
            Known(Plain(cpu, 120)),
            KnownGpu(Plain(gpu, 120)),
            gpuMemoryGb is > 0 and < 1024 ? (int)Math.Round(gpuMemoryGb) : 0,
            ramGb,
            KnownRamModel(Plain(ramModel, 160)),
            Known(Plain(lanAdapter, 80)),
            NormalizeLinkSpeed(Plain(lanSpeed, 60)),
            Known(Plain(boardModel, 120)),
            Known(Plain(bios, 60)),
            disks.OrderBy(disk => disk.Drive, StringComparer.Ordinal).ToArray(),
            displays,
            NormalizeMac(mac),
            MakerOf(Known(Plain(boardManufacturer, 60)), Known(Plain(boardModel, 120))),
            BuildRamLayout(ramModules, ramGb),
            gpuHardwareId).Normalized();
    }

    /// <summary>
    /// Groups visible system memory by module size and configured frequency. Different
    /// vendors can share both values, so this stays a deliberately low-precision summary.
    /// A mixed reading that cannot explain the bank's visible memory is suppressed
    /// because some platforms report only one module for firmware-addressed reserved RAM.
    /// </summary>
    public static string BuildRamLayout(IEnumerable<(long CapacityBytes, int SpeedMhz)> modules, double visibleRamGb = 0)
    {
        var values = new List<(int CapacityGb, int SpeedMhz)>();
        foreach (var module in modules ?? [])
        {
            // Module bytes round to whole GiB, so 17,179,869,184 bytes gives 16. A missing or
            // out-of-range speed is kept as 0 and prints without the Mhz part.
            var capacityGb = module.CapacityBytes > 0 ? (int)Math.Round(module.CapacityBytes / 1024.0 / 1024 / 1024) : 0;
            // Sizes outside 1..4096GB are dropped, and at most 32 modules are read. Together with
            // the speed limit, every part stays within the digit limits RamLayoutPartPattern
            // accepts back.
            if (capacityGb > 0 && capacityGb <= 4096 && values.Count < 32)
                values.Add((capacityGb, module.SpeedMhz is > 0 and < 100000 ? module.SpeedMhz : 0));
        }

        // More than four distinct groups, or modules that add up to less than the
        // visible memory, give no layout; the capacity alone still describes the seat.
        var groups = values
            .GroupBy(module => module)
            .OrderByDescending(group => group.Key.CapacityGb)
            .ThenByDescending(group => group.Key.SpeedMhz)
            .ToList();
        // Visible memory may exceed the module sum by at most 1GB. Modules adding up to 16G
        // against 31.9GB visible give no layout, while 32G against 31.9GB keep it. A visibleRamGb
        // of zero skips this check.
        if (groups.Count is > 4 or 0 || (visibleRamGb > 0 && values.Sum(module => module.CapacityGb) + 1 < visibleRamGb)) return string.Empty;
        // Groups sort by largest size first, then fastest speed, so the same modules always print
        // the same text. One 16GiB module and two 8GiB modules at 3200MHz give "16G 3200Mhz x1 +
        // 8G 3200Mhz x2".
        return string.Join(" + ", groups.Select(static group => (group.Key.SpeedMhz > 0 ? $"{group.Key.CapacityGb}G {group.Key.SpeedMhz}Mhz" : $"{group.Key.CapacityGb}G") + $" x{group.Count()}"));
    }

    private static SeatHardwareDisk? Disk(string drive, string type, double totalBytes)
    {
        var kind = (type ?? string.Empty).Trim();
        // An empty type is accepted. Any type other than Fixed, in any case, drops the disk.
        if (kind.Length > 0 && !kind.Equals("Fixed", StringComparison.OrdinalIgnoreCase)) return null;
        var name = NormalizeDrive(drive);
        // Bytes round to whole GiB, so a 500,107,862,016-byte disk becomes 466. Disks under half a
        // GiB round to 0 and are dropped.
        var gb = (int)Math.Round(totalBytes / 1024 / 1024 / 1024);
        // Only fixed local drives describe the seat body.
        return name.Length > 0 && gb > 0 ? new SeatHardwareDisk(name, gb) : null;
    }

    /// <summary>
    /// Applies only trimming and length caps, not Plain's text normalization. Build, FromJson,
    /// Merge and Learn all finish with it.
    /// </summary>
    public SeatHardwareProfile Normalized()
    {
        // GPU memory and hardware id survive only alongside a known GPU name, so an unknown or
        // driver-endpoint name clears both. Disks are re-checked: the first 16 are taken, drives
        // are normalized, empty drives are dropped and the rest sorted. Mac is capped at 17, the
        // length of a dash-separated address.
        var normalized = this with
        {
            Cpu = Known(Clip(Cpu, 120)),
            Gpu = KnownGpu(Clip(Gpu, 120)),
            GpuHardwareId = KnownGpu(Clip(Gpu, 120)).Length > 0
                ? NormalizeGpuHardwareId(GpuHardwareId)
                : string.Empty,
            GpuMemoryGb = KnownGpu(Clip(Gpu, 120)).Length > 0 && GpuMemoryGb is > 0 and < 1024 ? GpuMemoryGb : 0,
            RamGb = RamGb is > 0 and < 100000 ? Math.Round(RamGb, 1) : 0,
            RamModel = KnownRamModel(Clip(RamModel, 160)),
            LanAdapter = Known(Clip(LanAdapter, 80)),
            LanSpeed = Clip(LanSpeed, 30),
            Mainboard = Known(Clip(Mainboard, 120)),
            Bios = Known(Clip(Bios, 60)),
            Disks = DiskList
                .Where(disk => disk.Drive.Length > 0 && disk.TotalGb > 0)
                .Take(16)
                .Select(disk => new SeatHardwareDisk(NormalizeDrive(disk.Drive), disk.TotalGb))
                .Where(disk => disk.Drive.Length > 0)
                .OrderBy(disk => disk.Drive, StringComparer.Ordinal)
                .ToArray(),
            Displays = Math.Clamp(Displays, 0, 8),
            Mac = Clip(Mac, 17),
            MainboardMaker = Known(Clip(MainboardMaker, 60)),
            RamLayout = Clip(RamLayout, 120)
        };
        return normalized;
    }

    /// <summary>What, if anything, changed between two observations, per component
    /// before/after.</summary>
    public static IReadOnlyList<SeatHardwareChange> Diff(SeatHardwareProfile before, SeatHardwareProfile after)
    {
        // Changes come out in a fixed order: cpu, gpu, ram, lan, mainboard, bios, mac. LAN
        // compares the speed label, not the adapter name.
        var changes = new List<SeatHardwareChange>();
        void Compare(string component, string old, string current)
        {
            // A blank value on either side means missing data, never a change.
            if (old.Length > 0 && current.Length > 0 && !string.Equals(old, current, StringComparison.Ordinal))
                changes.Add(new(component, old, current));
        }

        Compare(ComponentCpu, before.Cpu, after.Cpu);
        // GPU firmware can briefly omit memory during standby wakeups. Blank->value is
        // enrichment, not a hardware swap.
        var sameGpu = KnownGpu(before.Gpu).Length > 0 && KnownGpu(after.Gpu).Length > 0;
        // Both names must be known; going from unknown to known is not a swap.
        var gpuChanged = sameGpu && !string.Equals(before.Gpu, after.Gpu, StringComparison.Ordinal);
        // A memory difference counts only when both readings are above zero.
        var gpuMemoryChanged = sameGpu && before.GpuMemoryGb > 0 && after.GpuMemoryGb > 0 && before.GpuMemoryGb != after.GpuMemoryGb;
        var beforeGpuId = NormalizeGpuHardwareId(before.GpuHardwareId);
        var afterGpuId = NormalizeGpuHardwareId(after.GpuHardwareId);
        // Older agents did not transmit the card's immutable PnP device id. Enrich that
        // nullable field instead of marking every already-running seat as changed.
        var gpuHardwareIdChanged = sameGpu && beforeGpuId.Length > 0 && afterGpuId.Length > 0 && beforeGpuId != afterGpuId;
        // The id is appended to both sides only when the id itself differed.
        if (gpuChanged || gpuMemoryChanged || gpuHardwareIdChanged)
            changes.Add(new(ComponentGpu, DescribeGpu(before) + (gpuHardwareIdChanged ? " · ID " + beforeGpuId : ""), DescribeGpu(after) + (gpuHardwareIdChanged ? " · ID " + afterGpuId : "")));

        // Capacities compare by nominal installation size, so a visible reading slightly
        // below the installed bank is not a change.
        var ramKnown = before.RamGb > 0 && after.RamGb > 0;
        // Model names compare ignoring case. A layout change counts on its own, even when a
        // capacity is unknown.
        var ramModelChanged = before.RamModel.Length > 0 && after.RamModel.Length > 0 &&
                              !string.Equals(before.RamModel, after.RamModel, StringComparison.OrdinalIgnoreCase);
        var ramLayoutChanged = before.RamLayout.Length > 0 && after.RamLayout.Length > 0 &&
                              !SameRamLayout(before.RamLayout, after.RamLayout);
        // A layout present on only one side is enrichment, not a module swap; only two
        // differing layouts count as a change.
        if ((ramKnown && (!SameRamCapacity(before.RamGb, after.RamGb) || ramModelChanged)) || ramLayoutChanged)
            changes.Add(new(ComponentRam, DescribeRam(before, after), DescribeRam(after, before)));

        Compare(ComponentLan, before.LanSpeed, after.LanSpeed);
        // Only the model text is compared, so a maker change alone is not reported.
        if (before.Mainboard.Length > 0 && after.Mainboard.Length > 0 &&
            !string.Equals(before.Mainboard, after.Mainboard, StringComparison.Ordinal))
            changes.Add(new(ComponentMainboard, DescribeMainboard(before), DescribeMainboard(after)));
        Compare(ComponentBios, before.Bios, after.Bios);
        Compare(ComponentMac, before.Mac, after.Mac);
        return changes;
    }

    /// <summary>Fields the update observed win; fields it did not observe this round
    /// (an access timeout or a probe that failed) keep their last confirmed value
    /// instead of being blanked.</summary>
    public SeatHardwareProfile Merge(SeatHardwareProfile update) => (this with
    {
        Cpu = update.Cpu.Length > 0 ? update.Cpu : Cpu,
        // Graphics drivers can omit the nullable memory sensor during a later enrichment
        // report.
        Gpu = update.Gpu.Length > 0 ? update.Gpu : Gpu,
        GpuMemoryGb = update.GpuMemoryGb > 0 ? update.GpuMemoryGb : GpuMemoryGb,
        RamGb = update.RamGb > 0 ? update.RamGb : RamGb,
        RamModel = update.RamModel.Length > 0 ? update.RamModel : RamModel,
        LanAdapter = update.LanAdapter.Length > 0 ? update.LanAdapter : LanAdapter,
        LanSpeed = update.LanSpeed.Length > 0 ? update.LanSpeed : LanSpeed,
        Mainboard = update.Mainboard.Length > 0 ? update.Mainboard : Mainboard,
        Bios = update.Bios.Length > 0 ? update.Bios : Bios,
        Disks = update.DiskList.Count > 0 ? update.DiskList : DiskList,
        Displays = update.Displays > 0 ? update.Displays : Displays,
        Mac = update.Mac.Length > 0 ? update.Mac : Mac,
        MainboardMaker = update.MainboardMaker.Length > 0 ? update.MainboardMaker : MainboardMaker,
        RamLayout = update.RamLayout.Length > 0 ? update.RamLayout : RamLayout,
        // Only retain a known identity when the update reports the same card.
        GpuHardwareId = update.GpuHardwareId.Length > 0
            ? update.GpuHardwareId
            : update.Gpu.Length > 0 && update.Gpu != Gpu
                ? ""
                : GpuHardwareId
    }).Normalized();

    /// <summary>Fold a later field-only observation into the last known good body.
    /// Presence does not mean validity: a brand-new hardware value still has to win
    /// through Diff/Merge above, and missing/unknown fields remain undefined.</summary>
    public SeatHardwareProfile Learn(SeatHardwareProfile update) => (this with
    {
        Cpu = Cpu.Length > 0 ? Cpu : update.Cpu,
        Gpu = Gpu.Length > 0 ? Gpu : update.Gpu,
        GpuMemoryGb = GpuMemoryGb > 0 ? GpuMemoryGb : update.GpuMemoryGb,
        RamGb = RamGb > 0 ? RamGb : update.RamGb,
        RamModel = RamModel.Length > 0 ? RamModel : update.RamModel,
        LanAdapter = LanAdapter.Length > 0 ? LanAdapter : update.LanAdapter,
        LanSpeed = LanSpeed.Length > 0 ? LanSpeed : update.LanSpeed,
        Mainboard = Mainboard.Length > 0 ? Mainboard : update.Mainboard,
        Bios = Bios.Length > 0 ? Bios : update.Bios,
        Disks = update.DiskList.Count > 0 ? update.DiskList : DiskList,
        Displays = Displays > 0 ? Displays : update.Displays,
        Mac = Mac.Length > 0 ? Mac : update.Mac,
        MainboardMaker = MainboardMaker.Length > 0 ? MainboardMaker : update.MainboardMaker,
        RamLayout = RamLayout.Length > 0 ? RamLayout : update.RamLayout,
        GpuHardwareId = GpuHardwareId.Length > 0 ? GpuHardwareId : update.GpuHardwareId
    }).Normalized();

    /// <summary>"RTX 4090 · 16GB", with the memory omitted when the adapter did not
    /// report a value.</summary>
    public static string DescribeGpu(SeatHardwareProfile profile) =>
        profile.Gpu.Length == 0 ? string.Empty : profile.GpuMemoryGb > 0 ? $"{profile.Gpu} · {profile.GpuMemoryGb}GB" : profile.Gpu;

    public static string NormalizeGpuHardwareId(string? value)
    {
        // Device identifiers are ASCII on Windows. Reject Unicode look-alikes instead
        // of treating a confused letter as enough evidence to reconcile ownership.
        var normalized = (value ?? "").Trim().ToUpperInvariant();
        // Upper-casing happens before matching, so lower-case ids are accepted. The pattern allows
        // only ASCII hex, letters, digits, underscore, ampersand and backslash. The result is
        // empty on a mismatch or beyond 256 characters.
        return normalized.Length <= 256 &&
               Regex.IsMatch(normalized, @"^PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}(?:[&\\][A-Z0-9_&\\]+)?$", RegexOptions.CultureInvariant)
            ? normalized
            : string.Empty;
    }

    /// <summary>BaseBoard manufacturers are identity, not a leading decorative word:
    /// ASUS prime™ differs from ASRock B75M, and Gigabyte is not ASUS.</summary>
    public static string DescribeMainboard(SeatHardwareProfile profile) =>
        profile.Mainboard.Length == 0 ? string.Empty
        : profile.MainboardMaker.Length != 0 && !profile.Mainboard.Contains(profile.MainboardMaker, StringComparison.OrdinalIgnoreCase)
            ? profile.MainboardMaker + " " + profile.Mainboard
            : profile.Mainboard;

    /// <summary>Compare two persisted "16G 1600Mhz x2" layouts. Modules are joined
    /// with a spaced plus.</summary>
    public static bool SameRamLayout(string a, string b)
    {
        // Strings equal ignoring case match at once. Two layouts whose parts all carry a speed and
        // whose text differs never match.
        if (string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase)) return true;
        var left = ParseRamLayout(a);
        var right = ParseRamLayout(b);
        // Compare installed capacities, not module parts, so a summary known to be
        // incomplete ("64G x1") does not replace a complete readout of the same 64G.
        // If every part on both sides carries a speed, any disagreement is evidence of
        // hardware replacement.
        if (left is null || right is null || (left.All(part => part.SpeedMhz > 0) && right.All(part => part.SpeedMhz > 0))) return false;
        // CapacityGb has already been rounded, not merely truncated, from exact bank
        // bytes. Do not add another 10% tolerance: 96G must not absorb 112G.
        var leftByGb = left.GroupBy(part => part.CapacityGb).ToDictionary(group => group.Key, group => group.Sum(part => part.Count));
        var rightByGb = right.GroupBy(part => part.CapacityGb).ToDictionary(group => group.Key, group => group.Sum(part => part.Count));
        // Per module size, the module count must match on both sides. "16G x2" equals "16G 3200Mhz
        // x2", but "64G x1" does not equal "32G 3200Mhz x2".
        return leftByGb.Count == rightByGb.Count && leftByGb.All(pair => rightByGb.TryGetValue(pair.Key, out var count) && count == pair.Value);
    }

    /// <summary>
    /// Decode the stored layout notation into capacity, optional speed and module count
    /// per part; null when any part does not match.
    /// </summary>
    private static List<(int CapacityGb, int SpeedMhz, int Count)>? ParseRamLayout(string layout)
    {
        var parts = new List<(int CapacityGb, int SpeedMhz, int Count)>();
        // Parts split on a spaced plus. Any part that fails the pattern, including an empty
        // layout, makes the whole result null.
        foreach (var raw in (layout ?? string.Empty).Split(" + ", StringSplitOptions.TrimEntries))
        {
            var match = RamLayoutPartPattern.Match(raw);
            if (!match.Success) return null;
            parts.Add((
                int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0,
                int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture)));
        }

        return parts.Count == 0 ? null : parts;
    }

    private static double NominalRamCapacity(double gb)
    {
        foreach (var nominal in RamCapacities)
        {
            // A reading snaps up to the first standard size it does not exceed, and only when it
            // falls short by at most a sixteenth of that size, capped at 1GB. So 15.8 becomes 16,
            // 7.6 becomes 8 (0.4 is within 0.5) and 31.2 becomes 32, but 3.5 finds no size close
            // enough. A reading is never snapped down.
            if (gb > nominal || nominal - gb > Math.Min(1, nominal / 16.0)) continue;
            return nominal;
        }

        // Readings near no standard size compare as they are, so 30.5 and 31 stay different.
        return gb;
    }

    private static bool SameRamCapacity(double before, double after) => NominalRamCapacity(before).Equals(NominalRamCapacity(after));

    /// <summary>Whether a recorded change of a tracked component is worth showing: a GPU
    /// change needs two known names, a RAM change a drop in nominal capacity.</summary>
    public static bool IsMeaningfulChange(string component, string before, string after)
    {
        // Disk, display, null and empty names are never tracked; any other string passes.
        if (!IsTracked(component)) return false;
        if (component == ComponentGpu) return KnownGpu(before).Length > 0 && KnownGpu(after).Length > 0;
        // Every tracked component other than GPU and RAM is always meaningful.
        if (component != ComponentRam) return true;
        // A RAM entry counts only when both sides parse and the nominal size dropped. "32GB" to
        // "16G 3200Mhz x1" counts, "16GB" to "15.8GB" does not, and growth never does.
        return TryRecordedRamCapacity(before, out var beforeGb) &&
               TryRecordedRamCapacity(after, out var afterGb) &&
               NominalRamCapacity(afterGb) < NominalRamCapacity(beforeGb);
    }

    /// <summary>Format a capacity in GB, as a whole number when the reading is within
    /// 0.35GB of one.</summary>
    public static string DescribeRamCapacity(double gb)
    {
        // Readings within 0.35 of a whole number print whole: 15.8 gives "16GB" and 15.5 gives
        // "15.5GB". 0.2 stays "0.2GB", because zero is never printed as a whole number.
        var rounded = Math.Round(gb);
        return Math.Abs(gb - rounded) < 0.35 && rounded > 0
            ? rounded.ToString("0", CultureInfo.InvariantCulture) + "GB"
            : gb.ToString("0.#", CultureInfo.InvariantCulture) + "GB";
    }

    private static bool TryRecordedRamCapacity(string value, out double gb)
    {
        // Only the text before the first '·' is read, so "16G 3200Mhz x2 · model" parses as 32GB.
        var text = (value ?? string.Empty).Split('·', 2)[0].Trim();
        gb = 0;
        if (text.Length is 0 or > 120) return false;
        // Plain totals such as "32GB", "32 GiB" or "15.8G" are tried first. After that comes the
        // layout notation, whose parts sum as size times count.
        var total = RecordedRamPattern.Match(text);
        if (total.Success)
            return double.TryParse(total.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out gb)
                   && gb is > 0 and < 100000;
        var parts = ParseRamLayout(text);
        if (parts is null || parts.Any(part => part.CapacityGb <= 0 || part.Count <= 0)) return false;
        gb = parts.Sum(part => (double)part.CapacityGb * part.Count);
        return gb is > 0 and < 100000;
    }

    /// <summary>A drive and its capacity, e.g. "C: 500GB".</summary>
    public static string DescribeDisk(string drive, int totalGb) => drive + " " + DescribeCapacity(totalGb);

    /// <summary>Decimal GB below a terabyte, one-decimal TB at or above it.</summary>
    public static string DescribeCapacity(int gb) => gb < 1000 ? gb + "GB" : (gb / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "TB";

    public static string DescribeDisplays(int count) => "모니터 " + count + "대";
    /// <summary>The layout, or failing that the capacity, followed by the module model
    /// when known.</summary>
    public static string DescribeRam(SeatHardwareProfile profile)
    {
        // The layout wins over the capacity, and the model is appended only after a non-empty
        // summary.
        var summary = profile.RamLayout.Length > 0 ? profile.RamLayout : profile.RamGb > 0 ? DescribeRamCapacity(profile.RamGb) : string.Empty;
        return summary.Length > 0 && profile.RamModel.Length > 0 ? summary + " · " + profile.RamModel : summary;
    }

    /// <summary>
    /// Describes one side of a RAM change with the other side in view. It shows the layout when
    /// layouts differ, the model when only models differ, and otherwise the layout with the visible
    /// capacity.
    /// </summary>
    private static string DescribeRam(SeatHardwareProfile profile, SeatHardwareProfile other)
    {
        if (profile.RamLayout.Length > 0 && other.RamLayout.Length > 0)
        {
            if (!SameRamLayout(profile.RamLayout, other.RamLayout)) return profile.RamLayout;
            if (profile.RamModel.Length > 0 && other.RamModel.Length > 0 &&
                !string.Equals(profile.RamModel, other.RamModel, StringComparison.OrdinalIgnoreCase))
                return profile.RamLayout + " · " + profile.RamModel;
            return profile.RamGb > 0 ? profile.RamLayout + " · 인식 " + DescribeRamCapacity(profile.RamGb) : profile.RamLayout;
        }

        if (profile.RamGb <= 0) return string.Empty;
        var capacity = DescribeRamCapacity(profile.RamGb);
        // Without layouts on both sides, the model appears only when both sides have one.
        return profile.RamModel.Length > 0 && other.RamModel.Length > 0 ? capacity + " · " + profile.RamModel : capacity;
    }
    private static bool SameCapacity(int a, int b) => a == b || Math.Abs(a - b) <= Math.Max(1, Math.Max(a, b) / 100);

    /// <summary>
    /// LinkSpeed/ReceiveLinkSpeed normalized to a stable user-facing label. Only
    /// English suffixes are recognized by this invariant parser; localized values
    /// yield an empty label instead of feeding culture-dependent decimals into one check.
    /// </summary>
    public static string NormalizeLinkSpeed(string text)
    {
        // The first speed-like match anywhere in the text is used. Non-positive, unparsable or
        // non-finite numbers give an empty label.
        var match = LinkSpeedPattern.Match(text ?? string.Empty);
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number) || number <= 0)
            return string.Empty;
        // The prefix scales decimally: "2.5 Gbps" is 2,500,000,000 bits and "100 Mbps" is
        // 100,000,000. No prefix means plain bits per second.
        var bits = number * match.Groups[2].Value.ToUpperInvariant() switch
        {
            "G" => 1_000_000_000.0,
            "M" => 1_000_000.0,
            "K" => 1_000.0,
            _ => 1.0
        };
        // Valid agent data only travels over 1 Mbps-1 Tbps links. Do not let a huge
        // scientific value overflow into Infinity before the display formatter runs.
        if (bits is < 1_000_000 or > 1_000_000_000_000) return string.Empty;
        // From 1 Gbps up the label has one optional decimal ("2.5 Gbps", and "1000000000 bps"
        // gives "1 Gbps"); below that it shows whole Mbps ("100 Mbps").
        return bits >= 1_000_000_000
            ? (bits / 1_000_000_000).ToString("0.#", CultureInfo.InvariantCulture) + " Gbps"
            : Math.Round(bits / 1_000_000).ToString("0", CultureInfo.InvariantCulture) + " Mbps";
    }

    public static string Known(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // Placeholders become empty, which every later check treats as not observed. These are an
        // empty value, "-", text starting with "Unknown", and the Basic Display, Basic Render and
        // Standard VGA adapter names.
        return text.Length == 0 || text == "-" ||
               text.Contains("정보 없음", StringComparison.Ordinal) ||
               // Korean WMI text decoded with the wrong code page leaves mojibake or the
               // UTF-16 replacement character; drop such damaged placeholders.
               text.Contains("뺣낫", StringComparison.Ordinal) ||
               text.Contains('\uFFFD') || text.StartsWith("Unknown", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Basic Render", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("Standard VGA", StringComparison.OrdinalIgnoreCase)
            ? string.Empty : text;
    }

    /// <summary>The NVIDIA Windows kernel device is a driver endpoint, not the installed
    /// graphics product. Keep it out of GPU identity and staff cards.</summary>
    public static string KnownGpu(string value)
    {
        var text = Known(value);
        return text.Contains("nvlddmkm", StringComparison.OrdinalIgnoreCase) ? string.Empty : text;
    }

    /// <summary>Capacity-only module text is not a freestanding model name.</summary>
    private static string KnownRamModel(string value)
    {
        // Text that is only a size, such as "16 GB" or "512 MB", becomes empty; a name with a size
        // elsewhere in it stays.
        var text = Known(value);
        return CapacityOnlyPattern.IsMatch(text) ? string.Empty : text;
    }

    /// <summary>
    /// The maker is kept only when the model text does not already contain it, ignoring case. A
    /// model "Vendor B450" with maker "Vendor" stores no maker, so DescribeMainboard never names it
    /// twice.
    /// </summary>
    private static string MakerOf(string manufacturer, string model) =>
        manufacturer.Length != 0 && model.Length != 0 && !model.Contains(manufacturer, StringComparison.OrdinalIgnoreCase)
            ? manufacturer
            : string.Empty;

    /// <summary>"C:", accepted with or without the trailing colon and case-insensitively.</summary>
    private static string NormalizeDrive(string drive)
    {
        var text = (drive ?? string.Empty).Trim().TrimEnd('\\', '/');
        // "c", "c:" and "c:\" all become "C:". Longer paths or a non-letter start give empty, so
        // mount points and UNC paths never become disks.
        return text.Length >= 1 && char.IsAsciiLetter(text[0]) && (text.Length == 1 || (text.Length == 2 && text[1] == ':'))
            ? char.ToUpperInvariant(text[0]) + ":"
            : string.Empty;
    }

    /// <summary>Windows' 12-hex representation (dash/colon or no separator), stored
    /// dash-separated. All-zero — what a reset adapter reports —
    /// collapses to empty rather than masquerading as a real MAC.</summary>
    private static string NormalizeMac(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // Pairs may be joined by dash, colon or nothing, and the pattern lets the separator vary
        // from pair to pair.
        if (!MacPattern.IsMatch(text)) return string.Empty;
        var hex = text.Replace("-", string.Empty).Replace(":", string.Empty).ToUpperInvariant();
        if (hex == "000000000000") return string.Empty;
        // "aa:bb:cc:dd:ee:ff" becomes "AA-BB-CC-DD-EE-FF", 17 characters, matching the cap in
        // Normalized.
        return string.Join("-", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>Plain-text normalization and length limit for agent-reported values.</summary>
    private static string Plain(string value, int max) =>
        InputSecurity.NormalizePlainText(value ?? string.Empty, max, false).Trim();

    /// <summary>Trim and length-cap without touching case or content.</summary>
    private static string Clip(string value, int max)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length <= max ? text : text[..max];
    }

    /// <summary>Members are looked up case-insensitively wherever agent-reported data
    /// is read.</summary>
    private static JsonElement? Child(JsonElement element, string name, JsonValueKind kind = JsonValueKind.Object) =>
        TryProperty(element, name, out var value) && value.ValueKind == kind ? value : null;

    private static string FirstText(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            // Each candidate is capped at 120 characters, and the first non-empty one wins, so
            // "model" beats "name".
            var value = Text(element, name, 120);
            if (value.Length > 0) return value;
        }

        return string.Empty;
    }

    private static string Text(JsonElement element, string name, int maxLength)
    {
        if (!TryProperty(element, name, out var value)) return string.Empty;
        // Numbers keep their raw JSON text, so a value sent as 3080 reads "3080". Other kinds read
        // as empty.
        var raw = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
        return Plain(raw, maxLength);
    }

    private static double Number(JsonElement element, string name)
    {
        if (!TryProperty(element, name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number)) return number;
        // Numbers may also arrive as invariant-culture strings. NaN, infinity or unparsable text
        // read as 0.
        return value.ValueKind == JsonValueKind.String &&
               double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number)
            ? number : 0;
    }

    private static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // An exact-case match wins; otherwise the first member equal ignoring case is used.
            if (element.TryGetProperty(name, out value)) return true;
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }
}
