/*
 * Decodes meshes whose data the CPU cannot read, by copying their vertex and index buffers back
 * from the GPU with AsyncGPUReadback. Callers keep calling Poll with the same mesh: the first call
 * queues both readbacks, later calls return Pending until both finish, and then Decode turns the
 * raw bytes into a SliceSource. The result, or the failure, is cached per mesh in one static
 * dictionary, so each mesh is read at most once until Clear empties the cache.
 */
using System;
using System.Collections.Generic;
using PortalGun.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun.Game.Portals
{
    /// <summary>
    /// Reads a mesh that is not CPU-readable back from the GPU for the straddle-copy clipper. A read
    /// is started on the first Poll and stays Pending until the buffers arrive; the result (or the
    /// failure) is kept per mesh until Clear.
    /// </summary>
    internal static class MeshGpuReader
    {
        public enum Status { Pending, Ready, Failed }

        /// <summary>
        /// Holds the two readback requests for one mesh, and the decoded result once both have
        /// finished.
        /// </summary>
        private sealed class Read
        {
            public AsyncGPUReadbackRequest Vertices, Indices;
            public Status Status = Status.Pending;
            public SliceSource Src;
        }

        /// <summary>
        /// Keyed by Mesh reference; failed entries stay here too, so a failed mesh is not retried
        /// until Clear.
        /// </summary>
        private static readonly Dictionary<Mesh, Read> Reads = new Dictionary<Mesh, Read>();

        public static Status Poll(Mesh mesh, out SliceSource src)
        {
            src = null;
            if (!Reads.TryGetValue(mesh, out Read r))
            {
                r = new Read();
                // The entry is stored before the try, so an exception still leaves a Failed entry
                // and later polls do not start a new read.
                Reads[mesh] = r;
                try
                {
                    // The Raw flag is ORed in, so the buffer targets the mesh already had are
                    // kept.
                    mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                    mesh.indexBufferTarget |= GraphicsBuffer.Target.Raw;
                    using (GraphicsBuffer vb = mesh.GetVertexBuffer(0)) r.Vertices = AsyncGPUReadback.Request(vb);
                    using (GraphicsBuffer ib = mesh.GetIndexBuffer()) r.Indices = AsyncGPUReadback.Request(ib);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogInfo("Prop copy: GPU read of mesh " + mesh.name + " failed (" + e.Message + ")");
                    r.Status = Status.Failed;
                }
            }
            // Only a Pending read can change state; once it is Ready or Failed, later polls just
            // return the stored result.
            if (r.Status == Status.Pending && r.Vertices.done && r.Indices.done)
            {
                // An error in either buffer, or a null from Decode, ends as Failed.
                r.Src = r.Vertices.hasError || r.Indices.hasError ? null
                    : Decode(mesh, r.Vertices.GetData<byte>().ToArray(), r.Indices.GetData<byte>().ToArray());
                r.Status = r.Src != null ? Status.Ready : Status.Failed;
            }
            src = r.Src;
            return r.Status;
        }

        public static void Clear() => Reads.Clear();

        // Positions, normals, tangents and UV0 from stream 0 (32-bit floats only), and the triangle lists.
        private static SliceSource Decode(Mesh mesh, byte[] vb, byte[] ib)
        {
            int n = mesh.vertexCount;
            // The stride is the number of bytes per vertex in stream 0, where all the attributes
            // read below are interleaved.
            int stride = mesh.GetVertexBufferStride(0);
            var s = new SliceSource();
            foreach (VertexAttributeDescriptor a in mesh.GetVertexAttributes())
            {
                if (a.stream != 0) continue;
                // A position that is not Float32 fails the whole decode, while other non-float
                // attributes are only skipped; half-precision UVs, for example, leave Uv0 null.
                if (a.format != VertexAttributeFormat.Float32) { if (a.attribute == VertexAttribute.Position) return null; continue; }
                int off = mesh.GetVertexAttributeOffset(a.attribute);
                // Reads float component c of vertex v; for example, with stride 48 and offset 12,
                // vertex 2 component 1 starts at byte 2*48+12+4 = 112.
                float F(int v, int c) => BitConverter.ToSingle(vb, v * stride + off + c * 4);
                switch (a.attribute)
                {
                    case VertexAttribute.Position:
                        s.Positions = new System.Numerics.Vector3[n];
                        for (int v = 0; v < n; v++) s.Positions[v] = new System.Numerics.Vector3(F(v, 0), F(v, 1), F(v, 2));
                        break;
                    case VertexAttribute.Normal:
                        s.Normals = new System.Numerics.Vector3[n];
                        for (int v = 0; v < n; v++) s.Normals[v] = new System.Numerics.Vector3(F(v, 0), F(v, 1), F(v, 2));
                        break;
                    case VertexAttribute.Tangent:
                        s.Tangents = new System.Numerics.Vector4[n];
                        for (int v = 0; v < n; v++) s.Tangents[v] = new System.Numerics.Vector4(F(v, 0), F(v, 1), F(v, 2), F(v, 3));
                        break;
                    // UV0 is taken only when it has at least two components.
                    case VertexAttribute.TexCoord0 when a.dimension >= 2:
                        s.Uv0 = new System.Numerics.Vector2[n];
                        for (int v = 0; v < n; v++) s.Uv0[v] = new System.Numerics.Vector2(F(v, 0), F(v, 1));
                        break;
                }
            }
            if (s.Positions == null) return null;
            bool wide = mesh.indexFormat == IndexFormat.UInt32;
            s.Submeshes = new int[mesh.subMeshCount][];
            for (int m = 0; m < mesh.subMeshCount; m++)
            {
                SubMeshDescriptor d = mesh.GetSubMesh(m);
                // Any submesh that is not a triangle list fails the whole mesh.
                if (d.topology != MeshTopology.Triangles) return null;
                var tris = new int[d.indexCount];
                for (int i = 0; i < d.indexCount; i++)
                {
                    int at = d.indexStart + i;
                    // The index width is 4 bytes for UInt32 and 2 otherwise. For example, with
                    // indexStart 6 and i 1 on 16-bit indices, bytes 14 and 15 are read. baseVertex
                    // is added so the stored indices are absolute vertex numbers.
                    tris[i] = d.baseVertex + (wide ? BitConverter.ToInt32(ib, at * 4) : BitConverter.ToUInt16(ib, at * 2));
                }
                s.Submeshes[m] = tris;
            }
            return s;
        }
    }
}
