using System;

namespace HarvestSaver
{
    /// <summary>
    /// Buffer handles and vertex count for one figure mesh.
    /// </summary>
    internal class Mesh
    {
        /// <summary>
        /// OpenGL buffer names for this figure's vertex array, vertices and indices.
        /// </summary>
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;

    }

}
