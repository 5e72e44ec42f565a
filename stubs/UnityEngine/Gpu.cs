// Stand-in for Unity's GPU buffer API (UnityEngine.GraphicsBuffer, UnityEngine.Rendering.AsyncGPUReadback,
// Unity.Collections.NativeArray): a mesh's vertex and index buffers are packed from its arrays, and a readback
// completes at once with those bytes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Items;
        public NativeArray(T[] array, Allocator allocator) { m_Items = (T[])array.Clone(); }
        public T this[int index] { get => m_Items[index]; set => m_Items[index] = value; }
        public T[] ToArray() => m_Items == null ? new T[0] : (T[])m_Items.Clone();
        public void Dispose() { m_Items = null; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        internal byte[] m_Data;
        public Target target { get; }
        /// <summary>
        /// The stride argument is ignored and never stored here, whereas Unity's GraphicsBuffer
        /// records the stride and sizes the buffer as count times stride.
        /// </summary>
        internal GraphicsBuffer(Target target, byte[] data, int stride) { this.target = target; m_Data = data; }
        public void Release() { m_Data = null; }
        public void Dispose() => Release();
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] m_Data;
        public bool done => true;
        public bool hasError => m_Data == null;
        public void Update() { }
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            var bytes = m_Data ?? new byte[0];
            var arr = MemoryMarshal.Cast<byte, T>(bytes.AsSpan()).ToArray();
            return new Unity.Collections.NativeArray<T>(arr, Unity.Collections.Allocator.None);
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer buffer) => new AsyncGPUReadbackRequest { m_Data = buffer?.m_Data == null ? null : (byte[])buffer.m_Data.Clone() };
    }
}
