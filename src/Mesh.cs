/*
 * Plain holder for three buffer handles, a vertex count and a float.
 */
namespace DinoSaver
{
    internal class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
