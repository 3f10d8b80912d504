namespace MardiGrasSaver {
    // GPU buffers of one item shape.
    class Mesh {
        /// <summary>
        /// Handles of the vertex array, vertex buffer and instance buffer.
        /// </summary>
        public uint Vao, Vbo, InstanceVbo;
        public int Verts;
        public float Norm;
    }
}
