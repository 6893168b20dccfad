/*
 * Wraps one test world. The constructor creates the default world, builds the scene and bakes it,
 * and Run advances whole frames with input. The properties read the player's current vehicle and
 * its data afresh on each access.
 */
using System;
using Example;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Unity.Vehicles;
using Unity.Vehicles.Samples;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The example's start: the default world, the scene, the baking pass; then frames and input.
    /// </summary>
    public sealed class Game : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor, so World exists when Em is taken from
        /// it.
        /// </summary>
        public readonly World World = DefaultWorldInitialization.Initialize("Test World");
        public readonly EntityManager Em;
        public readonly Entity Setup;

        public Game()
        {
            Em = World.EntityManager;
            // Setup is the entity Scene.Build returns; GameSetup, Prefab and Vehicle all start
            // from it.
            Setup = Scene.Build(Em);
            DefaultWorldInitialization.Bake(World);
        }

        public void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // The world updates before the input does, so a button set before Run is seen in
                // the first frame only, while axis and vector values stay until set again.
                World.Update();
                InputSystem.Update();
            }
        }

        /// <summary>
        /// Fails the test at once for an unknown action or a value of the wrong length, instead of
        /// letting the input be dropped.
        /// </summary>
        public void Set(string action, params float[] value) => Assert.True(InputSystem.SetValue(action, value));
        public T Get<T>(Entity entity) => Em.GetComponentData<T>(entity);
        public GameSetup GameSetup => Get<GameSetup>(Setup);
        public Entity Prefab(int index) => Em.GetBuffer<VehiclePrefab>(Setup)[index].Prefab;
        /// <summary>
        /// Follows the player controller, so after a vehicle change it names the new vehicle.
        /// </summary>
        public Entity Vehicle => Get<PlayerController>(GameSetup.LocalPlayer).ControlledVehicle;
        public DynamicBuffer<WheelOnVehicle> Wheels => Em.GetBuffer<WheelOnVehicle>(Vehicle);
        public VehicleControlData Controls => Get<VehicleControlData>(Vehicle);
        public LocalTransform Transform => Get<LocalTransform>(Vehicle);
        /// <summary>
        /// Signed speed along the vehicle's forward axis, negative when the vehicle moves
        /// backwards.
        /// </summary>
        public float Speed => math.dot(Get<PhysicsVelocity>(Vehicle).Linear, Transform.Forward());

        /// <summary>
        /// A box body with its top at the given height, under the vehicle.
        /// </summary>
        public Entity Platform(float top, float3 velocity, float inverseMass, float3 offset = default)
        {
            Entity platform = Em.CreateEntity();
            // Keeps the vehicle's x and z, drops its y, and puts the centre of the 1-high box at
            // top - 0.5 so its top face sits at top; for example, top 0.05 gives a centre at
            // -0.45.
            Em.AddComponentData(platform, LocalTransform.FromPositionRotation(Transform.Position * new float3(1f, 0f, 1f) + offset + new float3(0f, top - 0.5f, 0f), quaternion.identity));
            Em.AddComponentData(platform, new PhysicsCollider { Value = BoxCollider.Create(new BoxGeometry { Orientation = quaternion.identity, Size = new float3(6f, 1f, 6f) }) });
            Em.AddComponentData(platform, new PhysicsVelocity { Linear = velocity });
            // An inverseMass of 0 gives infinite mass and inertia.
            Em.AddComponentData(platform, new PhysicsMass { Transform = new RigidTransform(quaternion.identity, float3.zero), InverseMass = inverseMass, InverseInertia = new float3(inverseMass, inverseMass, inverseMass) });
            return platform;
        }

        public void Dispose() => World.Dispose();
    }
}
