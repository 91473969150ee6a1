/*
 * Runs a timed GPU correctness and throughput check: it opens a hidden OpenGL context, compiles an
 * integer fragment shader, and renders it into sixteen 1920 x 1080 textures through one shared
 * framebuffer. A calibration pass rescales the per-pixel iteration count with NextIterations until
 * the count stops changing or eight passes are done. The measured loop then redraws the buffers
 * with rotating seeds and reads back one row per buffer each round. About once a second it fully
 * reads one buffer that was held undrawn since the previous scan, comparing pixels against a
 * GpuReference built for the same count. Mismatches, API errors and retention coverage decide the
 * step's status, and RunAsync keeps the whole sequence on one dedicated STA thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElbeDex;

namespace PcCafePcCheck
{
    internal static class GpuProbe
    {
        // Fixed 1920 x 1080 work, sixteen independent GPU buffers, and a fresh
        // readback every frame.
        internal const int Width = 1920;
        internal const int Height = 1080;
        /// <summary>
        /// BaseIterations is only the unit for the reported shader multiple, so the starting 512
        /// shows as 8x. Iterations is both the calibration start and its floor, and
        /// MaximumIterations is the ceiling.
        /// </summary>
        internal const int BaseIterations = 64;
        internal const int Iterations = 512;
        internal const int MaximumIterations = 32768;
        internal const int BufferCount = 16;
        /// <summary>
        /// The three millisecond limits drive NextIterations and the abort checks: growth aims at 8
        /// ms per draw, above 40 ms the count halves, and a draw over 1000 ms stops the check as
        /// unsupported.
        /// </summary>
        internal const double TargetDrawMilliseconds = 8.0;
        internal const double MaximumDrawMilliseconds = 40.0;
        internal const double SlowestDrawMilliseconds = 1000.0;
        /// <summary>
        /// Seconds a chosen buffer is left undrawn before its full readback.
        /// </summary>
        internal const double RetentionSeconds = 1.0;

        /// <summary>
        /// Each fragment seeds a four-value state from its position inside a 16-pixel tile, the
        /// seed, and (seed + 17) &amp; 255, then runs iterations rounds that shift the state and
        /// append a new value modulo 256. The result is XORed with a stamp mixing the pixel's
        /// linear index (y * Width + x), the layer and the seed, so a pixel read from another row,
        /// buffer or frame should not match. Width is interpolated so the stride equals the one
        /// given to the CPU reference; alpha is always 255.
        /// </summary>
        internal static readonly string FragmentSource =
            "#version 130\r\n" +
            "uniform int seed;\r\n" +
            "uniform int layer;\r\n" +
            "uniform int iterations;\r\n" +
            "out uvec4 checkedPixel;\r\n" +
            "void main() {\r\n" +
            "    vec4 v = vec4(mod(floor(gl_FragCoord.xy), 16.0), float(seed), float((seed + 17) & 255));\r\n" +
            "    for (int i = 0; i < iterations; ++i) {\r\n" +
            "        float n = float(i);\r\n" +
            "        v = vec4(v.yzw, mod(v.x + v.y * v.z + v.w * 17.0 + n, 256.0));\r\n" +
            "    }\r\n" +
            $"    uint stamp = (uint(gl_FragCoord.y) * {Width}u + uint(gl_FragCoord.x)) ^ (uint(layer) * 0x9E3779B9u) ^ (uint(seed) * 0x7FEB352Du);\r\n" +
            "    checkedPixel = uvec4((uvec3(v.xyz) ^ uvec3(stamp, stamp >> 8u, stamp >> 16u)) & uvec3(255u), 255u);\r\n" +
            "}";

        /// <summary>
        /// Legacy OpenGL and Win32 entry points bound directly; framebuffer, program and uniform
        /// calls go through ShaderApi instead.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")] private static extern int ChoosePixelFormat(IntPtr dc, ref PixelFormat format);
        [DllImport("gdi32.dll")] private static extern bool SetPixelFormat(IntPtr dc, int index, ref PixelFormat format);
        [DllImport("opengl32.dll")] private static extern IntPtr wglCreateContext(IntPtr dc);
        [DllImport("opengl32.dll")] private static extern bool wglMakeCurrent(IntPtr dc, IntPtr rc);
        [DllImport("opengl32.dll")] private static extern bool wglDeleteContext(IntPtr rc);
        [DllImport("opengl32.dll")] private static extern IntPtr glGetString(uint name);
        [DllImport("opengl32.dll")] private static extern void glViewport(int x, int y, int w, int h);
        [DllImport("opengl32.dll")] private static extern void glBegin(uint mode);
        [DllImport("opengl32.dll")] private static extern void glEnd();
        [DllImport("opengl32.dll")] private static extern void glVertex2f(float x, float y);
        [DllImport("opengl32.dll")] private static extern void glFinish();
        [DllImport("opengl32.dll")] private static extern void glReadBuffer(uint mode);
        [DllImport("opengl32.dll")] private static extern void glDrawBuffer(uint mode);
        /// <summary>
        /// Fills a caller array that callers size at 4 bytes per pixel of the region: Width * 4 for
        /// one row, Width * Height * 4 for a whole buffer.
        /// </summary>
        [DllImport("opengl32.dll")] private static extern void glReadPixels(int x, int y, int w, int h, uint format, uint type, [Out] byte[] pixels);
        [DllImport("opengl32.dll")] private static extern uint glGetError();
        [DllImport("opengl32.dll")] private static extern void glGenTextures(int count, out uint texture);
        [DllImport("opengl32.dll")] private static extern void glBindTexture(uint target, uint texture);
        [DllImport("opengl32.dll")] private static extern void glTexParameteri(uint target, uint name, int value);
        [DllImport("opengl32.dll")] private static extern void glTexImage2D(uint target, int level, int format, int width, int height, int border, uint pixelFormat, uint type, IntPtr pixels);
        [DllImport("opengl32.dll")] private static extern void glDeleteTextures(int count, ref uint texture);
        [DllImport("opengl32.dll")] private static extern void glDisable(uint mode);

        /// <summary>
        /// Uses layer 0 and the fixed starting count of 512, not the calibrated count the measured
        /// loop passes to its own GpuReference.
        /// </summary>
        internal static (byte R, byte G, byte B) Expected(int x, int y, int seed) =>
            GpuReference.Expected(x, y, seed, 0, Width, Iterations);

        /// <summary>
        /// A match needs at least four bytes, the three expected channels, and alpha 255, which the
        /// shader always writes.
        /// </summary>
        internal static bool PixelMatches(ReadOnlySpan<byte> pixel, (byte R, byte G, byte B) expected) =>
            pixel.Length >= 4 && pixel[0] == expected.R && pixel[1] == expected.G
                              && pixel[2] == expected.B && pixel[3] == 255;

        internal static int NextIterations(int iterations, double drawMilliseconds)
        {
            // Too slow: halve the count, but never below the starting 512.
            if (drawMilliseconds > MaximumDrawMilliseconds)
                return Math.Max(Iterations, iterations / 2);
            // From 4.8 ms up to 40 ms the count is returned unchanged, which is what ends the
            // calibration loop early.
            if (drawMilliseconds >= 4.8)
                return iterations;
            // Faster draws scale toward 8 ms, at most sixteenfold, with the time floored at 0.01
            // ms so the division stays finite. Example: 512 iterations at 1 ms gives scale 8 and
            // 4096; at 0.2 ms the scale caps at 16, giving 8192.
            double scale = Math.Min(16.0, TargetDrawMilliseconds / Math.Max(drawMilliseconds, 0.01));
            // Caps at the maximum, rounds down to a multiple of 256, then clamps into 512..32768;
            // for example 768 * 1.5 = 1152 becomes 1024.
            return Math.Clamp((int)Math.Min(MaximumIterations, iterations * scale) / 256 * 256,
                              Iterations, MaximumIterations);
        }

        /// <summary>
        /// Run's fixed setup values bundled for Context's draw and reporting methods, which take it
        /// by ref.
        /// </summary>
        private struct Prepared
        {
            public Action<PcCheckStep> progress;
            public TimeSpan duration;
            public System.Diagnostics.Stopwatch prepare;
            public ShaderApi api;
            public List<uint> textures;
            public IReadOnlyList<GpuAdapterInfo> adapters;

            public Prepared(Action<PcCheckStep> progress, TimeSpan duration, System.Diagnostics.Stopwatch prepare,
                            ShaderApi api, List<uint> textures, IReadOnlyList<GpuAdapterInfo> adapters)
            {
                this.progress = progress;
                this.duration = duration;
                this.prepare = prepare;
                this.api = api;
                this.textures = textures;
                this.adapters = adapters;
            }
        }

        /// <summary>
        /// Mutable state of one run: uniform locations, counters, timers and comparison results
        /// that the measured loop updates and the metric and progress methods read.
        /// </summary>
        private sealed class Context
        {
            public string renderer;
            /// <summary>
            /// Looked up once after the program is in use; Draw sets both on every draw.
            /// </summary>
            public int seedLocation, layerLocation;
            /// <summary>
            /// Reset to 0 just before measuring, so warm-up and calibration draws stay out of FPS
            /// and throughput.
            /// </summary>
            public long draws;
            public int iterations;
            public System.Diagnostics.Stopwatch watch;
            /// <summary>
            /// Collects pixel mismatches from both row checks and full scans; its Count and First
            /// feed the metrics and the result text.
            /// </summary>
            public GpuReadbackErrors comparison;
            public long apiErrors;
            /// <summary>
            /// Whole-buffer readbacks so far; once every buffer is retained it also picks the next
            /// buffer to hold.
            /// </summary>
            public long fullScans;
            /// <summary>
            /// Marks each buffer that has completed at least one hold-and-full-scan cycle; all true
            /// means coverage is complete.
            /// </summary>
            public bool[] retained;
            public TimeSpan measure;

            /// <summary>
            /// Case-insensitive substring test, used as the predicate over the software renderer
            /// names.
            /// </summary>
            internal bool Renderer(string s) => renderer.Contains(s, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Reattaches the shared framebuffer to the chosen texture before setting uniforms, so
            /// each draw lands in its own buffer. The four vertices at plus and minus 1 span the
            /// whole viewport, so the shader runs for every pixel. The iterations uniform is not
            /// set here; callers set it beforehand.
            /// </summary>
            internal void Draw(int buffer, int seed, ref Prepared prepared)
            {
                prepared.api.AttachTexture(0x8D40, 0x8CE0, 0x0DE1, prepared.textures[buffer], 0);
                prepared.api.Uniform1i(seedLocation, seed);
                prepared.api.Uniform1i(layerLocation, buffer);
                glBegin(7);
                glVertex2f(-1, -1);
                glVertex2f(1, -1);
                glVertex2f(1, 1);
                glVertex2f(-1, 1);
                glEnd();
            }
            /// <summary>
            /// Pixels times iterations per second, in billions. Example: 100 draws in one second at
            /// 512 iterations gives 100 * 2,073,600 * 512 / 1e9 ≈ 106.2.
            /// </summary>
            internal double Gigaoperations() => draws * (double)Width * Height * iterations
                / Math.Max(0.001, watch.Elapsed.TotalSeconds) / 1_000_000_000.0;

            internal PcCheckMetric[] Metrics(ref Prepared prepared)
            {
                // The fixed 126.5625 MiB equals sixteen 1920 x 1080 buffers at 4 bytes per pixel:
                // 132,710,400 / 1,048,576. The preparation figure is the whole-run stopwatch minus
                // the measuring stopwatch, and the shader multiple is iterations / 64, so 4096
                // shows as 64.
                var metrics = new List<PcCheckMetric>
                {
                    new("렌더 FPS", draws / Math.Max(0.001, watch.Elapsed.TotalSeconds), "FPS"),
                    new("픽셀·API 오류", comparison.Count + apiErrors, "건"),
                    new("검증 프레임", draws, "개"),
                    new("대조 픽셀", comparison.Pixels, "개"),
                    new("실행 시간", watch.Elapsed.TotalSeconds, "초"),
                    new("설정 시간", prepared.duration.TotalSeconds, "초"),
                    new("셰이더 배수", iterations / (double)BaseIterations, "배"),
                    new("픽셀당 반복", iterations, "회"),
                    new("셰이더 처리량", Gigaoperations(), "G회/초"),
                    new("준비 시간", prepared.prepare.Elapsed.TotalSeconds - watch.Elapsed.TotalSeconds, "초"),
                    new("전체 픽셀 검사", fullScans, "회"),
                    new("보존 검증 버퍼", retained.Count(v => v), "/ 16"),
                    new("GPU 검사 버퍼", 126.5625, "MiB"),
                };
                // The adapter count is listed only when enumeration found at least one.
                if (prepared.adapters.Count > 0) metrics.Add(new("그래픽 장치", prepared.adapters.Count, "개"));
                return metrics.ToArray();
            }

            /// <summary>
            /// Integer multiple of 64 iterations; 512 shows as 8.
            /// </summary>
            internal string Load() => $"셰이더 {iterations / BaseIterations}배";

            /// <summary>
            /// Percent is measuring time over the measurement window, capped at 99 so only the
            /// final step reports 100; the first recorded mismatch is appended when one exists.
            /// </summary>
            internal void ReportProgress(ref Prepared prepared) => prepared.progress(new PcCheckStep("gpu", "running",
                                renderer + " · " + Load() + " · 전체 픽셀·버퍼 보존 검증"
                                + (comparison.First == null ? "" : " · 첫 오류: " + comparison.First),
                                Math.Min(99,
                                    (int)(watch.Elapsed / measure * 100)), Metrics(ref prepared), null));
        }

        /// <summary>
        /// Field order and widths follow the Win32 pixel format descriptor read by
        /// ChoosePixelFormat and SetPixelFormat through ref marshaling, so reordering fields would
        /// break those calls; Size is filled from Marshal.SizeOf where it is used.
        /// </summary>
        private struct PixelFormat
        {
            public ushort Size, Version;
            public uint Flags;
            public byte PixelType, ColorBits;
            public byte RedBits, RedShift, GreenBits, GreenShift, BlueBits, BlueShift, AlphaBits, AlphaShift;
            public byte AccumBits, AccumRedBits, AccumGreenBits, AccumBlueBits, AccumAlphaBits;
            public byte DepthBits, StencilBits, AuxBuffers, LayerType, Reserved;
            public uint LayerMask, VisibleMask, DamageMask;
        }

        /// <summary>
        /// Runs synchronously on the calling thread, which must be the only user of the context. A
        /// budget shortens the measurement to whatever remains of it after preparation.
        /// Cancellation surfaces as OperationCanceledException; most setup failures come back as
        /// unsupported or failed steps instead of exceptions.
        /// </summary>
        internal static PcCheckStep Run(TimeSpan duration, Action<PcCheckStep> progress, CancellationToken ct,
                                        TimeSpan? budget = null)
        {
            if (duration <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(duration));
            // Keeps running for the whole call; it feeds the preparation metrics and the budget
            // arithmetic.
            var prepare = System.Diagnostics.Stopwatch.StartNew();
            // Preparatory progress at 0 percent, with measuring time shown as zero.
            void Starting(string text) => progress(new("gpu", "running", "GPU 준비 · " + text, 0,
                new[] {
                    new PcCheckMetric("실행 시간", 0, "초"),
                    new PcCheckMetric("설정 시간", duration.TotalSeconds, "초"),
                    new PcCheckMetric("준비 시간", prepare.Elapsed.TotalSeconds, "초"),
                }, null));
            Starting("그래픽 장치 확인");
            var adapters = GpuAdapters.HighPerformanceFirst();
            Starting("드라이버 연결");
            // The tiny borderless window only supplies a device context; it is disposed when Run
            // returns, after the finally block has released that context.
            using var window = new Form { ClientSize = new Size(16, 16), ShowInTaskbar = false,
                                          FormBorderStyle = FormBorderStyle.None };
            IntPtr dc = GetDC(window.Handle);
            IntPtr rc = IntPtr.Zero;
            // Declared before the try so the finally block can free whatever was created before an
            // early return or exception.
            var textures = new List<uint>();
            uint framebuffer = 0, program = 0;
            ShaderApi api = null;
            try
            {
                var picked = new PixelFormat { Size = (ushort)Marshal.SizeOf<PixelFormat>(), Version = 1,
                                               Flags = 4 | 32 | 1, ColorBits = 32, AlphaBits = 8 };
                int choice = ChoosePixelFormat(dc, ref picked);
                // Each step runs only if the previous one succeeded, and rc is assigned inside the
                // condition so the finally block can still delete a context whose activation
                // failed.
                if (choice == 0 || !SetPixelFormat(dc, choice, ref picked)
                    || (rc = wglCreateContext(dc)) == IntPtr.Zero || !wglMakeCurrent(dc, rc))
                    return new("gpu", "unsupported", "하드웨어 OpenGL 셰이더를 초기화하지 못했습니다.", 100);

                // A null renderer pointer yields the fallback label instead of an exception.
                var context = new Context { renderer = Marshal.PtrToStringAnsi(glGetString(0x1F01)) ?? "알 수 없음" };
                string[] software = { "GDI Generic", "llvmpipe", "Software", "SwiftShader", "Microsoft Basic" };
                // Any listed name found anywhere in the renderer text, ignoring case, rejects the
                // run as software rendering.
                if (software.Any(context.Renderer))
                    return new("gpu", "unsupported", context.renderer + " · 하드웨어 GPU 드라이버가 필요합니다.", 100);
                // A non-null doubt does not stop the check, but it is appended to the result and
                // keeps an error-free run at warning.
                string doubt = GpuAdapters.Doubt(context.renderer, adapters);
                // A NotSupportedException from ShaderApi becomes an unsupported step rather than a
                // fault.
                try { api = new ShaderApi(); }
                catch (NotSupportedException e)
                {
                    return new("gpu", "unsupported", context.renderer + " · " + e.Message, 100);
                }
                Starting("셰이더 컴파일 · " + context.renderer);
                program = api.BuildProgram(FragmentSource);
                api.GenFramebuffers(1, out framebuffer);
                api.BindFramebuffer(0x8D40, framebuffer);
                // Each texture is added to the list before its checks, so a failed allocation is
                // still deleted in the finally block. Completeness and the error flag are checked
                // after every attach.
                for (int i = 0; i < BufferCount; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    glGenTextures(1, out uint t);
                    textures.Add(t);
                    glBindTexture(0x0DE1, t);
                    glTexParameteri(0x0DE1, 0x2801, 0x2600);
                    glTexParameteri(0x0DE1, 0x2800, 0x2600);
                    glTexImage2D(0x0DE1, 0, 0x8D7C, Width, Height, 0, 0x8D99, 0x1401, IntPtr.Zero);
                    api.AttachTexture(0x8D40, 0x8CE0, 0x0DE1, t, 0);
                    if (api.CheckFramebuffer(0x8D40) != 0x8CD5 || glGetError() != 0)
                        return new("gpu", "unsupported",
                            "정수 GPU 검사 버퍼를 확보하지 못했습니다. 드라이버·GPU 메모리 여유를 확인해 주세요.",
                            100);
                }
                // Draw and read targets are set once; from here on only the attached texture
                // changes.
                glDrawBuffer(0x8CE0);
                glReadBuffer(0x8CE0);
                glViewport(0, 0, Width, Height);
                glDisable(0x0BD0);
                api.UseProgram(program);
                context.seedLocation = api.GetUniformLocation(program, "seed");
                context.layerLocation = api.GetUniformLocation(program, "layer");
                int iterationLocation = api.GetUniformLocation(program, "iterations");
                // A missing uniform throws, unlike the other setup failures, so RunAsync faults
                // its task.
                if (context.seedLocation < 0 || context.layerLocation < 0 || iterationLocation < 0)
                    throw new InvalidOperationException("GPU 검사 셰이더 입력을 찾지 못했습니다.");

                var prepared = new Prepared(progress, duration, prepare, api, textures, adapters);
                Starting("부하 보정 · " + context.renderer);
                context.iterations = Iterations;
                api.Uniform1i(iterationLocation, context.iterations);
                // Exclude first-run shader and driver upload cost from the timing.
                context.Draw(0, 0, ref prepared);
                glFinish();
                // The timed draw at 512 iterations is the first abort test: over 1000 ms the run
                // stops before any heavier load is tried.
                var first = System.Diagnostics.Stopwatch.StartNew();
                context.Draw(1, 1, ref prepared);
                glFinish();
                double worst = first.Elapsed.TotalMilliseconds;
                if (worst > SlowestDrawMilliseconds)
                    return new("gpu", "unsupported", context.renderer +
                        $" · 최소 부하 한 번 그리기에 {worst:N0} ms 가 걸려 드라이버 재설정 위험 때문에 검사를 진행하지 않았습니다.", 100);
                // At most eight passes, each timing all sixteen buffers and using the per-buffer
                // average. The loop ends early when NextIterations returns the same count;
                // otherwise the new count is kept and applied below, including after the eighth
                // pass.
                for (int i = 0; i < 8; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    api.Uniform1i(iterationLocation, context.iterations);
                    var timed = System.Diagnostics.Stopwatch.StartNew();
                    for (int b = 0; b < BufferCount; b++) context.Draw(b, b, ref prepared);
                    glFinish();
                    worst = timed.Elapsed.TotalMilliseconds / BufferCount;
                    int next = NextIterations(context.iterations, worst);
                    if (next == context.iterations) break;
                    context.iterations = next;
                }
                api.Uniform1i(iterationLocation, context.iterations);
                // The error flag has accumulated since the last check, so this covers every
                // calibration draw.
                uint loopErrors = glGetError();
                if (loopErrors != 0)
                    return new("gpu", "failed", $"GPU API 오류 0x{loopErrors:X} · 부하 보정 중 중단했습니다.", 100);
                // Repeats the slow-draw limit against the last pass's per-buffer average.
                if (worst > SlowestDrawMilliseconds)
                    return new("gpu", "unsupported", context.renderer +
                        $" · 최소 부하 한 번 그리기에 {worst:N0} ms 가 걸려 드라이버 재설정 위험 때문에 검사를 진행하지 않았습니다.", 100);
                Starting($"기대값 계산 · 픽셀당 {context.iterations:N0}회");
                var reference = new GpuReference(context.iterations, ct);
                // The measurement is the lesser of duration and what remains of the budget.
                // Example: budget 60 s, 50 s spent preparing and duration 30 s give 10 s, and the
                // result then notes the shortened measurement.
                context.measure = budget == null ? duration
                    : budget.Value - prepared.prepare.Elapsed < duration
                        ? budget.Value - prepared.prepare.Elapsed : duration;
                if (context.measure < TimeSpan.FromSeconds(1))
                    return new("gpu", "failed", context.renderer
                        + $" · GPU 준비에 {prepared.prepare.Elapsed.TotalSeconds:0}초가 걸려 측정 시간을 확보하지 못했습니다. 그래픽 드라이버 상태를 확인해 주세요.", 100);
                context.comparison = new GpuReadbackErrors();
                context.draws = 0;
                long rounds = 0;
                context.apiErrors = 0;
                context.fullScans = 0;
                double reported = -1, nextRetention = 0;
                // -1 marks a buffer not yet drawn in this loop; seeds are always 0..255, so any
                // other value is the seed its current content was drawn with.
                var localSeeds = Enumerable.Repeat(-1, BufferCount).ToArray();
                context.retained = new bool[BufferCount];
                int retentionBuffer = -1;
                // Both arrays are 4 bytes per pixel and allocated once, then reused every round.
                var row = new byte[Width * 4];
                var target = new byte[Width * Height * 4];
                context.watch = System.Diagnostics.Stopwatch.StartNew();
                // The inner finally sends a last progress report whether the loop ends by time,
                // cancellation or an error return.
                try
                {
                    while (context.watch.Elapsed < context.measure)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The buffer chosen last time has been skipped by the draw loop since
                        // then, so a full readback checks that its content survived against its
                        // stored seed.
                        if (context.watch.Elapsed.TotalSeconds >= nextRetention)
                        {
                            // Skipped on the first pass, when no buffer has been chosen yet, and
                            // when the chosen buffer has never been drawn.
                            if (retentionBuffer >= 0 && localSeeds[retentionBuffer] >= 0)
                            {
                                api.AttachTexture(0x8D40, 0x8CE0, 0x0DE1, textures[retentionBuffer], 0);
                                glReadPixels(0, 0, Width, Height, 0x8D99, 0x1401, target);
                                reference.VerifyParallel(target, Width, Height,
                                    localSeeds[retentionBuffer], retentionBuffer, context.comparison, ct);
                                context.fullScans++;
                                context.retained[retentionBuffer] = true;
                            }
                            // Prefers the first buffer not yet verified and, once all are, rotates
                            // by scan count. Buffers 0, 1, 2 and so on are covered at about one
                            // per second, so full coverage needs roughly 16 seconds or more of
                            // measurement.
                            retentionBuffer = Array.IndexOf(context.retained, false);
                            if (retentionBuffer < 0) retentionBuffer = (int)(context.fullScans % BufferCount);
                            nextRetention = context.watch.Elapsed.TotalSeconds + RetentionSeconds;
                        }
                        for (int buffer = 0; buffer < BufferCount; buffer++)
                        {
                            // The held buffer is drawn once if it has no seed yet, and after that
                            // it is skipped.
                            if (buffer == retentionBuffer && localSeeds[buffer] >= 0) continue;
                            // Mixes the running draw count into 0..255. Example: draw 0 gives 0,
                            // draw 1 gives 73, and draw 16 gives (1168 + 1) & 255 = 145.
                            int seed = (int)((context.draws * 73 + context.draws / BufferCount) & 0xFF);
                            context.Draw(buffer, seed, ref prepared);
                            // Stored after the draw so readbacks compare against the seed that was
                            // actually used.
                            localSeeds[buffer] = seed;
                            context.draws++;
                        }
                        // Waits for all draws to finish before any readback.
                        glFinish();
                        rounds++;
                        // Spot check: one full row from every buffer, including the held one,
                        // compared pixel by pixel. Example: round 1 reads row 131 of buffer 0 and
                        // row 198 of buffer 1.
                        for (int buffer = 0; buffer < BufferCount; buffer++) {
                            ct.ThrowIfCancellationRequested();
                            // Rotate both the buffer and row on successive rounds
                            // so every row of every buffer receives frequent coverage.
                            int row_y = (int)((rounds * 131 + buffer * 67) % Height);
                            // Reattach first, because the readback reads from whichever texture is
                            // attached.
                            api.AttachTexture(0x8D40, 0x8CE0, 0x0DE1, textures[buffer], 0);
                            glReadPixels(0, row_y, Width, 1, 0x8D99, 0x1401, row);
                            for (int x = 0; x < Width; x++)
                                context.comparison.Compare(row.AsSpan(x * 4, 4),
                                    reference.Pixel(x, row_y, localSeeds[buffer], buffer, Width), x, row_y, buffer);
                        }
                        // Any API error is counted and then, after the progress report so the last
                        // metrics include it, ends the run as failed.
                        uint frameError = glGetError();
                        if (frameError != 0) context.apiErrors++;
                        // Progress is sent at most about twice a second.
                        if (context.watch.Elapsed.TotalSeconds - reported >= 0.5)
                        {
                            reported = context.watch.Elapsed.TotalSeconds;
                            context.ReportProgress(ref prepared);
                        }
                        if (frameError != 0)
                            return new("gpu", "failed", $"GPU API 오류 0x{frameError:X} · 렌더링을 중단했습니다.",
                                       100, context.Metrics(ref prepared));
                    }
                }
                finally { context.ReportProgress(ref prepared); }
                // Cancellation that arrives after the loop still throws instead of producing a
                // result.
                ct.ThrowIfCancellationRequested();
                bool complete = context.retained.All(v => v);
                bool errorsFound = context.comparison.Count + context.apiErrors > 0;
                string result = context.renderer + " · " + context.Load()
                    + "(픽셀당 " + context.iterations.ToString("N0") + "회) · 전체 픽셀/보존 검증 "
                    + (complete ? "16개 버퍼 완료" : "미완료 · 시간을 늘려 재검사해 주세요.")
                    + (context.comparison.First == null ? "" : " · 첫 오류: " + context.comparison.First);
                if (context.measure < duration)
                    result += $" · 드라이버 준비 지연으로 {context.measure.TotalSeconds:0}초만 측정";
                if (doubt != null) result += " · " + doubt;
                // Any mismatch or API error fails the check; otherwise passed needs all 16 buffers
                // retention-verified and no adapter doubt, and anything else is a warning.
                return new("gpu", errorsFound ? "failed" : complete && doubt == null ? "passed" : "warning", result,
                           100, context.Metrics(ref prepared));
            }
            finally
            {
                // Runs on every exit path and deletes only what was created. The context is
                // released from the thread before it is deleted, and the DC is released before the
                // window is disposed.
                if (api != null) {
                    api.UseProgram(0);
                    if (program != 0) api.DeleteProgram(program);
                    api.BindFramebuffer(0x8D40, 0);
                    if (framebuffer != 0) api.DeleteFramebuffers(1, ref framebuffer);
                }
                foreach (uint texture in textures)
                {
                    // Copied to a local because a foreach variable cannot be passed by ref.
                    uint t = texture;
                    if (t != 0) glDeleteTextures(1, ref t);
                }
                wglMakeCurrent(IntPtr.Zero, IntPtr.Zero);
                if (rc != IntPtr.Zero) wglDeleteContext(rc);
                if (dc != IntPtr.Zero) ReleaseDC(window.Handle, dc);
            }
        }

        /// <summary>
        /// No budget is passed, so Run measures for the full duration. Continuations run
        /// asynchronously, so awaiting code never resumes on this GPU thread.
        /// </summary>
        public static Task<PcCheckStep> RunAsync(TimeSpan duration, Action<PcCheckStep> progress, CancellationToken ct)
        {
            // The renderer owns a Windows Forms window and an OpenGL context.
            // Keep that whole lifecycle on one STA thread so WGL's current
            // context can never migrate across a UI-thread continuation.
            var done = new TaskCompletionSource<PcCheckStep>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A background thread, so it does not keep the process alive on exit.
            var thread = new Thread(() =>
            {
                // A step result, a cancellation and any other exception each map to the matching
                // task outcome.
                try { done.TrySetResult(Run(duration, progress, ct)); }
                catch (OperationCanceledException) { done.TrySetCanceled(ct); }
                catch (Exception e) { done.TrySetException(e); }
            }) { IsBackground = true, Name = "PC check GPU shader" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return done.Task;
        }

    }
}
