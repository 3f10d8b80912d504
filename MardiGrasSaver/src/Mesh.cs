namespace MardiGrasSaver {
    // GPU buffers of one item shape.
    class Mesh {
        /// <summary>
        /// Handles of the vertex array, vertex buffer and index buffer.
        /// </summary>
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
