// Stand-in for the engine's physics (Unity.Physics and its Extensions, Systems, Authoring and
// GraphicsIntegration namespaces), kept plain: each step integrates gravity and velocity into
// LocalTransform for non-kinematic dynamic bodies, then builds the physics world from LocalTransform,
// PhysicsCollider, PhysicsVelocity and PhysicsMass, dynamic bodies first; box, sphere and compound
// colliders; collider casts that sweep the cast collider's bounding sphere; the velocity and
// impulse helpers. Leaves out the contact solver, joints, collision filters, broadphase, bevels,
// mesh and cylinder shapes, damping and graphical smoothing itself.
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Unity.Physics
{
    public struct PhysicsCollider : IComponentData
    {
        public BlobAssetReference<Collider> Value;
    }

    public struct PhysicsVelocity : IComponentData
    {
        public float3 Linear;
        public float3 Angular;
    }

    /// <summary>
    /// Transform places the centre of mass and the inertia axes in the body's space; Angular
    /// velocities and impulses are about those axes.
    /// </summary>
    public struct PhysicsMass : IComponentData
    {
        public RigidTransform Transform;
        public float InverseMass;
        public float3 InverseInertia;

        public float3 CenterOfMass => Transform.pos;
        public quaternion InertiaOrientation => Transform.rot;
        public bool IsKinematic => InverseMass == 0f && InverseInertia.x == 0f && InverseInertia.y == 0f && InverseInertia.z == 0f;
    }

    public struct PhysicsStep : IComponentData
    {
        public float3 Gravity;

        public static PhysicsStep Default => new PhysicsStep { Gravity = new float3(0f, -9.81f, 0f) };
    }

    public struct PhysicsWorldSingleton : IComponentData
    {
        public PhysicsWorld PhysicsWorld;
    }

    public enum ColliderType
    {
        Box,
        Sphere,
        Compound
    }

    public struct Collider
    {
        public ColliderType Type;
        public float3 Center;
        public quaternion Orientation;
        public float3 Size;
        public float Radius;
        public CompoundCollider.ColliderBlobInstance[] Children;
    }

    public struct BoxGeometry
    {
        public float3 Center;
        public quaternion Orientation;
        public float3 Size;
    }

    public struct SphereGeometry
    {
        public float3 Center;
        public float Radius;
    }

    public static class BoxCollider
    {
        public static BlobAssetReference<Collider> Create(BoxGeometry geometry)
        {
            // Size is taken as given in this stub; Unity.Physics validates box geometry and throws
            // for a size that is negative or not finite.
            return BlobAssetReference<Collider>.Create(new Collider { Type = ColliderType.Box, Center = geometry.Center, Orientation = geometry.Orientation, Size = geometry.Size });
        }
    }

    public static class SphereCollider
    {
        public static BlobAssetReference<Collider> Create(SphereGeometry geometry)
        {
            // The radius is not checked in this stub; Unity.Physics throws for a radius that is
            // negative or not finite.
            return BlobAssetReference<Collider>.Create(new Collider { Type = ColliderType.Sphere, Center = geometry.Center, Orientation = quaternion.identity, Radius = geometry.Radius });
        }
    }

    public static class CompoundCollider
    {
        public struct ColliderBlobInstance
        {
            public RigidTransform CompoundFromChild;
            public BlobAssetReference<Collider> Collider;
            public Entity Entity;
        }

        /// <summary>
        /// The compound refers to its children's colliders; disposing it leaves them alone.
        /// </summary>
        public static BlobAssetReference<Collider> Create(NativeArray<ColliderBlobInstance> children)
        {
            return BlobAssetReference<Collider>.Create(new Collider { Type = ColliderType.Compound, Orientation = quaternion.identity, Children = (ColliderBlobInstance[])children.m_Array.Clone() });
        }
    }

    public interface ICollector<T> where T : struct
    {
        float MaxFraction { get; }
        int NumHits { get; }
        bool AddHit(T hit);
    }

    public struct ColliderCastInput
    {
        public BlobAssetReference<Collider> Collider;
        public float3 Start;
        public float3 End;
        public quaternion Orientation;

        public ColliderCastInput(BlobAssetReference<Collider> collider, float3 start, float3 end, quaternion orientation)
        {
            Collider = collider;
            Start = start;
            End = end;
            Orientation = orientation;
        }
    }

    public struct ColliderCastHit
    {
        public float Fraction;
        public float3 Position;
        public float3 SurfaceNormal;
        public Entity Entity;
        public int RigidBodyIndex;
    }

    public struct RigidBody
    {
        public Entity Entity;
        public RigidTransform WorldFromBody;
        public BlobAssetReference<Collider> Collider;
    }

    /// <summary>
    /// The bodies of one step: the dynamic ones first, with their velocity and mass, then the
    /// static ones.
    /// </summary>
    public struct PhysicsWorld
    {
        public NativeArray<RigidBody> Bodies;
        public int NumDynamicBodies;
        internal PhysicsVelocity[] Velocities;
        internal PhysicsMass[] Masses;

        public int NumBodies => Bodies.Length;

        /// <summary>
        /// Sweeps the collider's bounding sphere from Start to End and hands the collector each
        /// hit within its MaxFraction, at the point on the surface it touches.
        /// </summary>
        public bool CastCollider<T>(ColliderCastInput input, ref T collector) where T : struct, ICollector<ColliderCastHit>
        {
            ref Collider collider = ref input.Collider.Value;
            float radius = collider.Type == ColliderType.Box ? math.length(collider.Size * 0.5f) : collider.Radius;
            float3 offset = math.rotate(input.Orientation, collider.Center);
            // No collision filter is applied, so every body in the world is tested, where
            // Unity.Physics skips bodies whose filter does not match the cast collider's.
            for (int i = 0; i < NumBodies; i++)
                CastAgainst(Bodies[i].Collider, Bodies[i].WorldFromBody, input.Start + offset, input.End + offset, radius, Bodies[i].Entity, i, ref collector);
            return collector.NumHits > 0;
        }

        private static void CastAgainst<T>(BlobAssetReference<Collider> target, RigidTransform worldFromTarget, float3 start, float3 end, float radius, Entity entity, int bodyIndex, ref T collector)
            where T : struct, ICollector<ColliderCastHit>
        {
            ref Collider collider = ref target.Value;
            if (collider.Type == ColliderType.Compound)
            {
                foreach (CompoundCollider.ColliderBlobInstance child in collider.Children)
                    CastAgainst(child.Collider, math.mul(worldFromTarget, child.CompoundFromChild), start, end, radius, entity, bodyIndex, ref collector);
                return;
            }
            RigidTransform worldFromShape = math.mul(worldFromTarget, new RigidTransform(collider.Orientation, collider.Center));
            RigidTransform shapeFromWorld = math.inverse(worldFromShape);
            float3 origin = math.transform(shapeFromWorld, start);
            float3 direction = math.rotate(shapeFromWorld.rot, end - start);
            bool hit = collider.Type == ColliderType.Box
                ? RayBox(origin, direction, collider.Size * 0.5f + new float3(radius, radius, radius), out float fraction, out float3 normal)
                : RaySphere(origin, direction, collider.Radius + radius, out fraction, out normal);
            if (!hit || fraction > collector.MaxFraction)
                return;
            // From inside, the cast starts below the surface: the hit point is moved out to it.
            float3 point = origin + direction * fraction;
            collector.AddHit(new ColliderCastHit
            {
                Fraction = fraction,
                Position = math.transform(worldFromShape, collider.Type == ColliderType.Box
                    ? point - normal * (math.dot(point, normal) - math.dot(collider.Size * 0.5f, normal * normal))
                    : normal * collider.Radius),
                SurfaceNormal = math.rotate(worldFromShape.rot, normal),
                Entity = entity,
                RigidBodyIndex = bodyIndex
            });
        }

        /// <summary>
        /// A segment against a centred box; from inside, a hit at 0 through the nearest face.
        /// </summary>
        private static bool RayBox(float3 origin, float3 direction, float3 halfExtents, out float fraction, out float3 normal)
        {
            fraction = 0f;
            normal = float3.zero;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity, nearestFace = float.PositiveInfinity;
            int enterAxis = 0, nearestAxis = 0;
            for (int axis = 0; axis < 3; axis++)
            {
                if (halfExtents[axis] - math.abs(origin[axis]) < nearestFace)
                {
                    nearestFace = halfExtents[axis] - math.abs(origin[axis]);
                    nearestAxis = axis;
                }
                if (math.abs(direction[axis]) < 1e-9f)
                {
                    if (math.abs(origin[axis]) > halfExtents[axis])
                        return false;
                    continue;
                }
                float t1 = (-halfExtents[axis] - origin[axis]) / direction[axis];
                float t2 = (halfExtents[axis] - origin[axis]) / direction[axis];
                if (math.min(t1, t2) > enter)
                {
                    enter = math.min(t1, t2);
                    enterAxis = axis;
                }
                exit = math.min(exit, math.max(t1, t2));
            }
            if (nearestFace >= 0f)
            {
                normal[nearestAxis] = origin[nearestAxis] >= 0f ? 1f : -1f;
                return true;
            }
            if (enter > exit || enter < 0f || enter > 1f)
                return false;
            fraction = enter;
            normal[enterAxis] = direction[enterAxis] > 0f ? -1f : 1f;
            return true;
        }

        private static bool RaySphere(float3 origin, float3 direction, float radius, out float fraction, out float3 normal)
        {
            fraction = 0f;
            normal = math.lengthsq(origin) > 0f ? math.normalize(origin) : new float3(0f, 1f, 0f);
            float b = math.dot(origin, direction), c = math.dot(origin, origin) - radius * radius, a = math.dot(direction, direction);
            if (c <= 0f)
                return true;
            float discriminant = b * b - a * c;
            if (a == 0f || discriminant < 0f)
                return false;
            fraction = (-b - math.sqrt(discriminant)) / a;
            normal = math.normalize(origin + direction * fraction);
            return fraction >= 0f && fraction <= 1f;
        }
    }
}

