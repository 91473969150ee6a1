/*
 * Checks per-day game performance counters for retention and plausibility, and matches a counter
 * to a catalog entry by process name and window caption. Day boundaries come from shifting the
 * given time nine hours forward, so "now" is treated as UTC, and EarliestDay feeds both IsRetained
 * and Valid. Valid runs field checks first and only then ValidAdditionalCounters for the optional
 * breakdowns. Match compares process names through ProcessKey, which drops any path and a trailing
 * ".exe".
 */
namespace ElbeDex;
public sealed record SeatGamePerformance(string PcNumber, IReadOnlyList<GamePerformanceCounter> Counters);

public static class GamePerformancePolicy
{
    public const int MaxCountersPerSeat=64;
    public const int WireCountersPerSeat=4;
    public const int MaxSeatsPerReport=1000;
    public const int RetentionDays=30;
    /// <summary>
    /// The earliest day is the shifted current day minus 29 days, so the window spans 30 calendar
    /// days including today; 16:00 UTC shifts to 01:00, so the next calendar day already counts as
    /// today.
    /// </summary>
    public static DateOnly EarliestDay(DateTime now)=>DateOnly.FromDateTime(now.AddHours(9)).AddDays(-(RetentionDays-1));
    /// <summary>
    /// Both conditions must hold: the day lies in the window and the last update is within 30 days
    /// of now. An unparseable day or timestamp means the counter is not retained.
    /// </summary>
    public static bool IsRetained(GamePerformanceCounter c,DateTime now)=>DateOnly.TryParseExact(c.Day,"yyyy-MM-dd",out var d)&&d>=EarliestDay(now)&&DateTimeOffset.TryParse(c.UpdatedAtUtc,out var updated)&&updated>=now.AddDays(-RetentionDays);
    public static bool Valid(GamePerformanceCounter c,DateTime now)
    {
        // Id must be 32 hex digits without hyphens, and the day may not be later than the shifted
        // today.
        if(!Guid.TryParseExact(c.Id,"N",out _)||!DateOnly.TryParseExact(c.Day,"yyyy-MM-dd",out var day)||day<EarliestDay(now)||day>DateOnly.FromDateTime(now.AddHours(9))) return false;
        // An update may lead now by up to two minutes, but no more.
        if(!DateTimeOffset.TryParse(c.UpdatedAtUtc,out var updated)||updated>now.AddMinutes(2)||updated<now.AddDays(-RetentionDays)) return false;
        // The update time, shifted the same nine hours, must fall on the counter's own day.
        var updatedCafe=DateOnly.FromDateTime(updated.UtcDateTime.AddHours(9));
        if(updatedCafe!=day||string.IsNullOrEmpty(c.ProcessName)||c.ProcessName.Length>120||c.Caption is null||c.Caption.Length>256||c.Cpu is null||c.Cpu.Length>180||c.Gpu is null||c.Gpu.Length>180||c.Resolution is null||c.Resolution.Length>80||c.RamGb is<0 or>4096) return false;
        // Frames are capped at 4000 per FPS second, so 10 FPS seconds allow at most 40000 frames.
        if(!Bounded(c.ActiveSeconds,86400)||c.ActiveSeconds<=0||!Bounded(c.FpsSeconds,c.ActiveSeconds)||c.Frames<0||c.Frames>c.FpsSeconds*4000)
            return false;
        // Frames and FPS seconds must be both zero or both nonzero.
        if(c.FpsSeconds>0?c.Frames==0:c.Frames!=0)
            return false;
        // Each accumulated seconds field is capped at SensorSeconds times its per-reading maximum,
        // so 60 sensor seconds allow at most 6000 CPU percent seconds. An empty
        // ProcessStartedAtUtc forces RuntimeSeconds to zero; otherwise runtime may exceed the time
        // since process start by at most 120 seconds.
        if((c.MinFps is not null&&!Bounded(c.MinFps.Value,4000))
            ||(c.MaxFps is not null&&!Bounded(c.MaxFps.Value,4000))
            ||!Bounded(c.SensorSeconds,c.ActiveSeconds)
            ||!Bounded(c.CpuPercentSeconds,c.SensorSeconds*100)
            ||!Bounded(c.GpuPercentSeconds,c.SensorSeconds*100)
            ||!Bounded(c.CpuTemperatureSeconds,c.SensorSeconds*150)
            ||!Bounded(c.GpuTemperatureSeconds,c.SensorSeconds*150)
            ||!Bounded(c.CpuTemperatureMeasuredSeconds,c.SensorSeconds)
            ||!Bounded(c.GpuTemperatureMeasuredSeconds,c.SensorSeconds)
            ||!new[]{c.CpuMinPercent,c.CpuMaxPercent,c.GpuMinPercent,c.GpuMaxPercent}.All(v=>v is null||Bounded(v.Value,100))
            ||!new[]{c.CpuMinTemperatureC,c.CpuMaxTemperatureC,c.GpuMinTemperatureC,c.GpuMaxTemperatureC}.All(v=>v is null||Bounded(v.Value,150))
            ||(c.RuntimeId!=""&&!Guid.TryParseExact(c.RuntimeId,"N",out _))||!Bounded(c.RuntimeSeconds,TimeSpan.FromDays(3650).TotalSeconds)
            ||(c.ProcessStartedAtUtc==""?c.RuntimeSeconds!=0
            :!DateTimeOffset.TryParse(c.ProcessStartedAtUtc,out var proc)||proc>updated||c.RuntimeSeconds>(updated-proc).TotalSeconds+120)
            ||(c.FirstSeenAtUtc!=""&&(!DateTimeOffset.TryParse(c.FirstSeenAtUtc,out var first)||first>updated))
            ||c.FpsStatus is not ("measured" or "no-present-events" or "permission-required" or "collector-unavailable" or "events-lost"))
        {
            return false;
        }
        return ValidAdditionalCounters(c);
    }
    static bool ValidAdditionalCounters(GamePerformanceCounter c)
    {
        // A null array passes; otherwise it needs the exact length, with every slot between zero
        // and ActiveSeconds.
        bool Slots(double[] values,int count)=>values is null||values.Length==count&&values.All(v=>Fraction(v,c.ActiveSeconds));
        if(!Slots(c.HourlyActiveSeconds,24)
           ||!Slots(c.FpsBucketSeconds,4)
           ||!Fraction(c.FpsSampleSeconds,c.ActiveSeconds)
           ||!Fraction(c.FpsUnknownRefreshRateSeconds,c.FpsSampleSeconds)
           ||!Fraction(c.RamMeasuredSeconds,c.ActiveSeconds)
           ||!Fraction(c.RamPercentSeconds,c.RamMeasuredSeconds*100)
           ||(c.RamMinPercent is {} ramMin&&!Fraction(ramMin,100))
           ||(c.RamMaxPercent is {} ramMax&&!Fraction(ramMax,100))
           ||c.RamMinPercent>c.RamMaxPercent
           ||(c.MonitorRefreshHz is {} refresh&&!(double.IsFinite(refresh)&&refresh>1&&refresh<=1000)))
            return false;
        // Sums of doubles are compared with a 0.01 tolerance.
        static bool Equal(double left,double right)=>Math.Abs(left-right)<=0.01;
        // The 24 hourly slots must add up to ActiveSeconds.
        if(c.HourlyActiveSeconds is {} hours&&!Equal(hours.Sum(),c.ActiveSeconds))return false;
        if(c.FpsBucketSeconds is {} buckets)
        {
            // Buckets plus unknown-refresh seconds must equal sampled seconds. Buckets 2 and 3
            // need a known refresh rate, bucket 2 is rejected at 60 Hz or below, and a known rate
            // allows no unknown-refresh seconds.
            if(!Equal(buckets.Sum()+c.FpsUnknownRefreshRateSeconds,c.FpsSampleSeconds)
                ||(c.MonitorRefreshHz is null&&(buckets[2]>0||buckets[3]>0))
                ||(c.MonitorRefreshHz is{}hz&&hz<=60&&buckets[2]>0)
                ||(c.MonitorRefreshHz is not null&&c.FpsUnknownRefreshRateSeconds>0))return false;
        }
        else if(c.FpsSampleSeconds>0||c.FpsUnknownRefreshRateSeconds>0)return false;
        if(c.FpsMissingReasonSeconds is {} reasons)
        {
            // Reason seconds plus sampled seconds must cover ActiveSeconds; with 100 active and 80
            // sampled, the reasons must total 20. Without reasons, no samples or buckets are
            // allowed.
            if(reasons.Count>4||reasons.Any(p=>p.Key is not ("no-present-events" or "permission-required" or "collector-unavailable" or "events-lost")||!Fraction(p.Value,c.ActiveSeconds))
                ||!Equal(reasons.Values.Sum()+c.FpsSampleSeconds,c.ActiveSeconds))return false;
        }
        else if(c.FpsSampleSeconds>0||c.FpsBucketSeconds is not null)return false;
        return true;
    }
    static bool Bounded(double v,double max)=>double.IsFinite(v)&&v>=0&&v<=max;
    static bool Fraction(double value,double maximum)=>double.IsFinite(value)&&value>=0&&value<=maximum;
    /// <summary>
    /// A null value becomes empty; " C:/Games/Foo.EXE " yields "FOO".
    /// </summary>
    public static string ProcessKey(string value)=>((value??"").Trim().Replace('/','\\').Split('\\').Last().EndsWith(".exe",StringComparison.OrdinalIgnoreCase)?(value??"").Trim().Replace('/','\\').Split('\\').Last()[..^4]:(value??"").Trim().Replace('/','\\').Split('\\').Last()).ToUpperInvariant();
    public static CentralPaidGameRecommendationSnapshot Match(GamePerformanceCounter counter,IEnumerable<CentralPaidGameRecommendationSnapshot> catalog)
    {
        var matches=catalog.Where(g=>g.IsEnabled).Select(g=>
        {
            var normalizedProcesses=PaidGameSettingsDefaults.NormalizeProcessNameList(g.ProcessName,g.ProcessNameLimit);
            var process=normalizedProcesses.Any(n=>ProcessKey(n)==ProcessKey(counter.ProcessName));
            // A blank CaptionName never matches. Partial mode tests containment, otherwise trimmed
            // equality, ignoring case both ways.
            var caption=!string.IsNullOrWhiteSpace(g.CaptionName)&&(g.CaptionPartialMatchEnabled?counter.Caption.Contains(g.CaptionName.Trim(),StringComparison.OrdinalIgnoreCase):counter.Caption.Trim().Equals(g.CaptionName.Trim(),StringComparison.OrdinalIgnoreCase));
            // Rank 3 means process and caption match, 2 means the process only, and 1 means the
            // caption only, counted only when the entry lists no process names.
            return(g,rank:process?caption?3:2:normalizedProcesses.Count==0&&caption?1:0);
        }).Where(m=>m.rank>0).OrderByDescending(m=>m.rank).ToArray();
        // Returns null when nothing matches or the top two ranks tie.
        return matches.Length is 0||(matches.Length>1&&matches[0].rank==matches[1].rank)?null:matches[0].g;
    }
}
