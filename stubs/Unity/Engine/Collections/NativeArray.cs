// Stand-in for Unity.Collections.NativeArray<T>, Allocator and NativeArrayOptions (a managed array).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] items;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { items = (T[])array.Clone(); }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>
        /// Both copies move only the shorter of the two lengths here, where Unity throws
        /// ArgumentException when the lengths differ.
        /// </summary>
        public void CopyFrom(T[] array) => Array.Copy(array, items, Math.Min(array.Length, items.Length));
        public void CopyTo(T[] array) => Array.Copy(items, array, Math.Min(array.Length, items.Length));
        public void Dispose() { items = null; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
