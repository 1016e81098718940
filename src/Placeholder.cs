using System;

namespace DinoSaver
{
    // PLACEHOLDER: the animals' models are art that this project does not hold yet. Until they
    // come, every kind is drawn with this one plain sphere, made in code in ObjVS's vertex layout
    // (0 position, 1 normal, 2 aux, 3 material), with aux and material 0.
    internal static class Placeholder
    {
        public static Mesh Sphere()
        {
            const int STACKS = 16, SLICES = 24, FLOATS = 10;
            var v = new float[(STACKS + 1) * (SLICES + 1) * FLOATS];
            var ix = new int[STACKS * SLICES * 6];
            int o = 0;
            for (int i = 0; i <= STACKS; i++)
                for (int j = 0; j <= SLICES; j++, o += FLOATS)
                {
                    double th = Math.PI * i / STACKS, ph = 2 * Math.PI * j / SLICES;
                    // On the unit sphere the normal is the position.
                    v[o] = v[o + 3] = (float)(Math.Sin(th) * Math.Cos(ph));
                    v[o + 1] = v[o + 4] = (float)Math.Cos(th);
                    v[o + 2] = v[o + 5] = (float)(Math.Sin(th) * Math.Sin(ph));
                }
            o = 0;
            for (int i = 0; i < STACKS; i++)
                for (int j = 0; j < SLICES; j++)
                {
                    int a = i * (SLICES + 1) + j, b = a + SLICES + 1;
                    ix[o++] = a; ix[o++] = b; ix[o++] = a + 1;
                    ix[o++] = a + 1; ix[o++] = b; ix[o++] = b + 1;
                }
            var m = new Mesh { Verts = ix.Length, Norm = 1f };   // radius 1
            GL.glGenVertexArrays(1, out m.Vao); GL.glBindVertexArray(m.Vao);
            GL.glGenBuffers(1, out m.Vbo); GL.glBindBuffer(GL.ARRAY_BUFFER, m.Vbo);
            GL.BufferData(GL.ARRAY_BUFFER, v, v.Length * 4, GL.STATIC_DRAW);
            GL.glGenBuffers(1, out m.Ibo); GL.glBindBuffer(GL.ELEMENT_ARRAY_BUFFER, m.Ibo);
            GL.BufferData(GL.ELEMENT_ARRAY_BUFFER, ix, ix.Length * 4, GL.STATIC_DRAW);
            int[] size = { 3, 3, 3, 1 };
            for (uint a = 0, off = 0; a < 4; off += (uint)size[a] * 4, a++)
            {
                GL.glEnableVertexAttribArray(a);
                GL.glVertexAttribPointer(a, size[a], GL.FLOAT, false, FLOATS * 4, (nint)off);
            }
            return m;
        }
    }
}