namespace Unity.Physics.Extensions
{
    public static class PhysicsComponentExtensions
    {
        public static void ApplyLinearImpulse(ref this PhysicsVelocity velocity, in PhysicsMass mass, in float3 impulse)
        {
            velocity.Linear += impulse * mass.InverseMass;
        }

        /// <summary>
        /// The impulse is about the body's inertia axes.
        /// </summary>
        public static void ApplyAngularImpulse(ref this PhysicsVelocity velocity, in PhysicsMass mass, in float3 impulse)
        {
            velocity.Angular += impulse * mass.InverseInertia;
        }

        /// <summary>
        /// A world-space impulse at a world-space point, on a body at that position and rotation.
        /// </summary>
        public static void ApplyImpulse(ref this PhysicsVelocity velocity, in PhysicsMass mass, in float3 position, in quaternion rotation, in float scale, in float3 impulse, in float3 point)
        {
            // The scale argument takes no part in this stub; Unity.Physics applies it to the mass
            // properties before computing the impulse.
            velocity.ApplyLinearImpulse(mass, impulse);
            float3 worldAngularImpulse = math.cross(point - (position + math.rotate(rotation, mass.CenterOfMass)), impulse);
            velocity.ApplyAngularImpulse(mass, math.rotate(math.inverse(math.mul(rotation, mass.InertiaOrientation)), worldAngularImpulse));
        }

