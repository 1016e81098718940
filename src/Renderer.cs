using System;
using System.Drawing;
using System.Text;

namespace DinoSaver
{
    /// <summary>
    /// Draws each frame: per viewport the sky and the herd into a linear HDR target, then the post
    /// pass (bloom and the SDR grade) to the window.
    /// </summary>
    internal class Renderer
    {
        const int INST = 20;          // floats per instance: the model matrix, then hue, Glow, A, Tint
        const float BLOOM = 0.2f;
        readonly Choreo choreo;
        readonly Mesh mesh;
        readonly uint obj, sky, post, empty, inst, fbo, tex, depth;
        int tw, th;
        float[] buf = new float[INST];

        public Renderer(Settings st)
        {
            choreo = new Choreo(1f, st);
            obj = Link(Shaders.ObjVS, Shaders.ObjFS);
            sky = Link(Shaders.BgVS, Shaders.BgFS);
            post = Link(Shaders.BgVS, Shaders.PostFS);
            GL.glGenVertexArrays(1, out empty);
            mesh = Placeholder.Sphere();
            // Instance attributes 4 to 7 are the model matrix's columns, 8 the packed extras.
            GL.glGenBuffers(1, out inst);
            GL.glBindVertexArray(mesh.Vao); GL.glBindBuffer(GL.ARRAY_BUFFER, inst);
            for (uint a = 4; a <= 8; a++)
            {
                GL.glEnableVertexAttribArray(a);
                GL.glVertexAttribPointer(a, 4, GL.FLOAT, false, INST * 4, (nint)((a - 4) * 16));
                GL.glVertexAttribDivisor(a, 1);
            }
            GL.glGenFramebuffers(1, out fbo); GL.glGenTextures(1, out tex); GL.glGenRenderbuffers(1, out depth);
        }

        static uint Link(string vs, string fs)
        {
            uint p = GL.glCreateProgram();
            GL.glAttachShader(p, Compile(GL.VERTEX_SHADER, vs));
            GL.glAttachShader(p, Compile(GL.FRAGMENT_SHADER, fs));
            GL.glLinkProgram(p);
            GL.glGetProgramiv(p, GL.LINK_STATUS, out int ok);
            if (ok == 0) throw new InvalidOperationException("shader link failed: " + Log(GL.glGetProgramInfoLog, p));
            return p;
        }
        static uint Compile(uint type, string src)
        {
            uint s = GL.glCreateShader(type);
            GL.glShaderSource(s, 1, new[] { src }, null);
            GL.glCompileShader(s);
            GL.glGetShaderiv(s, GL.COMPILE_STATUS, out int ok);
            if (ok == 0) throw new InvalidOperationException("shader compile failed: " + Log(GL.glGetShaderInfoLog, s));
            return s;
        }
        static string Log(GL.InfoLog get, uint id)
        {
            var sb = new StringBuilder(8192);
            get(id, sb.Capacity, out _, sb);
            return sb.ToString();
        }

        static int L(uint p, string name) { return GL.glGetUniformLocation(p, name); }
        static void Colours(uint p, float[] c)
        {
            for (int i = 0; i < 3; i++) GL.glUniform3f(L(p, "c" + i), c[3 * i], c[3 * i + 1], c[3 * i + 2]);
        }

