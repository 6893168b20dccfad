// Stand-in for the engine's transforms (Unity.Transforms): LocalTransform and its helpers, Parent,
// and LocalToWorld computed in TransformSystemGroup, a child's being its parent's times its own.
// Leaves out PostTransformMatrix, static-entity optimizations and the hierarchy's child buffers.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static LocalTransform Identity => FromPositionRotation(float3.zero, quaternion.identity);

        public static LocalTransform FromPositionRotation(float3 position, quaternion rotation)
        {
            return new LocalTransform { Position = position, Rotation = rotation, Scale = 1f };
        }

        public float3 Forward() => TransformDirection(new float3(0f, 0f, 1f));
        public float3 Up() => TransformDirection(new float3(0f, 1f, 0f));
        public float3 TransformDirection(float3 direction) => math.rotate(Rotation, direction);
        public float3 InverseTransformDirection(float3 direction) => math.rotate(math.inverse(Rotation), direction);
        public float3 TransformPoint(float3 point) => Position + math.rotate(Rotation, point * Scale);

        public LocalTransform TransformTransform(in LocalTransform transformData)
        {
            return new LocalTransform
            {
                Position = TransformPoint(transformData.Position),
                Scale = Scale * transformData.Scale,
                Rotation = math.mul(Rotation, transformData.Rotation)
            };
        }

        public float4x4 ToMatrix() => float4x4.TRS(Position, Rotation, new float3(Scale, Scale, Scale));
    }

    public struct LocalToWorld : IComponentData
    {
        public float4x4 Value;

        public float3 Position => Value.c3.xyz;
        public quaternion Rotation => new quaternion(Value);
    }

    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class TransformSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(TransformSystemGroup))]
    public partial struct LocalToWorldSystem : ISystem
    {
        void OnUpdate(ref SystemState state)
        {
            new LocalToWorldJob
            {
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true),
                ParentLookup = SystemAPI.GetComponentLookup<Parent>(true)
            }.Schedule();
        }

        partial struct LocalToWorldJob : IJobEntity
        {
            public ComponentLookup<LocalTransform> LocalTransformLookup;
            public ComponentLookup<Parent> ParentLookup;

            void Execute(Entity entity, ref LocalToWorld localToWorld, in LocalTransform localTransform)
            {
                localToWorld.Value = WorldMatrix(entity);
            }

            float4x4 WorldMatrix(Entity entity)
            {
                float4x4 local = LocalTransformLookup[entity].ToMatrix();
                // This stub rebuilds the parent's world matrix from the parent's LocalTransform.
                // Unity instead reads the parent's already computed LocalToWorld, so here a parent
                // without LocalTransform makes the lookup above throw.
                return ParentLookup.TryGetComponent(entity, out Parent parent) ? math.mul(WorldMatrix(parent.Value), local) : local;
            }
        }
    }
}