        public static float3 GetLinearVelocity(in this PhysicsVelocity velocity, in PhysicsMass mass, in float3 position, in quaternion rotation, in float3 point)
        {
            float3 worldAngular = math.rotate(math.mul(rotation, mass.InertiaOrientation), velocity.Angular);
            return velocity.Linear + math.cross(worldAngular, point - (position + math.rotate(rotation, mass.CenterOfMass)));
        }

        /// <summary>
        /// The mass that an impulse along the direction at the point meets.
        /// </summary>
        public static float GetEffectiveMass(in this PhysicsMass mass, in float3 position, in quaternion rotation, in float3 impulse, in float3 point)
        {
            float3 arm = math.rotate(math.inverse(math.mul(rotation, mass.InertiaOrientation)), math.cross(point - (position + math.rotate(rotation, mass.CenterOfMass)), impulse));
            float inverseEffectiveMass = mass.InverseMass + math.dot(arm * arm, mass.InverseInertia);
            return inverseEffectiveMass == 0f ? 0f : 1f / inverseEffectiveMass;
        }
    }

    public static class PhysicsWorldExtensions
    {
        /// <summary>
        /// The velocity of a body at a world point; zero for a static body.
        /// </summary>
        public static float3 GetLinearVelocity(in this PhysicsWorld world, int rigidBodyIndex, float3 point)
        {
            if (rigidBodyIndex < 0 || rigidBodyIndex >= world.NumDynamicBodies)
                return float3.zero;
            RigidTransform body = world.Bodies[rigidBodyIndex].WorldFromBody;
            return world.Velocities[rigidBodyIndex].GetLinearVelocity(world.Masses[rigidBodyIndex], body.pos, body.rot, point);
        }
    }
}

