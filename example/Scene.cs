/*
 * Builds in code the entities that baking would leave for the sample: a live ground box, two
 * vehicle prefabs, a player prefab, a camera prefab and the GameSetup entity that lists them. Each
 * prefab entity comes from Prefab, which tags it and appends it to a group list. Group then writes
 * that list into the root's LinkedEntityGroup, so the whole group is instantiated together.
 * Vehicle assembles a body and four wheels, and each Wheel call adds a spin child and a
 * WheelOnVehicle entry on the body. TunedControls supplies the shared driving tuning.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;
using Unity.Vehicles;
using Unity.Vehicles.Samples;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The sample scene as baking leaves it, built in code: a static ground, a car, a manual truck
    /// whose prefab holds a second body placed behind it at spawn, the player, the orbit camera and the GameSetup singleton.
    /// </summary>
    public static class Scene
    {
        /// <summary>
        /// Builds the scene and returns the GameSetup entity.
        /// </summary>
        public static Entity Build(EntityManager em)
        {
            Entity ground = em.CreateEntity();
            // The ground has no Prefab tag, so it lives in the world as built. Its 1 m tall box,
            // centred at y -0.5, puts the top face at y 0 and spans 400 by 400 m.
            em.AddComponentData(ground, LocalTransform.FromPositionRotation(new float3(0f, -0.5f, 0f), quaternion.identity));
            em.AddComponentData(ground, new PhysicsCollider { Value = Box(new float3(400f, 1f, 400f), float3.zero) });

            // Both vehicles point their VehicleManagedObjects at this one presentation GameObject.
            // Its VehicleManagedReferences holds the skidmark object as SkidmarkGeneratorPrefab.
            GameObject skidmarks = new GameObject("Skidmarks");
            skidmarks.AddComponent<SkidmarkGenerator>();
            GameObject presentation = new GameObject("VehiclePresentation");
            presentation.AddComponent<VehicleManagedReferences>().SkidmarkGeneratorPrefab = skidmarks;

            // Prefab appends each entity it makes to carGroup, starting with the car body itself.
            // Group can then hang the whole list on the car as its LinkedEntityGroup, with the car
            // as the first entry.
            List<Entity> carGroup = new List<Entity>();
            Entity car = Vehicle(em, carGroup, presentation, automatic: true, smoothing: true, mass: 1200f);
            Group(em, car, carGroup);

            List<Entity> truckGroup = new List<Entity>();
            // The truck root is made before Vehicle runs so that it heads truckGroup. It gets no
            // transform or collider, only MainVehicleEntity pointing at the driven body. The list
            // then holds the root, the body, the wheels with their spin entities, and last the
            // towed body.
            Entity truckRoot = Prefab(em, truckGroup);
            Entity truck = Vehicle(em, truckGroup, presentation, automatic: false, smoothing: false, mass: 2000f);
            em.AddComponentData(truckRoot, new MainVehicleEntity { Entity = truck });
            Entity towed = Prefab(em, truckGroup);
            // The towed body sits 5.5 m behind the prefab origin and 0.2 m up, with a 1.8 by 1.2
            // by 3 m box.
            em.AddComponentData(towed, LocalTransform.FromPositionRotation(new float3(0f, 0.2f, -5.5f), quaternion.identity));
            em.AddComponentData(towed, new PhysicsCollider { Value = Box(new float3(1.8f, 1.2f, 3f), float3.zero) });
            em.AddComponentData(towed, new PhysicsVelocity());
            em.AddComponentData(towed, new PhysicsMass { Transform = new RigidTransform(quaternion.identity, float3.zero) });
            Group(em, truckRoot, truckGroup);

            // The player and camera get null for the group, which Prefab's null-conditional Add
            // skips, so neither carries a LinkedEntityGroup.
            Entity player = Prefab(em, null);
            em.AddComponentData(player, new PlayerController());
            em.AddComponentData(player, new PlayerInputs { ChangeVehicle = -1 });

            Entity camera = Prefab(em, null);
            em.AddComponentData(camera, LocalTransform.Identity);
            em.AddComponentData(camera, new LocalToWorld());
            em.AddComponentData(camera, new OrbitCamera { Pitch = 15f, Distance = 8f, MinDistance = 3f, MaxDistance = 20f, RotationSpeed = 0.5f, ZoomSpeed = 1f });
            em.AddComponentData(camera, new OrbitCameraControl());

            Entity gameSetup = em.CreateEntity();
            em.AddComponentData(gameSetup, new GameSetup
            {
                PlayerPrefab = player,
                CameraPrefab = camera,
                SpawnPosition = new float3(0f, 0.6f, 0f),
                SpawnRotation = quaternion.identity,
                SpawnPointRandom = new float3(2f, 0f, 2f)
            });
            // The order here sets each prefab's index: the car is entry 0 and the truck root entry
            // 1.
            DynamicBuffer<VehiclePrefab> vehiclePrefabs = em.AddBuffer<VehiclePrefab>(gameSetup);
            vehiclePrefabs.Add(new VehiclePrefab { Prefab = car });
            vehiclePrefabs.Add(new VehiclePrefab { Prefab = truckRoot });
            return gameSetup;
        }

        /// <summary>
        /// Makes one vehicle body prefab with physics, vehicle and control components and four
        /// wheels, and adds every entity it creates to group. automatic selects the automatic
        /// gearbox tuning and wheel protectors; smoothing adds PhysicsGraphicalSmoothing.
        /// </summary>
        private static Entity Vehicle(EntityManager em, List<Entity> group, GameObject presentation, bool automatic, bool smoothing, float mass)
        {
            Entity vehicle = Prefab(em, group);
            em.AddComponentData(vehicle, LocalTransform.Identity);
            em.AddComponentData(vehicle, new LocalToWorld());
            // The body box matches Vehicle.Dimensions and is raised 0.3 m. With half its 0.8 m
            // height below the centre, its bottom sits at y -0.1, just under the wheel mounts at y
            // 0.
            em.AddComponentData(vehicle, new PhysicsCollider { Value = Box(new float3(1.8f, 0.8f, 4.2f), new float3(0f, 0.3f, 0f)) });
            em.AddComponentData(vehicle, new PhysicsVelocity());
            // InverseInertia inverts a solid box's inertia m(a²+b²)/12 over the 1.8 by 0.8 by 4.2
            // m dimensions, with the sums rounded: 0.8²+4.2² is 18.28, 1.8²+4.2² is 20.88 and
            // 1.8²+0.8² is 3.88. For the 1200 kg car the x term is 12/(1200·18.3), about 0.00055.
            em.AddComponentData(vehicle, new PhysicsMass
            {
                Transform = new RigidTransform(quaternion.identity, float3.zero),
                InverseMass = 1f / mass,
                InverseInertia = new float3(12f / (mass * 18.3f), 12f / (mass * 20.9f), 12f / (mass * 3.9f))
            });
            if (smoothing)
                em.AddComponentData(vehicle, new PhysicsGraphicalSmoothing());
            em.AddComponentData(vehicle, new Vehicle { VirtualScale = 1f, SubstepCount = 4, Dimensions = new float3(1.8f, 0.8f, 4.2f) });
            em.AddComponent<VehicleUpdateColliders>(vehicle);
            em.AddComponent<VehicleUpdateWheelData>(vehicle);
            em.AddBuffer<VehicleWheelEvent>(vehicle);
            em.AddComponentData(vehicle, new VehicleControl());
            em.AddComponentData(vehicle, TunedControls(automatic));
            em.AddBuffer<VehicleControlEvent>(vehicle);
            // EngineStartStop is present but disabled from the start, so anything that needs it
            // enabled skips the vehicle until something enables it.
            em.AddComponent<EngineStartStop>(vehicle);
            em.SetComponentEnabled<EngineStartStop>(vehicle, false);
            em.AddComponentData(vehicle, new VehicleManagedObjects { ManagedReferences = new UnityObjectRef<GameObject> { Value = presentation } });

            em.AddBuffer<WheelOnVehicle>(vehicle);
            em.AddBuffer<VehiclePairedWheelsBaking>(vehicle);
            // The front axle is at z 1.4 and the rear at -1.4, with the left wheel made before the
            // right. The WheelOnVehicle buffer therefore reads front-left, front-right, rear-left,
            // rear-right, and VehiclePairedWheelsBaking holds the front pair, then the rear pair.
            foreach (float z in new[] { 1.4f, -1.4f })
            {
                // Only the automatic car passes true for protector, so the truck's wheels get
                // AddWheelProtectorColliders false.
                Entity left = Wheel(em, group, vehicle, new float3(-0.8f, 0f, z), front: z > 0f, protector: automatic);
                Entity right = Wheel(em, group, vehicle, new float3(0.8f, 0f, z), front: z > 0f, protector: automatic);
                em.GetBuffer<VehiclePairedWheelsBaking>(vehicle).Add(new VehiclePairedWheelsBaking { LeftWheel = left, RightWheel = right });
            }
            return vehicle;
        }

        /// <summary>
        /// Creates a wheel prefab and its spin child, both added to group. Fills in the wheel's
        /// setup and control coefficients, appends its WheelOnVehicle entry to the vehicle's
        /// buffer, and returns the wheel entity.
        /// </summary>
        private static Entity Wheel(EntityManager em, List<Entity> group, Entity vehicle, float3 mount, bool front, bool protector)
        {
            Entity wheel = Prefab(em, group);
            Entity spin = Prefab(em, group);
            em.AddComponentData(spin, LocalTransform.Identity);
            em.AddComponentData(spin, new LocalToWorld());
            // Parenting makes the spin entity's LocalTransform relative to the wheel rather than
            // the world.
            em.AddComponentData(spin, new Parent { Value = wheel });

            // The wheel's local position and its SuspensionLocalTransform both use the same mount
            // in vehicle space, with no rotation.
            em.AddComponentData(wheel, LocalTransform.FromPositionRotation(mount, quaternion.identity));
            em.AddComponentData(wheel, new LocalToWorld());
            em.AddComponentData(wheel, new WheelOnVehicleReference());
            // The sphere collider's radius equals the wheel Radius of 0.35 m.
            em.AddComponentData(wheel, new Unity.Vehicles.Wheel
            {
                Radius = 0.35f,
                Width = 0.25f,
                Mass = 20f,
                SuspensionMaxLength = 0.3f,
                SuspensionSpringRate = 30f,
                SuspensionDampingRate = 3000f,
                FrictionCurveMaximum = new float2(0.1f, 1f),
                FrictionCurveMinimum = new float2(0.4f, 0.8f),
                FrictionCircleStrength = 1f,
                AntiRollBarStiffness = 3000f,
                WheelCollider = SphereCollider.Create(new SphereGeometry { Radius = 0.35f }),
                AddWheelProtectorColliders = protector,
                SpinEntity = spin
            });
            // All four wheels take full motor and brake coefficients. Only the front ones steer
            // (MaxSteerAngle 0.6), and only the rear ones take the handbrake, at 1.5.
            em.AddComponentData(wheel, new WheelControl
            {
                MotorTorqueCoefficient = 1f,
                MaxSteerAngle = front ? 0.6f : 0f,
                AckermanCoefficient = 0.1f,
                BrakeTorqueCoefficient = 1f,
                HandbrakeTorqueCoefficient = front ? 0f : 1.5f,
                SpinResistanceTorque = 40f
            });
            // Entries are appended in call order, which fixes each wheel's index in the buffer.
            em.GetBuffer<WheelOnVehicle>(vehicle).Add(new WheelOnVehicle { Entity = wheel, SuspensionLocalTransform = new RigidTransform(quaternion.identity, mount) });
            return wheel;
        }

        /// <summary>
        /// Both vehicles share this tuning. automatic picks Average rather than Maximum engine
        /// angular velocity calculation and turns on the automatic transmission.
        /// </summary>
        private static VehicleControlData TunedControls(bool automatic)
        {
            VehicleControlData controls = new VehicleControlData
            {
                SteerSpeed = 2f,
                SteeringSensitivityLowSpeed = 1f,
                SteeringSensitivityHighSpeed = 0.4f,
                SteeringSensitivitySpeedReference = 30f,
                EngineStartOnThrottle = true,
                EngineMaxTorque = 250f,
                EngineMaxAngularVelocity = 700f,
                EngineIdleAngularVelocity = 80f,
                EngineAngularInertia = 0.2f,
                EngineAngularVelocityCalculation = automatic ? VehicleControlAuthoring.EngineAngularVelocityCalculationType.Average : VehicleControlAuthoring.EngineAngularVelocityCalculationType.Maximum,
                TransmissionIsAutomatic = automatic,
                TransmissionFinalGearRatio = 3.5f,
                TransmissionShiftUpAngularVelocity = 450f,
                TransmissionShiftDownAngularVelocity = 200f,
                SwapThrottleAndBrakeInReverse = true,
                MaxBrakeTorque = 2500f,
                WheelAngularVelocityLimit = 70f,
                AeroDragCoefficient = 0.3f,
                AeroDownforceCoefficient = 0.1f
            };
            SampledCurve torqueCurve = new SampledCurve();
            // Five torque-curve samples that rise to 1 at the middle one and fall back to 0.6 at
            // the end.
            foreach (float sample in new[] { 0.6f, 0.8f, 1f, 0.9f, 0.6f })
                torqueCurve.Samples.Add(sample);
            controls.EngineTorqueCurve = BlobAssetReference<SampledCurve>.Create(torqueCurve);
            // Five forward ratios from 3.2 down to 0.9, added in that order, then one reverse
            // ratio of -3.
            foreach (float ratio in new[] { 3.2f, 2.1f, 1.5f, 1.1f, 0.9f })
                controls.TransmissionForwardGearRatios.Add(ratio);
            controls.TransmissionReverseGearRatios.Add(-3f);
            return controls;
        }

        /// <summary>
        /// Every entity made here carries the Prefab tag, which keeps it out of queries that don't
        /// ask for prefabs; group may be null.
        /// </summary>
        private static Entity Prefab(EntityManager em, List<Entity> group)
        {
            Entity entity = em.CreateEntity();
            em.AddComponent<Prefab>(entity);
            group?.Add(entity);
            return entity;
        }

        /// <summary>
        /// Copies group in order into a new LinkedEntityGroup on root; for both callers the root is
        /// the list's first member.
        /// </summary>
        private static void Group(EntityManager em, Entity root, List<Entity> group)
        {
            DynamicBuffer<LinkedEntityGroup> linkedEntityGroup = em.AddBuffer<LinkedEntityGroup>(root);
            foreach (Entity member in group)
                linkedEntityGroup.Add(new LinkedEntityGroup { Value = member });
        }

        private static BlobAssetReference<Unity.Physics.Collider> Box(float3 size, float3 center)
        {
            // The box gets identity orientation and no bevel radius, so its edges stay sharp.
            return BoxCollider.Create(new BoxGeometry { Center = center, Orientation = quaternion.identity, Size = size });
        }
    }
}
