using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace HarvestSaver
{
    /// <summary>
    /// Draws Choreo's figures and the leaf-and-ember background into a linear HDR target, then
    /// grades it for the screen with the post pass. Needs a current OpenGL 3.3 context.
    /// </summary>
    internal class Renderer
    {
        /// <summary>Glow strength; the bloom weights themselves sum to 1.</summary>
        private const float BLOOM = 0.35f;
        private const float NEAR = 0.1f, FAR = 20f;
        /// <summary>Each kind's main material id in ObjFS, in Choreo's kind order.</summary>
        private static readonly int[] MATERIAL = { 0, 9, 18, 16, 19, 33, 38, 35, 25 };
        private readonly uint obj, bg, post, emptyVao, instances;
        private readonly Mesh[] meshes = new Mesh[Choreo.KINDS];
        private float[] inst = new float[0];
        internal uint Fbo;
        private uint hdr, depth;
        private int fw, fh;

        public Renderer()
        {
            Gl.Load();
            obj = Program(Shaders.ObjVS, Shaders.ObjFS);
            bg = Program(Shaders.BgVS, Shaders.BgFS);
            post = Program(Shaders.BgVS, Shaders.PostFS);
            // The full-screen triangle has no attributes, but core GL still wants a vertex array bound.
            Gl.glGenVertexArrays(1, out emptyVao);
            Gl.glGenBuffers(1, out instances);
            for (int k = 0; k < meshes.Length; k++) meshes[k] = Sphere(MATERIAL[k]);
        }

        /// <summary>Throws with the compiler's or linker's log, so a driver's complaint is not lost.</summary>
        internal static uint Program(string vs, string fs)
        {
            uint v = Compile(Gl.VERTEX_SHADER, vs), f = Compile(Gl.FRAGMENT_SHADER, fs), p = Gl.glCreateProgram();
            Gl.glAttachShader(p, v);
            Gl.glAttachShader(p, f);
            Gl.glLinkProgram(p);
            Gl.glDeleteShader(v);
            Gl.glDeleteShader(f);
            int ok;
            Gl.glGetProgramiv(p, Gl.LINK_STATUS, out ok);
            if (ok == 0) throw new InvalidOperationException("shader link failed: " + Log(p, Gl.glGetProgramiv, Gl.glGetProgramInfoLog));
            return p;
        }
        private static uint Compile(uint type, string src)
        {
            uint s = Gl.glCreateShader(type);
            Gl.glShaderSource(s, 1, new[] { src }, null);
            Gl.glCompileShader(s);
            int ok;
            Gl.glGetShaderiv(s, Gl.COMPILE_STATUS, out ok);
            if (ok == 0) throw new InvalidOperationException("shader compile failed: " + Log(s, Gl.glGetShaderiv, Gl.glGetShaderInfoLog));
            return s;
        }
        private static string Log(uint o, Gl.GetIv size, Gl.GetLog read)
        {
            int n;
            size(o, Gl.INFO_LOG_LENGTH, out n);
            var sb = new StringBuilder(n + 1);
            read(o, n + 1, out n, sb);
            return sb.ToString();
        }

        /// <summary>
        /// The figure models are art this program does not have, so each kind stands in as a
        /// low-poly sphere in its main material, with in_aux zero so gobble and wave leave it be.
        /// </summary>
        private Mesh Sphere(int material)
        {
            const int SL = 16, ST = 10;
            var v = new List<float>();
            var idx = new List<ushort>();
            for (int i = 0; i <= ST; i++)
                for (int j = 0; j <= SL; j++)
                {
                    double th = Math.PI * i / ST, ph = 2 * Math.PI * j / SL;
                    var p = new V3((float)(Math.Sin(th) * Math.Cos(ph)), (float)Math.Cos(th), (float)(Math.Sin(th) * Math.Sin(ph)));
                    v.AddRange(new[] { p.X, p.Y, p.Z, p.X, p.Y, p.Z, 0, 0, 0, material });
                }
            for (int i = 0; i < ST; i++)
                for (int j = 0; j < SL; j++)
                {
                    int a = i * (SL + 1) + j, b = a + SL + 1;
                    // counter-clockwise seen from outside, so ObjFS's gl_FrontFacing holds there
                    idx.AddRange(new[] { (ushort)a, (ushort)(a + 1), (ushort)b, (ushort)(a + 1), (ushort)(b + 1), (ushort)b });
                }
            // already of unit radius, so norm leaves it as it is
            var m = new Mesh { Verts = idx.Count, Norm = 1f };
            Gl.glGenVertexArrays(1, out m.Vao);
            Gl.glBindVertexArray(m.Vao);
            Gl.glGenBuffers(1, out m.Vbo);
            Gl.glBindBuffer(Gl.ARRAY_BUFFER, m.Vbo);
            Gl.Buffer(Gl.ARRAY_BUFFER, v.ToArray(), v.Count * 4, Gl.STATIC_DRAW);
            // in_pos 0, in_nrm 1, in_aux 2, in_mat 3
            for (uint a = 0; a < 4; a++)
            {
                Gl.glEnableVertexAttribArray(a);
                Gl.glVertexAttribPointer(a, a == 3 ? 1 : 3, Gl.FLOAT, 0, 40, new IntPtr(a * 12));
            }
            Gl.glGenBuffers(1, out m.Ibo);
            Gl.glBindBuffer(Gl.ELEMENT_ARRAY_BUFFER, m.Ibo);
            Gl.Buffer(Gl.ELEMENT_ARRAY_BUFFER, idx.ToArray(), idx.Count * 2, Gl.STATIC_DRAW);
            // i0..i3, the model matrix's columns, and i4, one per figure
            Gl.glBindBuffer(Gl.ARRAY_BUFFER, instances);
            for (uint a = 4; a <= 8; a++)
            {
                Gl.glEnableVertexAttribArray(a);
                Gl.glVertexAttribPointer(a, 4, Gl.FLOAT, 0, 80, new IntPtr((a - 4) * 16));
                Gl.glVertexAttribDivisor(a, 1);
            }
            Gl.glBindVertexArray(0);
            return m;
        }

        /// <summary>The HDR colour texture keeps a full mip chain, since the bloom reads down to
        /// level 6; it follows the window's size.</summary>
        private void Target(int w, int h)
        {
            if (w == fw && h == fh) return;
            if (Fbo != 0)
            {
                Gl.glDeleteFramebuffers(1, ref Fbo);
                Gl.glDeleteRenderbuffers(1, ref depth);
                Gl.glDeleteTextures(1, ref hdr);
            }
            fw = w; fh = h;
            Gl.glGenTextures(1, out hdr);
            Gl.glBindTexture(Gl.TEXTURE_2D, hdr);
            Gl.glTexImage2D(Gl.TEXTURE_2D, 0, Gl.RGBA16F, w, h, 0, Gl.RGBA, Gl.FLOAT, IntPtr.Zero);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_MIN_FILTER, Gl.LINEAR_MIPMAP_LINEAR);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_MAG_FILTER, Gl.LINEAR);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_WRAP_S, Gl.CLAMP_TO_EDGE);
            Gl.glTexParameteri(Gl.TEXTURE_2D, Gl.TEXTURE_WRAP_T, Gl.CLAMP_TO_EDGE);
            Gl.glGenerateMipmap(Gl.TEXTURE_2D);
            Gl.glGenRenderbuffers(1, out depth);
            Gl.glBindRenderbuffer(Gl.RENDERBUFFER, depth);
            Gl.glRenderbufferStorage(Gl.RENDERBUFFER, Gl.DEPTH_COMPONENT24, w, h);
            Gl.glGenFramebuffers(1, out Fbo);
            Gl.glBindFramebuffer(Gl.FRAMEBUFFER, Fbo);
            Gl.glFramebufferTexture2D(Gl.FRAMEBUFFER, Gl.COLOR_ATTACHMENT0, Gl.TEXTURE_2D, hdr, 0);
            Gl.glFramebufferRenderbuffer(Gl.FRAMEBUFFER, Gl.DEPTH_ATTACHMENT, Gl.RENDERBUFFER, depth);
        }

        private static int U(uint p, string name) { return Gl.glGetUniformLocation(p, name); }
        private static void Use(uint p, float t, float[] c)
        {
            Gl.glUseProgram(p);
            Gl.glUniform1f(U(p, "T"), t);
            Gl.glUniform3f(U(p, "c0"), c[0], c[1], c[2]);
            Gl.glUniform3f(U(p, "c1"), c[3], c[4], c[5]);
            Gl.glUniform3f(U(p, "c2"), c[6], c[7], c[8]);
        }

        /// <summary>
        /// One frame into the current window of w×h pixels. Each view is one screen's viewport,
        /// in GL's bottom-up pixels, and gets its own Aspect.
        /// </summary>
        public void Draw(Choreo ch, double t, int w, int h, Rectangle[] views)
        {
            Target(w, h);
            float T = (float)t;
            float[] c = ch.Palette(t);
            Gl.glBindFramebuffer(Gl.FRAMEBUFFER, Fbo);
            Gl.glViewport(0, 0, w, h);
            Gl.glClearColor(0, 0, 0, 1);
            Gl.glClear(Gl.COLOR_BUFFER_BIT | Gl.DEPTH_BUFFER_BIT);
            foreach (Rectangle v in views)
            {
                Gl.glViewport(v.X, v.Y, v.Width, v.Height);
                Gl.glDisable(Gl.DEPTH_TEST);
                Use(bg, T, c);
                Gl.glUniform2f(U(bg, "res"), v.Width, v.Height);
                Gl.glUniform2f(U(bg, "off"), v.X, v.Y);
                Gl.glBindVertexArray(emptyVao);
                Gl.glDrawArrays(Gl.TRIANGLES, 0, 3);

                ch.Aspect = (float)v.Width / v.Height;
                Pose[] poses;
                float swoop;
                int n = ch.Evaluate(t, out poses, out swoop);
                Gl.glEnable(Gl.DEPTH_TEST);
                Use(obj, T, c);
                Gl.glUniformMatrix4fv(U(obj, "view"), 1, 0, View(swoop));
                Gl.glUniformMatrix4fv(U(obj, "proj"), 1, 0, Proj(ch.Aspect));
                Gl.glUniform1f(U(obj, "kick"), Choreo.Beat(T));
                Gl.glUniform1f(U(obj, "camD"), Choreo.CAM_D);
                if (inst.Length < n * 20) inst = new float[n * 20];
                for (int k = 0; k < Choreo.KINDS; k++)
                {
                    int m = 0;
                    for (int i = 0; i < n; i++)
                        if (ch.Kind[i] == k) Instance(m++, i, poses[i], poses[i].S * ch.KindSize(k));
                    if (m == 0) continue;
                    Gl.glBindBuffer(Gl.ARRAY_BUFFER, instances);
                    Gl.Buffer(Gl.ARRAY_BUFFER, inst, m * 80, Gl.STREAM_DRAW);
                    Gl.glUniform1i(U(obj, "kind"), k);
                    Gl.glUniform1f(U(obj, "norm"), meshes[k].Norm);
                    Gl.glBindVertexArray(meshes[k].Vao);
                    Gl.glDrawElementsInstanced(Gl.TRIANGLES, meshes[k].Verts, Gl.UNSIGNED_SHORT, IntPtr.Zero, m);
                }
            }
            Gl.glBindTexture(Gl.TEXTURE_2D, hdr);
            Gl.glGenerateMipmap(Gl.TEXTURE_2D);

            Gl.glBindFramebuffer(Gl.FRAMEBUFFER, 0);
            Gl.glViewport(0, 0, w, h);
            Gl.glDisable(Gl.DEPTH_TEST);
            Gl.glUseProgram(post);
            Gl.glActiveTexture(Gl.TEXTURE0);
            Gl.glBindTexture(Gl.TEXTURE_2D, hdr);
            Gl.glUniform1i(U(post, "hdr"), 0);
            Gl.glUniform2f(U(post, "outRes"), w, h);
            Gl.glUniform1i(U(post, "sdr"), 1);
            Gl.glUniform1i(U(post, "flipY"), 0);
            Gl.glUniform1f(U(post, "bloomAmt"), BLOOM);
            Gl.glBindVertexArray(emptyVao);
            Gl.glDrawArrays(Gl.TRIANGLES, 0, 3);
        }

        /// <summary>Slot m of the instance data: the model matrix translate(P)·rotate(R)·scale(s)
        /// by columns, then hue, glow and the kind's animation amount.</summary>
        private void Instance(int m, int i, Pose p, float s)
        {
            V3 x = Choreo.Rot(p.R, new V3(s, 0, 0)), y = Choreo.Rot(p.R, new V3(0, s, 0)), z = Choreo.Rot(p.R, new V3(0, 0, s));
            // The golden ratio spreads hues evenly however many figures there are.
            float hue = (float)(i * 0.6180339887 % 1.0);
            float[] d = { x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, p.P.X, p.P.Y, p.P.Z, 1, hue, p.Glow, p.A, 0 };
            Array.Copy(d, 0, inst, m * 20, 20);
        }

        /// <summary>
        /// The camera sits CAM_D in front of the z = 0 plane, where Choreo lays figures out. The
        /// wind scene's swoop swings it up over the plane, leaning down to keep the centre in view.
        /// </summary>
        private static float[] View(float swoop)
        {
            float a = 0.5f * swoop, cs = (float)Math.Cos(a), sn = (float)Math.Sin(a);
            return new float[] { 1, 0, 0, 0, 0, cs, sn, 0, 0, -sn, cs, 0, 0, 0, -Choreo.CAM_D, 1 };
        }
        /// <summary>A vertical field of view of 2·atan(1/CAM_D) shows y from −1 to 1 on the plane.</summary>
        private static float[] Proj(float aspect)
        {
            float f = Choreo.CAM_D;
            return new float[] { f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (FAR + NEAR) / (NEAR - FAR), -1, 0, 0, 2 * FAR * NEAR / (NEAR - FAR), 0 };
        }
    }
}
