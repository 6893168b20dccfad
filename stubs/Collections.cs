// Stand-in for the engine's native containers (Unity.Collections), its job types (Unity.Jobs) and
// its compiler attributes (Unity.Burst): the containers that the project uses, over managed
// storage, and jobs that run at once when scheduled. Leaves out native memory, allocators beyond
// their names, safety checks, worker threads and the Burst compiler itself.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class BurstCompileAttribute : Attribute
    {
    }
}

namespace Unity.Burst.Intrinsics
{
    public struct v128
    {
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
    }

    public interface IJob
    {
        void Execute();
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJob
        {
            // Runs Execute at once on the calling thread and hands back the given handle. The real
            // Schedule queues the job for worker threads and returns a new handle for it.
            job.Execute();
            return dependsOn;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
        Persistent
    }

    public enum NativeArrayOptions
    {
        ClearMemory
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute
    {
    }

    public struct NativeArray<T> : IDisposable
    {
        internal T[] m_Array;

        public NativeArray(int length, Allocator allocator)
        {
            m_Array = new T[length];
        }

        internal NativeArray(T[] array)
        {
            m_Array = array;
        }

        public int Length => m_Array.Length;

        public T this[int index]
        {
            get => m_Array[index];
            set => m_Array[index] = value;
        }

        public void Dispose() => m_Array = null;
    }

    public struct NativeList<T> : IDisposable
    {
        private List<T> m_List;

        public NativeList(Allocator allocator)
        {
            m_List = new List<T>();
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_List = new List<T>(initialCapacity);
        }

        public int Length => m_List.Count;
        public bool IsCreated => m_List != null;

        public T this[int index]
        {
            get => m_List[index];
            set => m_List[index] = value;
        }

        public void Add(in T value) => m_List.Add(value);
        public void AddRange(NativeArray<T> array) => m_List.AddRange(array.m_Array);
        public void Clear() => m_List.Clear();

        public void Resize(int length, NativeArrayOptions options)
        {
            if (length < m_List.Count)
                m_List.RemoveRange(length, m_List.Count - length);
            while (m_List.Count < length)
                m_List.Add(default);
        }

        public void Dispose() => m_List = null;
    }

    public struct NativeKeyValueArrays<TKey, TValue> : IDisposable
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;

        public void Dispose()
        {
            Keys.Dispose();
            Values.Dispose();
        }
    }

    public struct NativeHashMap<TKey, TValue> : IDisposable
    {
        private Dictionary<TKey, TValue> m_Map;

        public NativeHashMap(int initialCapacity, Allocator allocator)
        {
            m_Map = new Dictionary<TKey, TValue>(initialCapacity);
        }

        /// <summary>
        /// Throws when the key is already there.
        /// </summary>
        public void Add(TKey key, TValue item) => m_Map.Add(key, item);
        public bool TryGetValue(TKey key, out TValue item) => m_Map.TryGetValue(key, out item);
        public bool Remove(TKey key) => m_Map.Remove(key);

        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(Allocator allocator)
        {
            return new NativeKeyValueArrays<TKey, TValue>
            {
                Keys = new NativeArray<TKey>(new List<TKey>(m_Map.Keys).ToArray()),
                Values = new NativeArray<TValue>(new List<TValue>(m_Map.Values).ToArray())
            };
        }

        public void Dispose() => m_Map = null;
    }

    /// <summary>
    /// A list of at most seven elements held inside the struct, so a component can hold it.
    /// </summary>
    public struct FixedList32Bytes<T> where T : unmanaged
    {
        /// <summary>
        /// Holds seven elements whatever the size of T. The real FixedList32Bytes fits as many as
        /// its 32 bytes hold after the length, so its capacity shrinks as T grows.
        /// </summary>
        [InlineArray(7)]
        private struct Elements
        {
            private T m_Element;
        }

        private int m_Length;
        private Elements m_Elements;

        public int Length => m_Length;

        public T this[int index]
        {
            get => m_Elements[index < m_Length ? index : throw new IndexOutOfRangeException()];
            set => m_Elements[index < m_Length ? index : throw new IndexOutOfRangeException()] = value;
        }

        public void Add(in T item) => m_Elements[m_Length++] = item;
    }

    /// <summary>
    /// Items written per for-each index and read back in the same order.
    /// </summary>
    public struct NativeStream : IDisposable
    {
        private List<object>[] m_Lists;

        public NativeStream(int foreachCount, Allocator allocator)
        {
            m_Lists = new List<object>[foreachCount];
            for (int i = 0; i < foreachCount; i++)
                m_Lists[i] = new List<object>();
        }

        public Writer AsWriter() => new Writer { m_Lists = m_Lists, m_Cursor = new int[1] };
        public Reader AsReader() => new Reader { m_Lists = m_Lists, m_Cursor = new int[2] };
        public void Dispose() => m_Lists = null;

        public Jobs.JobHandle Dispose(Jobs.JobHandle inputDeps)
        {
            // Disposes at once and returns the given handle. The real overload schedules the
            // disposal to run after that handle's jobs.
            Dispose();
            return inputDeps;
        }

        public struct Writer
        {
            internal List<object>[] m_Lists;
            internal int[] m_Cursor;

            public void BeginForEachIndex(int foreachIndex) => m_Cursor[0] = foreachIndex;
            public void Write<T>(T value) => m_Lists[m_Cursor[0]].Add(value);

            public void EndForEachIndex()
            {
            }
        }

        public struct Reader
        {
            internal List<object>[] m_Lists;
            internal int[] m_Cursor;

            public int ForEachCount => m_Lists.Length;
            public int RemainingItemCount => m_Lists[m_Cursor[0]].Count - m_Cursor[1];

            public int BeginForEachIndex(int foreachIndex)
            {
                m_Cursor[0] = foreachIndex;
                m_Cursor[1] = 0;
                return m_Lists[foreachIndex].Count;
            }

            public T Read<T>() => (T)m_Lists[m_Cursor[0]][m_Cursor[1]++];

            public void EndForEachIndex()
            {
            }
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute
    {
    }
}
