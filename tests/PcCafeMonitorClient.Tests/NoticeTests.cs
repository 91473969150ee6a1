/*
 * Exercises the parts of the image notice viewer: argument parsing, folder lookup, layout fitting,
 * header sniffing, the shown marker and boot identity, the retry launcher, and the click
 * controller. Images are built as bare headers, so formats and sizes can be checked without
 * decoding pixels. Item hashes the given bytes, so a manifest entry describes exactly those bytes.
 * Time comes in through a counter or clock delegate, so debounce and retry delays are checked
 * without real waiting.
 */
using System.Buffers.Binary;
using ElbeDex;
using PcCafeMonitorClient;
using Xunit;

namespace PcCafeMonitorClient.Tests;

public class NoticeTests
{
    /// <summary>
    /// These names have eight digits, a hyphen, 32 hex digits and an extension. ExpectedKind maps
    /// them by extension and returns Unknown for a plain name such as notice.png.
    /// </summary>
    private const string Png = "20261213-0123456789abcdef0123456789abcdef.png";
    private const string Jpg = "20261213-fedcba9876543210fedcba9876543210.jpg";

    private static string TempDir()
    {
        // A GUID folder keeps tests from sharing files; these folders are not deleted afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "p006-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static byte[] PngHeader(uint width, uint height)
    {
        // Uses 33 bytes: the 8-byte signature, then the IHDR length and tag, then width at offset
        // 16 and height at offset 20, both big-endian. The remaining bytes stay zero.
        var bytes = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(bytes, 0);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), width);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(20), height);
        return bytes;
    }

    // SOI, an APP0 segment to walk past, then SOF0 with height 600 and width 800.
    private static readonly byte[] JpegHeader =
    {
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46,
        0xFF, 0xC0, 0x00, 0x11, 0x08, 0x02, 0x58, 0x03, 0x20, 0x03, 0x01, 0x22, 0x00
    };

    [Fact]
    public void Arguments_need_the_switch_and_trim_their_values()
    {
        // Without the --notice switch the parse fails, and the options it returns carry no
        // directory.
        Assert.False(NoticeArguments.TryParse(new[] { "--dir", "x" }, out var none));
        Assert.Null(none.Directory);

        // Switch names match regardless of case, and values are trimmed of spaces and quotes. The
        // --name=value form works as well as a separate value.
        Assert.True(NoticeArguments.TryParse(new[] { "--DIR", " \"C:\\n\" ", "--notice", "--marker=m.json" }, out var options));
        Assert.Equal("C:\\n", options.Directory);
        Assert.Equal("m.json", options.MarkerPath);

        // A value that looks like the next switch is not taken, and a blank one falls back to null.
        Assert.True(NoticeArguments.TryParse(new[] { "--notice", "--dir", "--marker", "  " }, out var blank));
        Assert.Null(blank.Directory);
        Assert.Null(blank.MarkerPath);
    }

    [Fact]
    public void Names_resolve_the_folder_beside_the_client_or_a_drive_util_folder()
    {
        var root = TempDir();
        var client = Path.Combine(root, "client");
        // A blank directory resolves to the notice folder in the client folder's parent, root. A
        // given name is made absolute against the current directory.
        Assert.Equal(Path.Combine(root, NoticeNames.FolderName), NoticeNames.ResolveDirectory(" ", client));
        Assert.Equal(Path.GetFullPath("elsewhere"), NoticeNames.ResolveDirectory("elsewhere", client));

        var drive = Path.Combine(root, "d");
        var util = Path.Combine(drive, "Util", NoticeNames.FolderName);
        Directory.CreateDirectory(util);
        File.WriteAllText(Path.Combine(util, NoticeNames.ManifestFileName), "{}");
        // Drive roots are searched in order. The c root has no Util folder, so the folder under d
        // is returned, since it holds a manifest file.
        Assert.Equal(util, NoticeNames.FindStartupDirectory(client, new[] { Path.Combine(root, "c"), drive }));
    }

    [Fact]
    public void Layout_fits_and_centres_and_the_hint_follows_the_position()
    {
        // 4000×1000 is scaled by the smaller ratio, 1920/4000 = 0.48, which gives 1920×480. It is
        // then centred vertically at (1080 − 480) / 2 = 300.
        Assert.Equal(new System.Drawing.Rectangle(0, 300, 1920, 480), NoticeLayout.Fit(4000, 1000, 1920, 1080));
        // A zero source side yields an empty rectangle rather than a scaled one.
        Assert.True(NoticeLayout.Fit(0, 10, 100, 100).IsEmpty);
        // The hint text depends on the position. Before the last image it has one ending. On the
        // last image it starts with "2 / 2" and has another ending. With a single image it shows
        // no counter.
        Assert.EndsWith("다음", NoticeLayout.HintText(1, 2));
        Assert.StartsWith("2 / 2", NoticeLayout.HintText(2, 2));
        Assert.EndsWith("닫힙니다", NoticeLayout.HintText(2, 2));
        Assert.DoesNotContain("/", NoticeLayout.HintText(1, 1));
    }

    [Fact]
    public void Image_format_reads_sizes_from_signatures_and_refuses_corrupt_headers()
    {
        Assert.True(NoticeImageFormat.TryReadSize(PngHeader(1600, 900), out var kind, out var w, out var h));
        Assert.Equal((NoticeImageKind.Png, 1600, 900), (kind, w, h));
        Assert.True(NoticeImageFormat.TryReadSize(JpegHeader, out kind, out w, out h));
        Assert.Equal((NoticeImageKind.Jpeg, 800, 600), (kind, w, h));

        // Truncated inside the frame header, a zero width, a GIF and a width past int are all refused.
        Assert.False(NoticeImageFormat.TryReadSize(JpegHeader.AsSpan(0, 16), out _, out _, out _));
        Assert.False(NoticeImageFormat.TryReadSize(PngHeader(0, 900), out _, out _, out _));
        Assert.False(NoticeImageFormat.TryReadSize("GIF89a-----------------"u8, out kind, out _, out _));
        Assert.Equal(NoticeImageKind.Unknown, kind);
        // 0x80000000 is one past int.MaxValue, so this width cannot be returned as an int and is
        // refused.
        Assert.False(NoticeImageFormat.TryReadSize(PngHeader(0x80000000, 1), out _, out _, out _));

        // 8192 × 4882 = 39,993,344 pixels passes, while 8192 × 4883 = 40,001,536 fails, so the
        // area limit lies between the two. A side of 8193 fails even with a height of 1.
        Assert.True(NoticeImageFormat.IsWithinViewerLimits(8192, 4882));
        Assert.False(NoticeImageFormat.IsWithinViewerLimits(8192, 4883));
        Assert.False(NoticeImageFormat.IsWithinViewerLimits(8193, 1));
        Assert.Equal(NoticeImageKind.Png, NoticeImageFormat.ExpectedKind(Png));
        Assert.Equal(NoticeImageKind.Jpeg, NoticeImageFormat.ExpectedKind(Jpg));
        Assert.Equal(NoticeImageKind.Unknown, NoticeImageFormat.ExpectedKind("notice.png"));
    }

    /// <summary>
    /// Width and height are fixed at 10. Sha256 is the lowercase hex digest of the given bytes.
    /// </summary>
    private static ImageNoticeItem Item(string file, byte[] bytes, string type) => new()
    {
        File = file, Size = bytes.Length, ContentType = type, Width = 10, Height = 10,
        Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant()
    };

    [Fact]
    public void Eligibility_marker_round_trips_and_matches_only_its_version_and_logon()
    {
        var dir = TempDir();
        var path = Path.Combine(dir, "sub", "notice-shown.json");
        var boot = new NoticeBootId(NoticeBootId.LogonSource, DateTime.UtcNow.Ticks);
        // TryWrite succeeds even though the sub folder does not exist yet.
        Assert.True(new NoticeShownMarker("v1", boot).TryWrite(path));
        Assert.Equal(new NoticeShownMarker("v1", boot), NoticeShownMarker.TryRead(path));

        // The recorder's current id is one second after the marker's logon, which still counts as
        // the same logon. With version v1 the notice counts as shown; with v2 it does not.
        var recorder = new NoticeShownRecorder(path, "v1", () => boot with { Ticks = boot.Ticks + TimeSpan.FromSeconds(1).Ticks }, _ => { });
        Assert.True(recorder.WasShown);
        Assert.False(new NoticeShownRecorder(path, "v2", () => boot, _ => { }).WasShown);
        // A logon three seconds away is another logon; a boot time 60 s off is still the same boot.
        Assert.False(boot.IsSameAs(boot with { Ticks = boot.Ticks + TimeSpan.FromSeconds(3).Ticks }));
        // Boot ids still match 60 s apart, while logon ids already differ at 3 s. A boot id and a
        // logon id with equal ticks do not match.
        var bootId = new NoticeBootId(NoticeBootId.BootSource, boot.Ticks);
        Assert.True(bootId.IsSameAs(bootId with { Ticks = boot.Ticks + TimeSpan.FromSeconds(60).Ticks }));
        Assert.False(bootId.IsSameAs(boot));

        // A file of 5000 spaces is not a readable marker, so TryRead returns null instead of
        // throwing.
        File.WriteAllText(path, new string(' ', 5000));
        Assert.Null(NoticeShownMarker.TryRead(path));
    }

    [Fact]
    public async Task Retry_policy_clamps_and_the_launcher_gives_up_after_four_failed_starts()
    {
        var policy = new NoticeRetryPolicy();
        // Index 0 gives 15 s and index 2 gives 1 min; index 7 is clamped to the 5 min ceiling.
        Assert.Equal(TimeSpan.FromSeconds(15), policy.DelayAfter(0));
        Assert.Equal(TimeSpan.FromMinutes(1), policy.DelayAfter(2));
        Assert.Equal(TimeSpan.FromMinutes(5), policy.DelayAfter(7));

        var dir = TempDir();
        var manifest = new ImageNoticeManifest { Version = "v1", Enabled = true, Items = new() { Item(Jpg, JpegHeader, "image/jpeg") } };
        File.WriteAllText(Path.Combine(dir, NoticeNames.ManifestFileName), manifest.ToJson());
        var now = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        var waits = new List<TimeSpan>();
        var starts = 0;
        var attemptsPath = Path.Combine(dir, "attempts.json");
        var boot = new NoticeBootId(NoticeBootId.BootSource, now.Ticks);
        // Every side effect is injected. StartNoticeProcess returns null, which counts as a failed
        // start. Delay moves now forward instead of sleeping, so the launcher sees the retry time
        // pass.
        var launcher = new NoticeLauncher(new NoticeLauncherEnvironment
        {
            NoticeDirectory = dir,
            MarkerPath = Path.Combine(dir, "shown.json"),
            AttemptsPath = attemptsPath,
            BootId = () => boot,
            IsNoticeRunning = () => false,
            StartNoticeProcess = () => { starts++; return null; },
            UtcNow = () => now,
            Delay = (delay, _) => { waits.Add(delay); now += delay; return Task.CompletedTask; },
        });

        // Four failed starts are separated by three waits, of 15 s, 1 min and 5 min. RunAsync then
        // returns false. The failure count is stored under version v1 and this boot only, so v2
        // reads zero.
        Assert.False(await launcher.RunAsync(CancellationToken.None));
        Assert.Equal(4, starts);
        Assert.Equal(new[] { TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5) }, waits);
        Assert.Equal(4, NoticeAttempts.Read(attemptsPath, "v1", boot).Failures);
        Assert.Equal(0, NoticeAttempts.Read(attemptsPath, "v2", boot).Failures);
    }

    [Fact]
    public void Controller_guards_clicks_debounces_and_finishes_after_the_last_image()
    {
        // now is the controller's clock in milliseconds. A click at 0 and a click whose flag is
        // false are both ignored. After the advance at 1500, clicks are ignored until 1900, a 400
        // ms gap.
        long now = 0;
        var images = new[] { Png, Jpg, "c.jpg" }.Select(f => new NoticeImage(f, Array.Empty<byte>(), 1, 1, NoticeImageKind.Jpeg)).ToList();
        var controller = new NoticeController(images, ImageNoticeModes.Sequential, true, () => now);

        Assert.Equal(NoticeClickResult.Ignored, controller.Click(true));
        now = 1500;
        Assert.Equal(NoticeClickResult.Ignored, controller.Click(false));
        Assert.Equal(NoticeClickResult.Advanced, controller.Click(true));
        Assert.Equal(Jpg, controller.Current.File);
        now = 1899;
        Assert.Equal(NoticeClickResult.Ignored, controller.Click(true));
        // SkipCurrent is not held back by the debounce and moves to the last image, so Next is
        // null. The click at 1900 then finishes the notice, and once it is finished SkipCurrent is
        // ignored.
        Assert.Equal(NoticeClickResult.Advanced, controller.SkipCurrent());
        Assert.Null(controller.Next);
        now = 1900;
        Assert.Equal(NoticeClickResult.Finished, controller.Click(true));
        Assert.True(controller.Finished);
        Assert.Equal(NoticeClickResult.Ignored, controller.SkipCurrent());
    }

    [Fact]
    public void Random_order_shuffles_and_keeps_the_random_count()
    {
        var images = new[] { "a", "b", "c", "d" }.Select(f => new NoticeImage(f, Array.Empty<byte>(), 1, 1, NoticeImageKind.Png)).ToList();
        // The random source always returns 0 and randomCount is 2, so of the four images only b
        // and c remain, in that order, and Count follows randomCount.
        var controller = new NoticeController(images, "RANDOM", false, () => 0, n => 0, randomCount: 2);
        Assert.Equal(new[] { "b", "c" }, controller.Order);
        Assert.Equal(2, controller.Count);
    }
}