namespace Unity.Physics.Systems
{
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateBefore(typeof(PhysicsSystemGroup))]
    public class BeforePhysicsSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public class PhysicsSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(PhysicsSystemGroup))]
    public class AfterPhysicsSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// Moves the dynamic bodies, then builds the step's PhysicsWorldSingleton from where they are.
    /// </summary>
    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    public partial struct PhysicsStepSystem : ISystem
    {
        void OnCreate(ref SystemState state)
        {
            state.EntityManager.AddComponentData(state.EntityManager.CreateEntity(), new PhysicsWorldSingleton { PhysicsWorld = new PhysicsWorld { Bodies = new NativeArray<RigidBody>(0, Allocator.Persistent) } });
        }

        void OnUpdate(ref SystemState state)
        {
            // Bodies are moved first and the world is then built from their new LocalTransform,
            // with no contact response in between; Unity.Physics instead builds the world from the
            // transforms before solving and integrating.
            new IntegrateJob
            {
                Gravity = SystemAPI.TryGetSingleton(out PhysicsStep step) ? step.Gravity : PhysicsStep.Default.Gravity,
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime
            }.Schedule();

            CollectBodiesJob collect = new CollectBodiesJob
            {
                VelocityLookup = SystemAPI.GetComponentLookup<PhysicsVelocity>(true),
                MassLookup = SystemAPI.GetComponentLookup<PhysicsMass>(true),
                Dynamic = new List<RigidBody>(),
                Static = new List<RigidBody>(),
                Velocities = new List<PhysicsVelocity>(),
                Masses = new List<PhysicsMass>()
            };
            collect.Schedule();
            SystemAPI.GetSingletonRW<PhysicsWorldSingleton>().ValueRW.PhysicsWorld = new PhysicsWorld
            {
                Bodies = new NativeArray<RigidBody>(collect.Dynamic.Concat(collect.Static).ToArray()),
                NumDynamicBodies = collect.Dynamic.Count,
                Velocities = collect.Velocities.ToArray(),
                Masses = collect.Masses.ToArray()
            };
        }

        partial struct IntegrateJob : IJobEntity
        {
            public float3 Gravity;
            public float DeltaTime;

            void Execute(ref LocalTransform transform, ref PhysicsVelocity velocity, in PhysicsMass mass)
            {
                if (mass.IsKinematic)
                    return;
                velocity.Linear += Gravity * DeltaTime;
                float3 centerOfMass = transform.Position + math.rotate(transform.Rotation, mass.CenterOfMass) + velocity.Linear * DeltaTime;
                float3 rotation = math.rotate(math.mul(transform.Rotation, mass.InertiaOrientation), velocity.Angular) * DeltaTime;
                if (math.lengthsq(rotation) > 0f)
                    transform.Rotation = math.normalize(math.mul(quaternion.AxisAngle(math.normalize(rotation), math.length(rotation)), transform.Rotation));
                transform.Position = centerOfMass - math.rotate(transform.Rotation, mass.CenterOfMass);
            }
        }

        partial struct CollectBodiesJob : IJobEntity
        {
            public ComponentLookup<PhysicsVelocity> VelocityLookup;
            public ComponentLookup<PhysicsMass> MassLookup;
            public List<RigidBody> Dynamic, Static;
            public List<PhysicsVelocity> Velocities;
            public List<PhysicsMass> Masses;

            void Execute(Entity entity, in LocalTransform transform, in PhysicsCollider collider)
            {
                RigidBody body = new RigidBody { Entity = entity, WorldFromBody = new RigidTransform(transform.Rotation, transform.Position), Collider = collider.Value };
                // Only entities with a PhysicsCollider become bodies here, and one with a
                // PhysicsVelocity but no PhysicsMass is filed as static; Unity.Physics makes a
                // dynamic body of any entity with a PhysicsVelocity and treats a missing mass as
                // infinite.
                if (VelocityLookup.TryGetComponent(entity, out PhysicsVelocity velocity) && MassLookup.TryGetComponent(entity, out PhysicsMass mass))
                {
                    Dynamic.Add(body);
                    Velocities.Add(velocity);
                    Masses.Add(mass);
                }
                else
                {
                    Static.Add(body);
                }
            }
        }
    }
}

namespace Unity.Physics.Authoring
{
    /// <summary>
    /// Marks where collider baking ends; the host hands in baked PhysicsCollider values itself.
    /// </summary>
    public struct EndColliderBakingSystem
    {
    }
}

namespace Unity.Physics.GraphicsIntegration
{
    public struct PhysicsGraphicalSmoothing : IComponentData
    {
    }
}
