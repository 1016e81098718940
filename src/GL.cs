/*
 * Declares the OpenGL enum values and entry points the saver calls, in two groups: WGL and GL 1.1
 * functions bound directly from opengl32.dll, and newer functions held in delegate-typed static
 * fields. Load fills those fields at run time through wglGetProcAddress, so it must run after a
 * context is made current and before any field is called. BufferData wraps glBufferData so managed
 * arrays can be uploaded by pinning them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DinoSaver {

// ---- OpenGL: WGL and GL 1.1 from opengl32.dll, GL 2 to 3.3 through wglGetProcAddress ----

internal static class GL {
    /// <summary>
    /// Typed uint so they pass straight to the imports; the parameters declared int, as in
    /// glTexImage2D and glTexParameteri, need a cast at the call.
    /// </summary>
    public const uint TRIANGLES = 0x0004, DEPTH_BUFFER_BIT = 0x0100, COLOR_BUFFER_BIT = 0x4000, DEPTH_TEST = 0x0B71;
    public const uint TEXTURE_2D = 0x0DE1, UNSIGNED_BYTE = 0x1401, UNSIGNED_INT = 0x1405, FLOAT = 0x1406, RGBA = 0x1908;
    public const uint LINEAR = 0x2601, LINEAR_MIPMAP_LINEAR = 0x2703, TEXTURE_MAG_FILTER = 0x2800, TEXTURE_MIN_FILTER = 0x2801;
    public const uint TEXTURE_WRAP_S = 0x2802, TEXTURE_WRAP_T = 0x2803, CLAMP_TO_EDGE = 0x812F, DEPTH_COMPONENT24 = 0x81A6, RGBA16F = 0x881A;
    public const uint ARRAY_BUFFER = 0x8892, ELEMENT_ARRAY_BUFFER = 0x8893, STREAM_DRAW = 0x88E0, STATIC_DRAW = 0x88E4;
    public const uint FRAGMENT_SHADER = 0x8B30, VERTEX_SHADER = 0x8B31, COMPILE_STATUS = 0x8B81, LINK_STATUS = 0x8B82;
    public const uint COLOR_ATTACHMENT0 = 0x8CE0, DEPTH_ATTACHMENT = 0x8D00, FRAMEBUFFER = 0x8D40, RENDERBUFFER = 0x8D41;

    [DllImport("opengl32.dll")] public static extern nint wglCreateContext(nint dc);
    [DllImport("opengl32.dll")] public static extern bool wglMakeCurrent(nint dc, nint rc);
    [DllImport("opengl32.dll")] public static extern bool wglDeleteContext(nint rc);
    /// <summary>
    /// The name string is marshalled as ANSI, DllImport's default character set, which matches this
    /// export's narrow-string parameter.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern nint wglGetProcAddress(string name);

    /// <summary>
    /// These are exported by opengl32.dll itself, so they need no loading, though a context must
    /// still be current when they are called.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int w, int h);
    [DllImport("opengl32.dll")] public static extern void glClear(uint mask);
    [DllImport("opengl32.dll")] public static extern void glEnable(uint cap);
    [DllImport("opengl32.dll")] public static extern void glDisable(uint cap);
    [DllImport("opengl32.dll")] public static extern void glDrawArrays(uint mode, int first, int count);
    /// <summary>
    /// The single out slot holds one texture name, so n must be 1.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glGenTextures(int n, out uint t);
    [DllImport("opengl32.dll")] public static extern void glBindTexture(uint target, uint t);
    [DllImport("opengl32.dll")] public static extern void glTexParameteri(uint target, uint name, int v);
    /// <summary>
    /// data may be 0 to allocate storage without uploading, as Renderer does for its HDR target.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glTexImage2D(uint target, int level, int ifmt, int w, int h, int border, uint fmt, uint type, nint data);
    /// <summary>
    /// data must hold w * h * 4 bytes for RGBA with UNSIGNED_BYTE.
    /// </summary>
    [DllImport("opengl32.dll")] public static extern void glReadPixels(int x, int y, int w, int h, uint fmt, uint type, byte[] data);

    // Each delegate type serves every function of its signature; Load fills the fields by name.
    public delegate void U(uint a);
    public delegate void UU(uint a, uint b);
    public delegate uint New();
    public delegate uint NewOf(uint type);
    /// <summary>
    /// Like glGenTextures, one out id, so callers pass n = 1.
    /// </summary>
    public delegate void Gen(int n, out uint id);
    public delegate void GetIv(uint id, uint name, out int v);
    /// <summary>
    /// max should equal the StringBuilder's capacity so the driver never writes past it, as
    /// Renderer.Log does with 8192.
    /// </summary>
    public delegate void InfoLog(uint id, int max, out int len, StringBuilder log);
    /// <summary>
    /// A null len array means each source string is read up to its terminator.
    /// </summary>
    public delegate void Source(uint shader, int n, string[] src, int[] len);
    public delegate int Location(uint program, string name);
    public delegate void F1(int loc, float x);
    public delegate void F2(int loc, float x, float y);
    public delegate void F3(int loc, float x, float y, float z);
    public delegate void I1(int loc, int x);
    /// <summary>
    /// Renderer passes transpose false with arrays already laid out column-major.
    /// </summary>
    public delegate void Mat(int loc, int n, bool transpose, float[] m);
    public delegate void Data(uint target, nint size, nint data, uint usage);
    public delegate void AttribPointer(uint index, int size, uint type, bool norm, int stride, nint offset);
    public delegate void Instanced(uint mode, int count, uint type, nint indices, int instances);
    public delegate void Tex2D(uint target, uint attach, uint textarget, uint tex, int level);
    public delegate void Storage(uint target, uint fmt, int w, int h);
    public delegate void AttachBuffer(uint target, uint attach, uint rbtarget, uint rb);

    /// <summary>
    /// Each field name must be the exact GL function name, because Load looks it up by the field's
    /// name, so renaming a field breaks loading.
    /// </summary>
    public static NewOf glCreateShader;
    public static New glCreateProgram;
    public static Source glShaderSource;
    public static U glCompileShader, glLinkProgram, glUseProgram, glBindVertexArray, glEnableVertexAttribArray, glGenerateMipmap;
    public static UU glAttachShader, glBindBuffer, glBindFramebuffer, glBindRenderbuffer, glVertexAttribDivisor;
    public static GetIv glGetShaderiv, glGetProgramiv;
    public static InfoLog glGetShaderInfoLog, glGetProgramInfoLog;
    public static Location glGetUniformLocation;
    public static F1 glUniform1f;
    public static F2 glUniform2f;
    public static F3 glUniform3f;
    public static I1 glUniform1i;
    public static Mat glUniformMatrix4fv;
    public static Gen glGenVertexArrays, glGenBuffers, glGenFramebuffers, glGenRenderbuffers;
    public static Data glBufferData;
    public static AttribPointer glVertexAttribPointer;
    public static Instanced glDrawElementsInstanced;
    public static Tex2D glFramebufferTexture2D;
    public static Storage glRenderbufferStorage;
    public static AttachBuffer glFramebufferRenderbuffer;

    /// <summary>
    /// Loads every function field above by its name; a GL context must be current.
    /// </summary>
    public static void Load() {
        // const fields are also public fields, so the delegate-type test skips them.
        foreach (var f in typeof(GL).GetFields())
            if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                f.SetValue(null, Marshal.GetDelegateForFunctionPointer(wglGetProcAddress(f.Name), f.FieldType));
    }

    /// <summary>
    /// glBufferData from a managed array: the first bytes of data.
    /// </summary>
    public static void BufferData(uint target, Array data, int bytes, uint usage) {
        // Pinning keeps the GC from moving the array while the driver copies it, and finally frees
        // the handle even if the call throws. bytes may be less than the array's size: Renderer
        // uploads m * 20 * 4 bytes of a larger buffer, 240 bytes for m = 3.
        var h = GCHandle.Alloc(data, GCHandleType.Pinned);
        try { glBufferData(target, bytes, h.AddrOfPinnedObject(), usage); } finally { h.Free(); }
    }
}
}
