/*
 * Exposes OpenGL as static members of one class. The 1.1 functions are plain imports from
 * opengl32.dll and work as soon as a context exists. The later functions are delegate-typed fields
 * that stay null until Load fills each one by looking up its own field name through
 * wglGetProcAddress. Load must therefore run after a context is current and before any of those
 * fields is called. Buffer wraps glBufferData for managed arrays, pinning them for the call.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace HarvestSaver
{
    /// <summary>
    /// The OpenGL calls the passes make: OpenGL 1.1's own from opengl32.dll, and the later ones
    /// bound through wglGetProcAddress, which only answers once a context is current.
    /// </summary>
    internal static class Gl
    {
        /// <summary>
        /// Enum values as defined by the OpenGL headers, passed straight through to the driver.
        /// </summary>
        public const uint DEPTH_BUFFER_BIT = 0x100, COLOR_BUFFER_BIT = 0x4000, TRIANGLES = 4, DEPTH_TEST = 0x0B71;
        public const uint TEXTURE_2D = 0x0DE1, UNSIGNED_SHORT = 0x1403, FLOAT = 0x1406, RGBA = 0x1908;
        public const uint LINEAR = 0x2601, LINEAR_MIPMAP_LINEAR = 0x2703, TEXTURE_MAG_FILTER = 0x2800, TEXTURE_MIN_FILTER = 0x2801;
        public const uint TEXTURE_WRAP_S = 0x2802, TEXTURE_WRAP_T = 0x2803, CLAMP_TO_EDGE = 0x812F, TEXTURE0 = 0x84C0;
        public const uint RGBA16F = 0x881A, DEPTH_COMPONENT24 = 0x81A6, ARRAY_BUFFER = 0x8892, ELEMENT_ARRAY_BUFFER = 0x8893;
        public const uint STATIC_DRAW = 0x88E4, STREAM_DRAW = 0x88E0, FRAGMENT_SHADER = 0x8B30, VERTEX_SHADER = 0x8B31;
        public const uint COMPILE_STATUS = 0x8B81, LINK_STATUS = 0x8B82, INFO_LOG_LENGTH = 0x8B84;
        public const uint FRAMEBUFFER = 0x8D40, RENDERBUFFER = 0x8D41, COLOR_ATTACHMENT0 = 0x8CE0, DEPTH_ATTACHMENT = 0x8D00;

        /// <summary>
        /// Exports of opengl32.dll itself, callable without Load.
        /// </summary>
        [DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int w, int h);
        [DllImport("opengl32.dll")] public static extern void glClearColor(float r, float g, float b, float a);
        [DllImport("opengl32.dll")] public static extern void glClear(uint mask);
        [DllImport("opengl32.dll")] public static extern void glEnable(uint cap);
        [DllImport("opengl32.dll")] public static extern void glDisable(uint cap);
        [DllImport("opengl32.dll")] public static extern void glDrawArrays(uint mode, int first, int count);
        [DllImport("opengl32.dll")] public static extern void glGenTextures(int n, out uint tex);
        [DllImport("opengl32.dll")] public static extern void glDeleteTextures(int n, ref uint tex);
        [DllImport("opengl32.dll")] public static extern void glBindTexture(uint target, uint tex);
        [DllImport("opengl32.dll")] public static extern void glTexParameteri(uint target, uint name, uint value);
        [DllImport("opengl32.dll")] public static extern void glTexImage2D(uint target, int level, uint internalFormat, int w, int h, int border, uint format, uint type, IntPtr data);

        /// <summary>
        /// Each delegate type matches one C signature, and several functions with the same shape
        /// share a type.
        /// </summary>
        public delegate void U(uint a);
        public delegate void UU(uint a, uint b);
        public delegate uint MakeShader(uint type);
        public delegate uint MakeProgram();
        /// <summary>
        /// With n = 1 the single generated name is written to the out parameter; Del takes one name
        /// by reference in the same way.
        /// </summary>
        public delegate void Gen(int n, out uint name);
        public delegate void Del(int n, ref uint name);
        public delegate void Source(uint shader, int n, string[] src, int[] len);
        public delegate void GetIv(uint obj, uint name, out int value);
        public delegate void GetLog(uint obj, int size, out int len, StringBuilder log);
        public delegate int Location(uint program, string name);
        public delegate void I1(int loc, int v);
        public delegate void F1(int loc, float x);
        public delegate void F2(int loc, float x, float y);
        public delegate void F3(int loc, float x, float y, float z);
        /// <summary>
        /// The transpose flag is a one-byte GLboolean, 0 or 1.
        /// </summary>
        public delegate void Matrix(int loc, int n, byte transpose, float[] m);
        /// <summary>
        /// The size is an IntPtr so that it has the pointer width of GLsizeiptr.
        /// </summary>
        public delegate void Data(uint target, IntPtr size, IntPtr data, uint usage);
        public delegate void AttribPointer(uint index, int size, uint type, byte normalized, int stride, IntPtr offset);
        public delegate void DrawInstanced(uint mode, int count, uint type, IntPtr indices, int instances);
        public delegate void FramebufferTexture(uint target, uint attachment, uint texTarget, uint tex, int level);
        public delegate void FramebufferRenderbuffer(uint target, uint attachment, uint rbTarget, uint rb);
        public delegate void Storage(uint target, uint format, int w, int h);

        /// <summary>
        /// Load looks these up by field name, so each name must be the exact GL entry point.
        /// </summary>
        public static MakeShader glCreateShader;
        public static Source glShaderSource;
        public static U glCompileShader, glLinkProgram, glDeleteShader, glUseProgram, glBindVertexArray;
        public static U glEnableVertexAttribArray, glActiveTexture, glGenerateMipmap;
        public static GetIv glGetShaderiv, glGetProgramiv;
        public static GetLog glGetShaderInfoLog, glGetProgramInfoLog;
        public static MakeProgram glCreateProgram;
        public static UU glAttachShader, glBindBuffer, glVertexAttribDivisor, glBindFramebuffer, glBindRenderbuffer;
        public static Location glGetUniformLocation;
        public static I1 glUniform1i;
        public static F1 glUniform1f;
        public static F2 glUniform2f;
        public static F3 glUniform3f;
        public static Matrix glUniformMatrix4fv;
        public static Gen glGenVertexArrays, glGenBuffers, glGenFramebuffers, glGenRenderbuffers;
        public static Del glDeleteFramebuffers, glDeleteRenderbuffers;
        public static Data glBufferData;
        public static AttribPointer glVertexAttribPointer;
        public static DrawInstanced glDrawElementsInstanced;
        public static FramebufferTexture glFramebufferTexture2D;
        public static FramebufferRenderbuffer glFramebufferRenderbuffer;
        public static Storage glRenderbufferStorage;

        /// <summary>Binds every delegate field above by its own name; the context must be current.</summary>
        public static void Load()
        {
            // The constants are public static as well, which is why the next line skips fields
            // that are not delegates.
            foreach (FieldInfo f in typeof(Gl).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                IntPtr p = Win.wglGetProcAddress(f.Name);
                // The first missing entry point stops the load with its name in the message.
                // Fields bound before it stay bound.
                if (p == IntPtr.Zero) throw new NotSupportedException("OpenGL 3.3 is needed; " + f.Name + " is missing");
                // Wraps the native pointer in a delegate of the field's own type.
                f.SetValue(null, Marshal.GetDelegateForFunctionPointer(p, f.FieldType));
            }
        }

        /// <summary>Uploads a whole array, pinned while GL copies it.</summary>
        public static void Buffer(uint target, Array data, int bytes, uint usage)
        {
            // Pinning stops the garbage collector moving the array while native code reads it. The
            // handle is freed in finally even if the call throws. The caller passes the byte
            // count, so ten floats give 40.
            GCHandle h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { glBufferData(target, new IntPtr(bytes), h.AddrOfPinnedObject(), usage); }
            finally { h.Free(); }
        }
    }
}
