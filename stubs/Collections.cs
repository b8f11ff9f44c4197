// Stand-in for the engine's native collections package (Unity.Collections).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Data;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_Data = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Data = (T[])array.Clone(); }
        public int Length => m_Data?.Length ?? 0;
        public bool IsCreated => m_Data != null;
        public T this[int index] { get => m_Data[index]; set => m_Data[index] = value; }
        public T[] ToArray() => (T[])m_Data.Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, m_Data, Math.Min(array.Length, m_Data.Length));
        public void CopyTo(T[] array) => Array.Copy(m_Data, array, Math.Min(array.Length, m_Data.Length));
        public void Dispose() { m_Data = null; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Data ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
