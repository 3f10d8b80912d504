/*
 * Gives managed code the OpenGL and WGL calls a Windows renderer needs, in a fixed order: create a
 * context with wglCreateContext, make it current with wglMakeCurrent, then call LoadAll. GL 1.1
 * entry points are bound statically by DllImport. Everything later lives in public static delegate
 * fields that LoadAll fills by reflection. Those fields are null before LoadAll and afterwards for
 * any function the driver lacks, so callers test them before calling.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace MardiGrasSaver
{
    /// <summary>
    /// OpenGL the Windows way: GL 1.1 and wgl* come from opengl32.dll, everything newer and every
    /// extension is loaded by LoadAll through wglGetProcAddress into the delegate fields below,
    /// which stay null when the driver lacks them.
    /// </summary>
    static class GL
    {
        /// <summary>
        /// Every DllImport below resolves against this one library, so the static entry points bind
        /// on their first call and an absent export fails only then.
        /// </summary>
        const string Lib = "opengl32.dll";

        /// <summary>
        /// Declared int while most imports take uint, so callers cast; Clear's mask combines the
        /// buffer bits with |, e.g. 0x4000 | 0x0100 = 0x4100.
        /// </summary>
        public const int GL_DEPTH_BUFFER_BIT = 0x0100, GL_COLOR_BUFFER_BIT = 0x4000;
        public const int GL_TRIANGLES = 0x0004, GL_LEQUAL = 0x0203;
        public const int GL_DEPTH_TEST = 0x0B71, GL_SCISSOR_TEST = 0x0C11, GL_PACK_ALIGNMENT = 0x0D05;
        public const int GL_TEXTURE_2D = 0x0DE1, GL_UNSIGNED_BYTE = 0x1401, GL_FLOAT = 0x1406, GL_RGBA = 0x1908;
        public const int GL_RENDERER = 0x1F01, GL_VERSION = 0x1F02;
        public const int GL_LINEAR = 0x2601, GL_LINEAR_MIPMAP_LINEAR = 0x2703;
        public const int GL_TEXTURE_MAG_FILTER = 0x2800, GL_TEXTURE_MIN_FILTER = 0x2801;
        public const int GL_TEXTURE_WRAP_S = 0x2802, GL_TEXTURE_WRAP_T = 0x2803, GL_REPEAT = 0x2901, GL_CLAMP_TO_EDGE = 0x812F;
        /// <summary>
        /// The sized internal formats go in TexImage2D's int ifmt and
        /// RenderbufferStorageMultisample's uint ifmt, while GL_RGBA and GL_UNSIGNED_BYTE describe
        /// the client-side pixel layout.
        /// </summary>
        public const int GL_RGBA8 = 0x8058, GL_RGBA32F = 0x8814, GL_RGBA16F = 0x881A;
        public const int GL_TEXTURE_MAX_ANISOTROPY_EXT = 0x84FE, GL_TEXTURE0 = 0x84C0;
        public const int GL_ARRAY_BUFFER = 0x8892, GL_STREAM_DRAW = 0x88E0, GL_STATIC_DRAW = 0x88E4;
        public const int GL_FRAGMENT_SHADER = 0x8B30, GL_VERTEX_SHADER = 0x8B31;
        public const int GL_COMPILE_STATUS = 0x8B81, GL_LINK_STATUS = 0x8B82;
        public const int GL_READ_FRAMEBUFFER = 0x8CA8, GL_DRAW_FRAMEBUFFER = 0x8CA9, GL_FRAMEBUFFER_COMPLETE = 0x8CD5;
        public const int GL_COLOR_ATTACHMENT0 = 0x8CE0, GL_DEPTH_ATTACHMENT = 0x8D00;
        public const int GL_FRAMEBUFFER = 0x8D40, GL_RENDERBUFFER = 0x8D41, GL_MAX_SAMPLES = 0x8D57;

        /// <summary>
        /// wglCreateContext needs a device context whose pixel format has been set; wglMakeCurrent
        /// binds the context to the calling thread, so every GL call afterwards, LoadAll included,
        /// must come from that thread.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr wglCreateContext(IntPtr dc);
        [DllImport(Lib)] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr ctx);
        /// <summary>
        /// Private, and only LoadAll calls it; with no CharSet given the name is marshalled as an
        /// ANSI string, which is what wglGetProcAddress takes.
        /// </summary>
        [DllImport(Lib)] static extern IntPtr wglGetProcAddress(string name);

        /// <summary>
        /// Reached only through Str, which turns the returned pointer into a managed string.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glGetString")] static extern IntPtr GetString(uint name);
        [DllImport(Lib, EntryPoint = "glViewport")] public static extern void Viewport(int x, int y, int w, int h);
        [DllImport(Lib, EntryPoint = "glScissor")] public static extern void Scissor(int x, int y, int w, int h);
        [DllImport(Lib, EntryPoint = "glClearColor")] public static extern void ClearColor(float r, float g, float b, float a);
        [DllImport(Lib, EntryPoint = "glClear")] public static extern void Clear(uint mask);
        [DllImport(Lib, EntryPoint = "glEnable")] public static extern void Enable(uint cap);
        [DllImport(Lib, EntryPoint = "glDisable")] public static extern void Disable(uint cap);
        [DllImport(Lib, EntryPoint = "glDepthFunc")] public static extern void DepthFunc(uint func);
        [DllImport(Lib, EntryPoint = "glFinish")] public static extern void Finish();
        /// <summary>
        /// Only for queries that return one value, such as GL_MAX_SAMPLES, since v receives a
        /// single int.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glGetIntegerv")] public static extern void GetIntegerv(uint name, out int v);
        [DllImport(Lib, EntryPoint = "glPixelStorei")] public static extern void PixelStorei(uint name, int v);
        /// <summary>
        /// data must point to a buffer the caller owns; with GL_RGBA and GL_UNSIGNED_BYTE a 160 x
        /// 90 read needs 160 * 90 * 4 = 57600 bytes.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glReadPixels")] public static extern void ReadPixels(int x, int y, int w, int h, uint format, uint type, IntPtr data);
        /// <summary>
        /// tex receives one name, so n is meant to be 1 here, and DeleteTextures takes that name
        /// back by ref.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glGenTextures")] public static extern void GenTextures(int n, out uint tex);
        [DllImport(Lib, EntryPoint = "glDeleteTextures")] public static extern void DeleteTextures(int n, ref uint tex);
        [DllImport(Lib, EntryPoint = "glBindTexture")] public static extern void BindTexture(uint target, uint tex);
        /// <summary>
        /// Passing IntPtr.Zero as data allocates the texture storage without uploading any pixels.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glTexImage2D")] public static extern void TexImage2D(uint target, int level, int ifmt, int w, int h, int border, uint format, uint type, IntPtr data);
        [DllImport(Lib, EntryPoint = "glTexParameteri")] public static extern void TexParameteri(uint target, uint name, int v);
        /// <summary>
        /// The float form is the one for float-valued parameters such as
        /// GL_TEXTURE_MAX_ANISOTROPY_EXT.
        /// </summary>
        [DllImport(Lib, EntryPoint = "glTexParameterf")] public static extern void TexParameterf(uint target, uint name, float v);
        [DllImport(Lib, EntryPoint = "glDrawArrays")] public static extern void DrawArrays(uint mode, int first, int count);

        /// <summary>
        /// Needs a current context; when glGetString returns null, PtrToStringAnsi yields null
        /// rather than throwing.
        /// </summary>
        public static string Str(uint name) { return Marshal.PtrToStringAnsi(GetString(name)); }

        /// <summary>
        /// One delegate type per native signature, shared by every function with that signature, so
        /// the field's type alone tells GetDelegateForFunctionPointer how to marshal the call.
        /// </summary>
        public delegate void UintFn(uint a);
        public delegate void Uint2Fn(uint a, uint b);
        public delegate uint CreateFn();
        public delegate uint UintToUintFn(uint a);
        /// <summary>
        /// As with GenTextures, the single out or ref id means callers pass n = 1.
        /// </summary>
        public delegate void GenFn(int n, out uint id);
        public delegate void DeleteFn(int n, ref uint id);
        /// <summary>
        /// src is marshalled as an array of ANSI char pointers; a null len makes GL read each
        /// string up to its terminator.
        /// </summary>
        public delegate void ShaderSourceFn(uint sh, int n, string[] src, int[] len);
        public delegate void GetivFn(uint obj, uint name, out int v);
        /// <summary>
        /// log must have capacity for at least max characters; len reports how many GL wrote.
        /// </summary>
        public delegate void InfoLogFn(uint obj, int max, out int len, StringBuilder log);
        public delegate int UniformLocationFn(uint prog, string name);
        public delegate void Uniform1iFn(int loc, int v);
        public delegate void Uniform1fFn(int loc, float v);
        public delegate void Uniform2fFn(int loc, float x, float y);
        public delegate void Uniform3fFn(int loc, float x, float y, float z);
        /// <summary>
        /// U1 makes the bool one byte, matching GLboolean; without it the marshaller would pass a
        /// four-byte Win32 BOOL.
        /// </summary>
        public delegate void UniformMatrix4fvFn(int loc, int n, [MarshalAs(UnmanagedType.U1)] bool transpose, float[] m);
        /// <summary>
        /// size is pointer-sized like GLsizeiptr, so it is passed as IntPtr, e.g. new
        /// IntPtr(byteCount).
        /// </summary>
        public delegate void BufferDataFn(uint target, IntPtr size, IntPtr data, uint usage);
        /// <summary>
        /// offset is a byte offset into the bound GL_ARRAY_BUFFER, carried as a pointer because the
        /// GL signature takes one.
        /// </summary>
        public delegate void VertexAttribPointerFn(uint idx, int size, uint type, [MarshalAs(UnmanagedType.U1)] bool normalized, int stride, IntPtr offset);
        public delegate void DrawArraysInstancedFn(uint mode, int first, int count, int instances);
        public delegate void FramebufferTexture2DFn(uint target, uint attachment, uint textarget, uint tex, int level);
        public delegate void FramebufferRenderbufferFn(uint target, uint attachment, uint rbtarget, uint rb);
        public delegate void RenderbufferStorageMultisampleFn(uint target, int samples, uint ifmt, int w, int h);
        public delegate void BlitFramebufferFn(int sx0, int sy0, int sx1, int sy1, int dx0, int dy0, int dx1, int dy1, uint mask, uint filter);
        /// <summary>
        /// Unlike the U1 parameters, these returns are four-byte WGL BOOLs, which the default bool
        /// marshalling matches.
        /// </summary>
        public delegate bool SwapIntervalFn(int interval);
        /// <summary>
        /// Interop devices and registered objects are opaque IntPtr handles; DXLockFn takes count
        /// handles in objects.
        /// </summary>
        public delegate IntPtr DXOpenDeviceFn(IntPtr dxDevice);
        public delegate IntPtr DXRegisterObjectFn(IntPtr dev, IntPtr dxObject, uint name, uint type, uint access);
        public delegate bool DXLockFn(IntPtr dev, int count, IntPtr[] objects);

        /// <summary>
        /// Fields that share a delegate type are declared together; each stays null until LoadAll
        /// resolves it.
        /// </summary>
        public static UintFn ActiveTexture, GenerateMipmap, CompileShader, LinkProgram, UseProgram, BindVertexArray, EnableVertexAttribArray;
        public static Uint2Fn BindBuffer, BindFramebuffer, BindRenderbuffer, AttachShader, VertexAttribDivisor;
        public static CreateFn CreateProgram;
        public static UintToUintFn CreateShader, CheckFramebufferStatus;
        public static GenFn GenBuffers, GenVertexArrays, GenFramebuffers, GenRenderbuffers;
        public static DeleteFn DeleteFramebuffers, DeleteRenderbuffers;
        public static ShaderSourceFn ShaderSource;
        public static GetivFn GetShaderiv, GetProgramiv;
        public static InfoLogFn GetShaderInfoLog, GetProgramInfoLog;
        public static UniformLocationFn GetUniformLocation;
        public static Uniform1iFn Uniform1i;
        public static Uniform1fFn Uniform1f;
        public static Uniform2fFn Uniform2f;
        public static Uniform3fFn Uniform3f;
        public static UniformMatrix4fvFn UniformMatrix4fv;
        public static BufferDataFn BufferData;
        public static VertexAttribPointerFn VertexAttribPointer;
        public static DrawArraysInstancedFn DrawArraysInstanced;
        public static FramebufferTexture2DFn FramebufferTexture2D;
        public static FramebufferRenderbufferFn FramebufferRenderbuffer;
        public static RenderbufferStorageMultisampleFn RenderbufferStorageMultisample;
        public static BlitFramebufferFn BlitFramebuffer;
        // WGL_EXT_swap_control and WGL_NV_DX_interop2
        public static SwapIntervalFn SwapInterval;
        /// <summary>
        /// Resolved as wglDXOpenDeviceNV, wglDXRegisterObjectNV, wglDXLockObjectsNV and
        /// wglDXUnlockObjectsNV; lock and unlock share one signature.
        /// </summary>
        public static DXOpenDeviceFn DXOpenDevice;
        public static DXRegisterObjectFn DXRegisterObject;
        public static DXLockFn DXLockObjects, DXUnlockObjects;

        /// <summary>
        /// Needs a current context. Each delegate field is looked up by its GL name: "gl" + field,
        /// except SwapInterval (wglSwapIntervalEXT) and the DX fields (wgl...NV).
        /// </summary>
        public static void LoadAll()
        {
            // The public const fields are static too and are returned here, which is why the
            // delegate test follows.
            foreach (FieldInfo f in typeof(GL).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                // For example, GenBuffers becomes glGenBuffers and DXLockObjects becomes
                // wglDXLockObjectsNV, so a new field only resolves if its name is the GL name
                // without that prefix and suffix.
                string name = f.Name == "SwapInterval" ? "wglSwapIntervalEXT" : f.Name.StartsWith("DX") ? "wgl" + f.Name + "NV" : "gl" + f.Name;
                // Widened to 64 bits so the range check below reads the same in 32-bit and 64-bit
                // processes; running LoadAll again reloads every field for whichever context is
                // current then.
                long p = wglGetProcAddress(name).ToInt64();
                // Some Windows drivers return 1, 2, 3 or -1 instead of null for a missing function.
                f.SetValue(null, p >= -1 && p <= 3 ? null : Marshal.GetDelegateForFunctionPointer(new IntPtr(p), f.FieldType));
            }
        }
    }
}