        /// <summary>
        /// The RGBA16F target with its full mip chain (the post pass reads levels up to 6) and a
        /// depth buffer, made anew when the window's size changes.
        /// </summary>
        void Target(int w, int h)
        {
            if (w == tw && h == th) return;
            tw = w; th = h;
            GL.glBindTexture(GL.TEXTURE_2D, tex);
            GL.glTexImage2D(GL.TEXTURE_2D, 0, (int)GL.RGBA16F, w, h, 0, GL.RGBA, GL.FLOAT, 0);
            GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MIN_FILTER, (int)GL.LINEAR_MIPMAP_LINEAR);
            GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_MAG_FILTER, (int)GL.LINEAR);
            GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_S, (int)GL.CLAMP_TO_EDGE);
            GL.glTexParameteri(GL.TEXTURE_2D, GL.TEXTURE_WRAP_T, (int)GL.CLAMP_TO_EDGE);
            GL.glGenerateMipmap(GL.TEXTURE_2D);
            GL.glBindRenderbuffer(GL.RENDERBUFFER, depth);
            GL.glRenderbufferStorage(GL.RENDERBUFFER, GL.DEPTH_COMPONENT24, w, h);
            GL.glBindFramebuffer(GL.FRAMEBUFFER, fbo);
            GL.glFramebufferTexture2D(GL.FRAMEBUFFER, GL.COLOR_ATTACHMENT0, GL.TEXTURE_2D, tex, 0);
            GL.glFramebufferRenderbuffer(GL.FRAMEBUFFER, GL.DEPTH_ATTACHMENT, GL.RENDERBUFFER, depth);
        }

        /// <summary>
        /// One frame at t seconds into a w x h window; views are in window pixels, y from the
        /// bottom as GL counts.
        /// </summary>
        public void Frame(float t, int w, int h, Rectangle[] views)
        {
            Target(w, h);
            GL.glBindFramebuffer(GL.FRAMEBUFFER, fbo);
            GL.glViewport(0, 0, w, h);
            GL.glClear(GL.COLOR_BUFFER_BIT | GL.DEPTH_BUFFER_BIT);
            foreach (Rectangle v in views) Scene(t, v);

            GL.glBindTexture(GL.TEXTURE_2D, tex);
            GL.glGenerateMipmap(GL.TEXTURE_2D);
            GL.glBindFramebuffer(GL.FRAMEBUFFER, 0);
            GL.glViewport(0, 0, w, h);
            GL.glDisable(GL.DEPTH_TEST);
            GL.glUseProgram(post);
            GL.glUniform1i(L(post, "hdr"), 0);
            GL.glUniform2f(L(post, "outRes"), w, h);
            GL.glUniform1i(L(post, "sdr"), 1);   // a WGL window's framebuffer is SDR
            GL.glUniform1i(L(post, "flipY"), 0);
            GL.glUniform1f(L(post, "bloomAmt"), BLOOM);
            GL.glBindVertexArray(empty);
            GL.glDrawArrays(GL.TRIANGLES, 0, 3);
        }

        void Scene(float t, Rectangle v)
        {
            GL.glViewport(v.X, v.Y, v.Width, v.Height);
            choreo.Aspect = v.Width / (float)v.Height;
            int n = choreo.Evaluate(t, out Pose[] poses, out float swoop);
            float[] pal = choreo.Palette(t);

            GL.glDisable(GL.DEPTH_TEST);
            GL.glUseProgram(sky);
            GL.glUniform2f(L(sky, "res"), v.Width, v.Height);
            GL.glUniform2f(L(sky, "off"), v.X, v.Y);
            GL.glUniform1f(L(sky, "T"), t);
            Colours(sky, pal);
            GL.glBindVertexArray(empty);
            GL.glDrawArrays(GL.TRIANGLES, 0, 3);

            GL.glEnable(GL.DEPTH_TEST);   // no culling: the shader shades back faces
            GL.glUseProgram(obj);
            GL.glUniformMatrix4fv(L(obj, "view"), 1, false, View(swoop));
            GL.glUniformMatrix4fv(L(obj, "proj"), 1, false, Proj(choreo.Aspect));
            GL.glUniform1f(L(obj, "norm"), mesh.Norm);
            GL.glUniform1f(L(obj, "T"), t);
            GL.glUniform1f(L(obj, "kick"), Choreo.Beat(t));
            GL.glUniform1f(L(obj, "camD"), Choreo.CAM_D);
            Colours(obj, pal);
            GL.glBindVertexArray(mesh.Vao);
            GL.glBindBuffer(GL.ARRAY_BUFFER, inst);
            if (buf.Length < n * INST) buf = new float[n * INST];
            for (int k = 0; k < Choreo.KINDS; k++)
            {
                int m = 0;
                for (int i = 0; i < n; i++)
                {
                    if (choreo.Kind[i] != k) continue;
                    int o = m++ * INST;
                    Model(poses[i], choreo.KindSize(k), buf, o);
                    buf[o + 16] = Choreo.Hue(i); buf[o + 17] = poses[i].Glow;
                    buf[o + 18] = poses[i].A; buf[o + 19] = poses[i].Tint;
                }
                if (m == 0) continue;
                GL.BufferData(GL.ARRAY_BUFFER, buf, m * INST * 4, GL.STREAM_DRAW);
                GL.glUniform1i(L(obj, "kind"), k);
                GL.glDrawElementsInstanced(GL.TRIANGLES, mesh.Verts, GL.UNSIGNED_INT, 0, m);
            }
        }

        /// <summary>
        /// Column-major T(P) * R(Q) * scale(S * size), written at m[o..o+16).
        /// </summary>
        public static void Model(Pose p, float size, float[] m, int o)
        {
            float s = p.S * size;
            V3[] col = { Choreo.Rot(p.R, new V3(s, 0, 0)), Choreo.Rot(p.R, new V3(0, s, 0)), Choreo.Rot(p.R, new V3(0, 0, s)), p.P };
            for (int c = 0; c < 4; c++)
            {
                m[o + 4 * c] = col[c].X; m[o + 4 * c + 1] = col[c].Y; m[o + 4 * c + 2] = col[c].Z;
                m[o + 4 * c + 3] = c == 3 ? 1f : 0f;
            }
        }

        /// <summary>
        /// The camera sits CAM_D along +z looking at the origin, y up; the quilt's swoop tilts it
        /// towards the floor and dollies it in a little.
        /// </summary>
        static float[] View(float swoop)
        {
            float a = -0.35f * swoop, d = Choreo.CAM_D * (1f - 0.12f * swoop);
            float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            return new[] { 1f, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, -d, 1 };
        }

        /// <summary>
        /// Vertical half-angle atan(1 / CAM_D): the plane z = 0 spans y -1..1 and x -aspect..aspect.
        /// </summary>
        static float[] Proj(float aspect)
        {
            const float N = 0.1f, F = 20f, f = Choreo.CAM_D;
            return new[] { f / aspect, 0, 0, 0, 0, f, 0, 0, 0, 0, (F + N) / (N - F), -1, 0, 0, 2 * F * N / (N - F), 0 };
        }
    }
}
