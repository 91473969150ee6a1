/*
 * Binds OpenGL functions to delegates through wglGetProcAddress as field initializers, so building
 * an instance fails with NotSupportedException as soon as any function cannot be resolved.
 * Resolution needs an OpenGL context current on the calling thread. Callers use the internal
 * delegates for framebuffers, programs and uniforms. The private ones back BuildProgram, which
 * compiles one fragment shader, links it and returns the program handle.
 */
using System.Runtime.InteropServices;

namespace PcCafePcCheck;

sealed class ShaderApi
{
    internal readonly Generate GenFramebuffers = Load<Generate>("glGenFramebuffers");
    internal readonly Bind BindFramebuffer = Load<Bind>("glBindFramebuffer");
    internal readonly Attach AttachTexture = Load<Attach>("glFramebufferTexture2D");
    internal readonly Create CheckFramebuffer = Load<Create>("glCheckFramebufferStatus");
    internal readonly DeleteMany DeleteFramebuffers = Load<DeleteMany>("glDeleteFramebuffers");
    internal readonly ObjectAction UseProgram = Load<ObjectAction>("glUseProgram");
    internal readonly ObjectAction DeleteProgram = Load<ObjectAction>("glDeleteProgram");
    internal readonly UniformLocation GetUniformLocation = Load<UniformLocation>("glGetUniformLocation");
    internal readonly Uniform Uniform1i = Load<Uniform>("glUniform1i");

    private readonly Create _createShader = Load<Create>("glCreateShader");
    private readonly NewProgram _createProgram = Load<NewProgram>("glCreateProgram");
    private readonly Source _source = Load<Source>("glShaderSource");
    private readonly ObjectAction _compile = Load<ObjectAction>("glCompileShader");
    private readonly ObjectAction _deleteShader = Load<ObjectAction>("glDeleteShader");
    private readonly ObjectAction _link = Load<ObjectAction>("glLinkProgram");
    private readonly Bind _attach = Load<Bind>("glAttachShader");
    private readonly BindOutput _bindOutput = Load<BindOutput>("glBindFragDataLocation");
    private readonly Property _shaderProperty = Load<Property>("glGetShaderiv");
    private readonly Property _programProperty = Load<Property>("glGetProgramiv");
    private readonly Log _shaderLog = Load<Log>("glGetShaderInfoLog");
    private readonly Log _programLog = Load<Log>("glGetProgramInfoLog");

    /// <summary>
    /// Compiles the source, checks the compile status, creates a program, attaches the shader,
    /// binds the output and links, then checks the link status. The caller owns the returned
    /// program and releases it with DeleteProgram.
    /// </summary>
    internal uint BuildProgram(string fragment)
    {
        // Own each handle the moment it is created so a failed step cannot strand it in the driver.
        var shader = _createShader(0x8B30);
        // Zero means no program exists yet, so the catch deletes only a program that was really
        // created.
        uint program = 0;
        try
        {
            if (shader == 0) throw new InvalidOperationException("GPU 셰이더 객체 생성 실패");
            // The source is copied to unmanaged ANSI memory and freed right after the call, since
            // OpenGL copies shader source during glShaderSource. A null lengths pointer marks the
            // string as null-terminated.
            var source = Marshal.StringToHGlobalAnsi(fragment);
            try { _source(shader, 1, ref source, 0); }
            finally { Marshal.FreeHGlobal(source); }
            _compile(shader);
            // A zero status is a compile failure. The driver log is read into a 4096-character
            // buffer, so longer logs are cut off.
            _shaderProperty(shader, 0x8B81, out var status);
            if (status == 0)
            {
                var log = new System.Text.StringBuilder(4096);
                _shaderLog(shader, log.Capacity, out _, log);
                throw new InvalidOperationException("GPU 셰이더 컴파일 실패: " + log);
            }
            program = _createProgram();
            _attach(program, shader);
            // The output name "checkedPixel" is bound to color 0 before linking, because the
            // binding only takes effect at link time.
            _bindOutput(program, 0, "checkedPixel");
            _link(program);
            _programProperty(program, 0x8B82, out var linked);
            if (linked == 0)
            {
                var log = new System.Text.StringBuilder(4096);
                _programLog(program, log.Capacity, out _, log);
                throw new InvalidOperationException("GPU 셰이더 연결 실패: " + log);
            }
            return program;
        }
        catch
        {
            // On failure the program is deleted and the exception rethrown. The shader is deleted
            // on every path; after attachment OpenGL keeps it alive until the program is deleted.
            if (program != 0) DeleteProgram(program);
            throw;
        }
        finally { if (shader != 0) _deleteShader(shader); }
    }

    private static T Load<T>(string name) where T : Delegate
    {
        var address = wglGetProcAddress(name);
        var address64 = address.ToInt64();
        // Besides zero, the values -1, 1, 2 and 3 are also treated as unresolved, so an address of
        // 2 throws instead of becoming a delegate.
        if (address == 0 || address64 == -1 || address64 is 1 or 2 or 3)
            throw new NotSupportedException("OpenGL 3.0 이상 드라이버가 필요합니다: " + name);
        // The delegate uses the Winapi calling convention declared on each delegate type below.
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    [DllImport("opengl32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern nint wglGetProcAddress(string name);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void Generate(int count, out uint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void Bind(uint first, uint second);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void Attach(
        uint target, uint attachment, uint textureTarget, uint texture, int level);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate uint Create(uint value);
    /// <summary>
    /// The count and ref pair deletes a single framebuffer name when count is 1.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void DeleteMany(int count, ref uint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void Source(
        uint shader, int count, ref nint strings, nint lengths);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void ObjectAction(uint value);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate uint NewProgram();
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)] private delegate void BindOutput(
        uint program, uint color, string name);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void Property(
        uint value, uint name, out int result);
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)] private delegate void Log(
        uint value, int max, out int length, System.Text.StringBuilder text);
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)] internal delegate int UniformLocation(
        uint program, string name);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void Uniform(int location, int value);
}
