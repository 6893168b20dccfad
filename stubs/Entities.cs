// Stand-in for the engine's entity-component API (Unity.Entities): a world with its systems placed
// in groups and ordered by their attributes, a baking pass, entities with struct, managed, buffer,
// tag, enableable and cleanup components, prefabs and linked entity groups, queries, singletons,
// lookups, command buffers, blobs, and IJobEntity jobs matched from their Execute parameters and run
// at once. Leaves out chunks and archetypes as storage (every entity is its own chunk), Burst, job
// threads and dependencies, safety checks, change filters, the editor and baking from authoring
// GameObjects: the host builds the baked entities itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public interface IComponentData
    {
    }

    public interface IBufferElementData
    {
    }

    public interface IEnableableComponent
    {
    }

    /// <summary>
    /// Stays on a destroyed entity until removed; an entity is gone once none is left.
    /// </summary>
    public interface ICleanupComponentData : IComponentData
    {
    }

    public interface ISystem
    {
    }

    public interface IJobEntity
    {
    }

    public interface IJobEntityChunkBeginEnd
    {
        bool OnChunkBegin(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask);
        void OnChunkEnd(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask, bool chunkWasExecuted);
    }

    public struct ArchetypeChunk
    {
    }

    public struct Prefab : IComponentData
    {
    }

    public struct Disabled : IComponentData
    {
    }

    /// <summary>
    /// Every entity counts as having it, unless it holds it disabled.
    /// </summary>
    public struct Simulate : IComponentData
    {
    }

    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;
    }

    public struct TimeData
    {
        public double ElapsedTime;
        public float DeltaTime;
    }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;
        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity other && this == other;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    [Flags]
    public enum EntityQueryOptions
    {
        IncludePrefab = 1,
        IncludeDisabledEntities = 2
    }

    [Flags]
    public enum WorldSystemFilterFlags
    {
        LocalSimulation = 1,
        ClientSimulation = 4,
        BakingSystem = 8
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class WorldSystemFilterAttribute : Attribute
    {
        public readonly WorldSystemFilterFlags FilterFlags;

        public WorldSystemFilterAttribute(WorldSystemFilterFlags flags)
        {
            FilterFlags = flags;
        }
    }

    /// <summary>
    /// Offers OrderFirst but no OrderLast, which the real attribute also has.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class UpdateInGroupAttribute : Attribute
    {
        public readonly Type GroupType;
        public bool OrderFirst;

        public UpdateInGroupAttribute(Type groupType)
        {
            GroupType = groupType;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateBeforeAttribute : Attribute
    {
        public readonly Type SystemType;

        public UpdateBeforeAttribute(Type systemType)
        {
            SystemType = systemType;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class UpdateAfterAttribute : Attribute
    {
        public readonly Type SystemType;

        public UpdateAfterAttribute(Type systemType)
        {
            SystemType = systemType;
        }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithAllAttribute : Attribute
    {
        public readonly Type[] Types;

        public WithAllAttribute(params Type[] types)
        {
            Types = types;
        }
    }

    [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
    public sealed class WithNoneAttribute : Attribute
    {
        public readonly Type[] Types;

        public WithNoneAttribute(params Type[] types)
        {
            Types = types;
        }
    }

    /// <summary>
    /// Groups update their systems in order; the root is SimulationSystemGroup.
    /// </summary>
    public abstract class ComponentSystemGroup
    {
    }

    public class SimulationSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// Runs once per world update, with the world's delta time.
    /// </summary>
    public class FixedStepSimulationSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// One component value, buffer or managed object on an entity.
    /// </summary>
    internal abstract class Store
    {
        public abstract Store Copy();
        public abstract void Remap(Func<object, object> remap);
    }

    internal sealed class Store<T> : Store
    {
        public T Value;

        public override Store Copy() => new Store<T> { Value = Value };
        public override void Remap(Func<object, object> remap) => Value = (T)remap(Value);
    }

    internal sealed class BufferStore<T> : Store
    {
        public readonly List<T> Items = new List<T>();

        public override Store Copy()
        {
            BufferStore<T> copy = new BufferStore<T>();
            copy.Items.AddRange(Items);
            return copy;
        }

        public override void Remap(Func<object, object> remap)
        {
            for (int i = 0; i < Items.Count; i++)
                Items[i] = (T)remap(Items[i]);
        }
    }

    internal sealed class EntityData
    {
        public readonly Dictionary<Type, Store> Components = new Dictionary<Type, Store>();
        public readonly HashSet<Type> DisabledComponents = new HashSet<Type>();
        public bool Destroyed;

        public bool HasEnabled(Type type) => Components.ContainsKey(type) && !DisabledComponents.Contains(type);
    }

    public sealed class EntityManager
    {
        internal readonly Dictionary<Entity, EntityData> m_Entities = new Dictionary<Entity, EntityData>();
        private int m_NextIndex = 1;

        internal static bool IsCleanup(Type type) => typeof(ICleanupComponentData).IsAssignableFrom(type);

        internal EntityData Data(Entity entity)
        {
            return m_Entities.TryGetValue(entity, out EntityData data) ? data : throw new ArgumentException($"{entity} does not exist");
        }

        internal Store<T> Box<T>(Entity entity)
        {
            return Data(entity).Components.TryGetValue(typeof(T), out Store store) ? (Store<T>)store : throw new ArgumentException($"{entity} has no {typeof(T).Name}");
        }

        internal BufferStore<T> BufferBox<T>(Entity entity)
        {
            return Data(entity).Components.TryGetValue(typeof(T), out Store store) ? (BufferStore<T>)store : throw new ArgumentException($"{entity} has no buffer of {typeof(T).Name}");
        }

        public Entity CreateEntity()
        {
            // Indices only grow and Version is always 1. The real EntityManager reuses a destroyed
            // entity's index with a raised Version.
            Entity entity = new Entity { Index = m_NextIndex++, Version = 1 };
            m_Entities.Add(entity, new EntityData());
            return entity;
        }

        public bool Exists(Entity entity) => m_Entities.ContainsKey(entity);
        public bool HasComponent<T>(Entity entity) => m_Entities.TryGetValue(entity, out EntityData data) && data.Components.ContainsKey(typeof(T));
        public bool HasBuffer<T>(Entity entity) where T : struct, IBufferElementData => HasComponent<T>(entity);
        public void AddComponent<T>(Entity entity) => AddComponentData(entity, default(T));

        /// <summary>
        /// Adds the component, or sets it when the entity already has it.
        /// </summary>
        public void AddComponentData<T>(Entity entity, T componentData)
        {
            Data(entity).Components[typeof(T)] = new Store<T> { Value = componentData };
        }

        /// <summary>
        /// Adds one value to each entity that the query matches, in the query's order.
        /// </summary>
        public void AddComponentData<T>(EntityQuery query, NativeArray<T> componentArray)
        {
            List<Entity> entities = query.ToEntityList();
            for (int i = 0; i < entities.Count; i++)
                AddComponentData(entities[i], componentArray[i]);
        }

        public T GetComponentData<T>(Entity entity) => Box<T>(entity).Value;
        public void SetComponentData<T>(Entity entity, T componentData) => Box<T>(entity).Value = componentData;

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            Data(entity).Components[typeof(T)] = new BufferStore<T>();
            return GetBuffer<T>(entity);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct, IBufferElementData => new DynamicBuffer<T>(this, entity);

        /// <summary>
        /// Accepts any component type and silently ignores disabling one the entity lacks. The real
        /// call is limited to IEnableableComponent types.
        /// </summary>
        public void SetComponentEnabled<T>(Entity entity, bool value)
        {
            EntityData data = Data(entity);
            if (value)
                data.DisabledComponents.Remove(typeof(T));
            else if (data.Components.ContainsKey(typeof(T)))
                data.DisabledComponents.Add(typeof(T));
        }

        public bool IsComponentEnabled<T>(Entity entity) => Data(entity).HasEnabled(typeof(T));

        public void RemoveComponent<T>(Entity entity)
        {
            EntityData data = Data(entity);
            data.Components.Remove(typeof(T));
            data.DisabledComponents.Remove(typeof(T));
            if (data.Destroyed && !data.Components.Keys.Any(IsCleanup))
                m_Entities.Remove(entity);
        }

        public void RemoveComponent<T>(EntityQuery query)
        {
            foreach (Entity entity in query.ToEntityList())
                RemoveComponent<T>(entity);
        }

        /// <summary>
        /// Copies the entity, or its whole LinkedEntityGroup, without Prefab and cleanup
        /// components, and points every Entity field inside the copies at the new entities.
        /// </summary>
        public Entity Instantiate(Entity srcEntity)
        {
            List<Entity> group = LinkedGroup(srcEntity);
            Dictionary<Entity, Entity> map = group.ToDictionary(e => e, e => CreateEntity());
            foreach (Entity source in group)
            {
                EntityData from = Data(source), to = Data(map[source]);
                foreach (KeyValuePair<Type, Store> component in from.Components)
                {
                    if (component.Key == typeof(Prefab) || IsCleanup(component.Key))
                        continue;
                    Store copy = component.Value.Copy();
                    copy.Remap(value => RemapEntities(value, map));
                    to.Components.Add(component.Key, copy);
                }
                to.DisabledComponents.UnionWith(from.DisabledComponents.Where(to.Components.ContainsKey));
            }
            return map[srcEntity];
        }

        /// <summary>
        /// The entity's LinkedEntityGroup, or the entity alone.
        /// </summary>
        private List<Entity> LinkedGroup(Entity entity)
        {
            return HasComponent<LinkedEntityGroup>(entity)
                ? BufferBox<LinkedEntityGroup>(entity).Items.Select(e => e.Value).ToList()
                : new List<Entity> { entity };
        }

        private static object RemapEntities(object value, Dictionary<Entity, Entity> map)
        {
            if (value is Entity entity)
                return map.TryGetValue(entity, out Entity mapped) ? mapped : entity;
            Type type = value?.GetType();
            if (type == null || !type.IsValueType || type.IsPrimitive || type.IsEnum)
                return value;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive)
                    field.SetValue(value, RemapEntities(field.GetValue(value), map));
            }
            return value;
        }

        /// <summary>
        /// Destroys the entity, or its whole LinkedEntityGroup. An entity with cleanup components
        /// keeps only those until they are removed.
        /// </summary>
        public void DestroyEntity(Entity entity)
        {
            foreach (Entity member in LinkedGroup(entity).Where(Exists))
            {
                EntityData data = Data(member);
                foreach (Type type in data.Components.Keys.Where(t => !IsCleanup(t)).ToList())
                    data.Components.Remove(type);
                data.DisabledComponents.Clear();
                data.Destroyed = true;
                if (data.Components.Count == 0)
                    m_Entities.Remove(member);
            }
        }

        /// <summary>
        /// Does nothing, since jobs here have already run when scheduled. The real call waits for
        /// all tracked jobs to finish.
        /// </summary>
        public void CompleteAllTrackedJobs()
        {
        }
    }

    public sealed class EntityQuery
    {
        private readonly EntityManager m_EntityManager;
        internal readonly List<Type> All = new List<Type>();
        internal readonly List<Type> None = new List<Type>();
        internal EntityQueryOptions Options;

        internal EntityQuery(EntityManager entityManager)
        {
            m_EntityManager = entityManager;
        }

        /// <summary>
        /// Required components must be there, and enabled unless enabledOnly is false; excluded ones
        /// absent or disabled.
        /// </summary>
        internal bool Matches(EntityData data, bool enabledOnly = true)
        {
            return (Options.HasFlag(EntityQueryOptions.IncludePrefab) || !data.Components.ContainsKey(typeof(Prefab)))
                && (Options.HasFlag(EntityQueryOptions.IncludeDisabledEntities) || !data.Components.ContainsKey(typeof(Disabled)))
                && All.All(t => (t == typeof(Simulate) || data.Components.ContainsKey(t)) && !(enabledOnly && data.DisabledComponents.Contains(t)))
                && !None.Any(data.HasEnabled);
        }

        internal List<Entity> ToEntityList(bool enabledOnly = true) => m_EntityManager.m_Entities.Where(e => Matches(e.Value, enabledOnly)).Select(e => e.Key).ToList();

        public int CalculateEntityCount() => ToEntityList().Count;

        /// <summary>
        /// Every entity is its own chunk here.
        /// </summary>
        public int CalculateChunkCount() => CalculateEntityCount();

        public int CalculateChunkCountWithoutFiltering() => ToEntityList(false).Count;

        public void CompleteDependency()
        {
        }
    }

    public sealed class SystemAPIQueryBuilder
    {
        private readonly EntityQuery m_Query;

        internal SystemAPIQueryBuilder(EntityManager entityManager)
        {
            m_Query = new EntityQuery(entityManager);
        }

        public SystemAPIQueryBuilder WithAll<T1>() => With(m_Query.All, typeof(T1));
        public SystemAPIQueryBuilder WithAll<T1, T2>() => With(m_Query.All, typeof(T1), typeof(T2));
        public SystemAPIQueryBuilder WithAll<T1, T2, T3>() => With(m_Query.All, typeof(T1), typeof(T2), typeof(T3));
        public SystemAPIQueryBuilder WithAll<T1, T2, T3, T4>() => With(m_Query.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
        public SystemAPIQueryBuilder WithNone<T1>() => With(m_Query.None, typeof(T1));
        public EntityQuery Build() => m_Query;

        private SystemAPIQueryBuilder With(List<Type> list, params Type[] types)
        {
            list.AddRange(types);
            return this;
        }
    }

    /// <summary>
    /// The result of SystemAPI.Query: one element per matching entity, read when enumerated.
    /// </summary>
    public sealed class QueryEnumerable<T> : IEnumerable<T>
    {
        internal readonly EntityQuery Query;
        internal readonly Func<Entity, T> Element;

        internal QueryEnumerable(EntityQuery query, Func<Entity, T> element)
        {
            Query = query;
            Element = element;
        }

        public QueryEnumerable<T> WithAll<TComponent>()
        {
            Query.All.Add(typeof(TComponent));
            return this;
        }

        public QueryEnumerable<T> WithNone<TComponent>()
        {
            Query.None.Add(typeof(TComponent));
            return this;
        }

        public QueryEnumerable<T> WithOptions(EntityQueryOptions options)
        {
            Query.Options |= options;
            return this;
        }

        public IEnumerator<T> GetEnumerator() => Query.ToEntityList().Select(Element).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class QueryEnumerableExtensions
    {
        public static QueryEnumerable<(T1, Entity)> WithEntityAccess<T1>(this QueryEnumerable<T1> query)
        {
            return new QueryEnumerable<(T1, Entity)>(query.Query, e => (query.Element(e), e));
        }

        public static QueryEnumerable<(T1, T2, T3, T4, T5, Entity)> WithEntityAccess<T1, T2, T3, T4, T5>(this QueryEnumerable<(T1, T2, T3, T4, T5)> query)
        {
            return new QueryEnumerable<(T1, T2, T3, T4, T5, Entity)>(query.Query, e =>
            {
                var (c1, c2, c3, c4, c5) = query.Element(e);
                return (c1, c2, c3, c4, c5, e);
            });
        }

        public static QueryEnumerable<(T1, T2, T3, T4, T5, T6, T7, Entity)> WithEntityAccess<T1, T2, T3, T4, T5, T6, T7>(this QueryEnumerable<(T1, T2, T3, T4, T5, T6, T7)> query)
        {
            return new QueryEnumerable<(T1, T2, T3, T4, T5, T6, T7, Entity)>(query.Query, e =>
            {
                var (c1, c2, c3, c4, c5, c6, c7) = query.Element(e);
                return (c1, c2, c3, c4, c5, c6, c7, e);
            });
        }
    }

    public struct RefRW<T>
    {
        private readonly Store<T> m_Store;

        internal RefRW(EntityManager entityManager, Entity entity)
        {
            m_Store = entityManager.Box<T>(entity);
        }

        public bool IsValid => m_Store != null;
        public ref T ValueRW => ref m_Store.Value;
        public ref readonly T ValueRO => ref m_Store.Value;
    }

    /// <summary>
    /// Holds nothing and offers no ValueRO. The real RefRO gives read-only access to the component.
    /// </summary>
    public struct RefRO<T>
    {
        internal RefRO(EntityManager entityManager, Entity entity)
        {
        }
    }

    public readonly struct EnabledRefRW<T>
    {
        private readonly EntityManager m_EntityManager;
        private readonly Entity m_Entity;

        internal EnabledRefRW(EntityManager entityManager, Entity entity)
        {
            m_EntityManager = entityManager;
            m_Entity = entity;
        }

        public bool ValueRW
        {
            get => m_EntityManager.IsComponentEnabled<T>(m_Entity);
            set => m_EntityManager.SetComponentEnabled<T>(m_Entity, value);
        }
    }

    public readonly struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> m_Items;

        internal DynamicBuffer(EntityManager entityManager, Entity entity)
        {
            m_Items = entityManager.BufferBox<T>(entity).Items;
        }

        public int Length => m_Items.Count;

        public T this[int index]
        {
            get => m_Items[index];
            set => m_Items[index] = value;
        }

        public int Add(T element)
        {
            m_Items.Add(element);
            return m_Items.Count - 1;
        }

        public void Clear() => m_Items.Clear();
        public NativeArray<T> AsNativeArray() => new NativeArray<T>(m_Items.ToArray());
        public List<T>.Enumerator GetEnumerator() => m_Items.GetEnumerator();
    }

    public struct ComponentLookup<T>
    {
        private readonly EntityManager m_EntityManager;

        internal ComponentLookup(EntityManager entityManager)
        {
            m_EntityManager = entityManager;
        }

        public T this[Entity entity]
        {
            get => m_EntityManager.GetComponentData<T>(entity);
            set => m_EntityManager.SetComponentData(entity, value);
        }

        public bool HasComponent(Entity entity) => m_EntityManager.HasComponent<T>(entity);

        public bool TryGetComponent(Entity entity, out T componentData)
        {
            bool has = HasComponent(entity);
            componentData = has ? this[entity] : default;
            return has;
        }

        public RefRW<T> GetRefRW(Entity entity) => new RefRW<T>(m_EntityManager, entity);
        public void SetComponentEnabled(Entity entity, bool value) => m_EntityManager.SetComponentEnabled<T>(entity, value);
    }

    public struct BufferLookup<T> where T : struct, IBufferElementData
    {
        private readonly EntityManager m_EntityManager;

        internal BufferLookup(EntityManager entityManager)
        {
            m_EntityManager = entityManager;
        }

        public DynamicBuffer<T> this[Entity entity] => m_EntityManager.GetBuffer<T>(entity);
        public bool HasBuffer(Entity entity) => m_EntityManager.HasBuffer<T>(entity);
    }

    /// <summary>
    /// Holds its value by reference: copies share it and see its disposal.
    /// </summary>
    public struct BlobAssetReference<T> where T : struct
    {
        private sealed class Holder
        {
            public T Value;
            public bool Disposed;
        }

        private Holder m_Holder;

        /// <summary>
        /// Keeps the value in a shared managed holder. The real Create copies the struct into newly
        /// allocated blob memory.
        /// </summary>
        public static BlobAssetReference<T> Create(T value) => new BlobAssetReference<T> { m_Holder = new Holder { Value = value } };
        public bool IsCreated => m_Holder != null && !m_Holder.Disposed;
        public ref T Value
        {
            get
            {
                if (!IsCreated)
                    throw new InvalidOperationException("The blob asset reference is not valid.");
                return ref m_Holder.Value;
            }
        }

        public void Dispose() => m_Holder.Disposed = true;
    }

    public struct UnityObjectRef<T> where T : UnityEngine.Object
    {
        public T Value;
    }

    public sealed class EntityCommandBuffer : IDisposable
    {
        private readonly List<Action<EntityManager>> m_Commands = new List<Action<EntityManager>>();

        public EntityCommandBuffer(Allocator allocator)
        {
        }

        public void AddComponent<T>(Entity entity, T component) => m_Commands.Add(em => em.AddComponentData(entity, component));
        public void RemoveComponent<T>(Entity entity) => m_Commands.Add(em => em.RemoveComponent<T>(entity));

        /// <summary>
        /// Can be played back any number of times, each time replaying every command in recording
        /// order. A real buffer with the default playback policy throws on a second playback.
        /// </summary>
        public void Playback(EntityManager entityManager)
        {
            foreach (Action<EntityManager> command in m_Commands)
                command(entityManager);
        }

        public void Dispose()
        {
        }
    }

    public sealed class SystemState
    {
        private readonly List<EntityQuery[]> m_RequiredQueries = new List<EntityQuery[]>();
        internal readonly object System;
        internal readonly List<SystemState> Children = new List<SystemState>();

        internal SystemState(World world, object system)
        {
            WorldUnmanaged = world;
            System = system;
        }

        public World WorldUnmanaged { get; }
        public EntityManager EntityManager => WorldUnmanaged.EntityManager;
        public JobHandle Dependency;
        public Allocator WorldUpdateAllocator => Allocator.Temp;

        public void RequireForUpdate<T>() => RequireForUpdate(new SystemAPIQueryBuilder(EntityManager).WithAll<T>().Build());
        public void RequireForUpdate(EntityQuery query) => m_RequiredQueries.Add(new[] { query });
        public void RequireAnyForUpdate(params EntityQuery[] queries) => m_RequiredQueries.Add(queries);

        /// <summary>
        /// Calls the system's method of that name, whatever its access, if it has one.
        /// </summary>
        internal void Call(string methodName)
        {
            MethodInfo method = System.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
                return;
            World previous = World.Current;
            World.Current = WorldUnmanaged;
            try
            {
                method.Invoke(System, new object[] { this });
            }
            catch (TargetInvocationException e)
            {
                global::System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                World.Current = previous;
            }
        }

        internal void Update()
        {
            if (System is ComponentSystemGroup)
                Children.ForEach(child => child.Update());
            else if (m_RequiredQueries.All(queries => queries.Any(q => q.CalculateEntityCount() > 0)))
                Call("OnUpdate");
        }
    }

    public sealed class World : IDisposable
    {
        /// <summary>
        /// The stand-in's frame: every world update advances time by this.
        /// </summary>
        public const float FrameDeltaTime = 1f / 60f;

        internal static World Current;
        private SystemState m_Root;
        private readonly List<SystemState> m_Systems = new List<SystemState>();

        public World(string name)
        {
        }

        public EntityManager EntityManager { get; } = new EntityManager();
        public TimeData Time { get; private set; }

        /// <summary>
        /// Creates the systems of these types, places each in its UpdateInGroup group (default
        /// SimulationSystemGroup) and orders siblings by their attributes.
        /// </summary>
        internal void AddSystems(IEnumerable<Type> systemTypes)
        {
            Dictionary<Type, SystemState> states = systemTypes.ToDictionary(t => t, t => new SystemState(this, Activator.CreateInstance(t)));
            m_Root = states[typeof(SimulationSystemGroup)];
            foreach (IGrouping<Type, Type> group in states.Keys.Where(t => t != typeof(SimulationSystemGroup))
                         .GroupBy(t => t.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(SimulationSystemGroup)))
            {
                states[group.Key].Children.AddRange(SortSystems(group.ToList()).Select(t => states[t]));
            }
            m_Systems.AddRange(SortSystems(states.Keys.ToList()).Select(t => states[t]));
            m_Systems.ForEach(s => s.Call("OnCreate"));
        }

        /// <summary>
        /// OrderFirst, then the rest; UpdateBefore and UpdateAfter between
        /// siblings; otherwise by name.
        /// </summary>
        internal static List<Type> SortSystems(List<Type> systems)
        {
            int Bucket(Type t)
            {
                UpdateInGroupAttribute attribute = t.GetCustomAttribute<UpdateInGroupAttribute>();
                return attribute != null && attribute.OrderFirst ? 0 : 1;
            }
            bool MustPrecede(Type a, Type b) => Bucket(a) < Bucket(b)
                || a.GetCustomAttributes<UpdateBeforeAttribute>().Any(x => x.SystemType == b)
                || b.GetCustomAttributes<UpdateAfterAttribute>().Any(x => x.SystemType == a);

            List<Type> remaining = systems.OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
            List<Type> sorted = new List<Type>();
            while (remaining.Count > 0)
            {
                Type next = remaining.FirstOrDefault(t => !remaining.Any(o => o != t && MustPrecede(o, t))) ?? remaining[0];
                remaining.Remove(next);
                sorted.Add(next);
            }
            return sorted;
        }

        /// <summary>
        /// One frame: time moves on by FrameDeltaTime and SimulationSystemGroup updates.
        /// </summary>
        public void Update()
        {
            Time = new TimeData { ElapsedTime = Time.ElapsedTime + FrameDeltaTime, DeltaTime = FrameDeltaTime };
            m_Root.Update();
        }

        /// <summary>
        /// Only calls OnDestroy on the systems and forgets them, so the entities stay. Disposing a
        /// real World also disposes its EntityManager and every entity in it.
        /// </summary>
        public void Dispose()
        {
            m_Systems.ForEach(s => s.Call("OnDestroy"));
            m_Systems.Clear();
        }
    }

    public static class DefaultWorldInitialization
    {
        /// <summary>
        /// The engine's start: calls the [RuntimeInitializeOnLoadMethod] methods, then creates the
        /// default world with every system and group of the loaded assemblies whose
        /// WorldSystemFilter is absent or names LocalSimulation or ClientSimulation.
        /// </summary>
        public static World Initialize(string defaultWorldName)
        {
            List<Assembly> assemblies = ProjectAssemblies();
            foreach (MethodInfo method in assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                         .Where(m => m.IsDefined(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute))))
            {
                method.Invoke(null, null);
            }
            World world = new World(defaultWorldName);
            world.AddSystems(SystemTypes(assemblies, f => f == null || (f.FilterFlags & (WorldSystemFilterFlags.LocalSimulation | WorldSystemFilterFlags.ClientSimulation)) != 0));
            return world;
        }

        /// <summary>
        /// The baking pass: runs every baking system once over the world's entities, in order.
        /// </summary>
        public static void Bake(World world)
        {
            List<SystemState> bakers = World.SortSystems(SystemTypes(ProjectAssemblies(), f => f != null && f.FilterFlags.HasFlag(WorldSystemFilterFlags.BakingSystem)).ToList())
                .Select(t => new SystemState(world, Activator.CreateInstance(t))).ToList();
            foreach (string method in new[] { "OnCreate", "OnUpdate", "OnDestroy" })
                bakers.ForEach(s => s.Call(method));
        }

        private static IEnumerable<Type> SystemTypes(List<Assembly> assemblies, Func<WorldSystemFilterAttribute, bool> filter)
        {
            return assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && (t.IsValueType && typeof(ISystem).IsAssignableFrom(t) || t.IsSubclassOf(typeof(ComponentSystemGroup))))
                .Where(t => filter(t.GetCustomAttribute<WorldSystemFilterAttribute>()));
        }

        /// <summary>
        /// The loaded assemblies that use the stand-in, and the ones those reference that do too.
        /// </summary>
        private static List<Assembly> ProjectAssemblies()
        {
            string standIn = typeof(World).Assembly.GetName().Name;
            bool Uses(Assembly a) => a.GetName().Name == standIn || a.GetReferencedAssemblies().Any(r => r.Name == standIn);
            List<Assembly> found = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && Uses(a)).ToList();
            for (int i = 0; i < found.Count; i++)
            {
                foreach (AssemblyName reference in found[i].GetReferencedAssemblies())
                {
                    if (found.All(a => a.GetName().Name != reference.Name) && Uses(Assembly.Load(reference)))
                        found.Add(Assembly.Load(reference));
                }
            }
            return found;
        }
    }

    /// <summary>
    /// The calls that the engine's source generator would bind to the running system.
    /// </summary>
    public static class SystemAPI
    {
        private static EntityManager EntityManager => World.Current.EntityManager;

        public static SystemAPIQueryBuilder QueryBuilder() => new SystemAPIQueryBuilder(EntityManager);
        public static QueryEnumerable<T1> Query<T1>() => Query(e => Element<T1>(e), typeof(T1));
        public static QueryEnumerable<(T1, T2)> Query<T1, T2>() => Query(e => (Element<T1>(e), Element<T2>(e)), typeof(T1), typeof(T2));

        public static QueryEnumerable<(T1, T2, T3, T4, T5)> Query<T1, T2, T3, T4, T5>()
        {
            return Query(e => (Element<T1>(e), Element<T2>(e), Element<T3>(e), Element<T4>(e), Element<T5>(e)), typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
        }

        public static QueryEnumerable<(T1, T2, T3, T4, T5, T6, T7)> Query<T1, T2, T3, T4, T5, T6, T7>()
        {
            return Query(e => (Element<T1>(e), Element<T2>(e), Element<T3>(e), Element<T4>(e), Element<T5>(e), Element<T6>(e), Element<T7>(e)),
                typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7));
        }

        private static QueryEnumerable<T> Query<T>(Func<Entity, T> element, params Type[] elementTypes)
        {
            EntityQuery query = QueryBuilder().Build();
            query.All.AddRange(elementTypes.Select(ComponentOf));
            return new QueryEnumerable<T>(query, element);
        }

        private static T Element<T>(Entity entity) => (T)Element(typeof(T), EntityManager, entity);

        /// <summary>
        /// The component type behind RefRW, RefRO, EnabledRefRW and DynamicBuffer, else the type.
        /// </summary>
        internal static Type ComponentOf(Type elementType)
        {
            return IsAccessor(elementType) ? elementType.GetGenericArguments()[0] : elementType;
        }

        internal static bool IsAccessor(Type type)
        {
            return type.IsGenericType && new[] { typeof(RefRW<>), typeof(RefRO<>), typeof(EnabledRefRW<>), typeof(DynamicBuffer<>) }.Contains(type.GetGenericTypeDefinition());
        }

        /// <summary>
        /// An accessor on the entity's stored data, or a copy of a component's value.
        /// </summary>
        internal static object Element(Type elementType, EntityManager entityManager, Entity entity)
        {
            if (IsAccessor(elementType))
                return Activator.CreateInstance(elementType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { entityManager, entity }, null);
            return typeof(EntityManager).GetMethod(nameof(Entities.EntityManager.GetComponentData)).MakeGenericMethod(elementType).Invoke(entityManager, new object[] { entity });
        }

        /// <summary>
        /// isReadOnly is ignored here and in GetBufferLookup, so a lookup asked for as read-only
        /// can still write. A real read-only lookup throws on a write when safety checks are on.
        /// </summary>
        public static ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) => new ComponentLookup<T>(EntityManager);
        public static BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct, IBufferElementData => new BufferLookup<T>(EntityManager);
        public static T GetComponent<T>(Entity entity) => EntityManager.GetComponentData<T>(entity);
        public static bool HasComponent<T>(Entity entity) => EntityManager.HasComponent<T>(entity);
        public static T GetSingleton<T>() => EntityManager.GetComponentData<T>(SingletonEntity<T>());
        public static RefRW<T> GetSingletonRW<T>() => new RefRW<T>(EntityManager, SingletonEntity<T>());
        public static DynamicBuffer<T> GetSingletonBuffer<T>() where T : struct, IBufferElementData => EntityManager.GetBuffer<T>(SingletonEntity<T>());

        public static bool TryGetSingleton<T>(out T value)
        {
            List<Entity> entities = QueryBuilder().WithAll<T>().Build().ToEntityList();
            value = entities.Count == 1 ? EntityManager.GetComponentData<T>(entities[0]) : default;
            return entities.Count == 1;
        }

        private static Entity SingletonEntity<T>()
        {
            List<Entity> entities = QueryBuilder().WithAll<T>().Build().ToEntityList();
            return entities.Count == 1 ? entities[0] : throw new InvalidOperationException($"{entities.Count} entities hold the singleton {typeof(T).Name}");
        }
    }

    /// <summary>
    /// Runs an IJobEntity at once over the entities that its Execute parameters and its WithAll
    /// and WithNone attributes match; ref components are written back after each call. A chunk's
    /// index counts the entities that match before disabled components are filtered out.
    /// </summary>
    public static class IJobEntityExtensions
    {
        /// <summary>
        /// Runs the job at once and returns the handle it got. The real Schedule queues the job on
        /// a worker thread after dependsOn.
        /// </summary>
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJobEntity => Run(job, dependsOn);
        /// <summary>
        /// Runs on the calling thread, entity by entity, the same as Schedule. The real
        /// ScheduleParallel spreads chunks over worker threads.
        /// </summary>
        public static JobHandle ScheduleParallel<T>(this T job, JobHandle dependsOn = default) where T : struct, IJobEntity => Run(job, dependsOn);

        private static JobHandle Run(object job, JobHandle dependsOn)
        {
            EntityManager entityManager = World.Current.EntityManager;
            MethodInfo execute = job.GetType().GetMethod("Execute", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            ParameterInfo[] parameters = execute.GetParameters();
            Type[] types = parameters.Select(p => p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).ToArray();
            EntityQuery query = new SystemAPIQueryBuilder(entityManager).Build();
            query.All.AddRange(types.Where(t => t != typeof(Entity)).Select(SystemAPI.ComponentOf));
            query.All.AddRange(job.GetType().GetCustomAttributes<WithAllAttribute>().SelectMany(a => a.Types));
            query.None.AddRange(job.GetType().GetCustomAttributes<WithNoneAttribute>().SelectMany(a => a.Types));

            IJobEntityChunkBeginEnd chunkJob = job as IJobEntityChunkBeginEnd;
            List<Entity> entities = query.ToEntityList(false);
            for (int chunkIndex = 0; chunkIndex < entities.Count; chunkIndex++)
            {
                Entity entity = entities[chunkIndex];
                if (!query.Matches(entityManager.Data(entity)) || chunkJob != null && !chunkJob.OnChunkBegin(default, chunkIndex, false, default))
                    continue;
                object[] args = types.Select(t => t == typeof(Entity) ? entity : SystemAPI.Element(t, entityManager, entity)).ToArray();
                try
                {
                    execute.Invoke(job, args);
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef && !parameters[i].IsIn && types[i] != typeof(Entity) && !SystemAPI.IsAccessor(types[i]))
                        typeof(EntityManager).GetMethod(nameof(EntityManager.SetComponentData)).MakeGenericMethod(types[i]).Invoke(entityManager, new[] { entity, args[i] });
                }
                chunkJob?.OnChunkEnd(default, chunkIndex, false, default, true);
            }
            return dependsOn;
        }
    }
}

namespace Unity.Entities.LowLevel.Unsafe
{
    /// <summary>
    /// Present so that the namespace exists; the project uses nothing from it.
    /// </summary>
    internal static class UnsafeNamespace
    {
    }
}
