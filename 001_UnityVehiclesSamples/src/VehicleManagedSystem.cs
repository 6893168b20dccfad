/*
 * Runs three passes per update, in order: spawn presentation for new vehicles, sync transforms and
 * skidmarks, then tear down presentation for vehicles that lost VehicleManagedObjects. Pairing
 * VehicleManagedObjects with VehicleManagedCleanup decides which pass an entity falls into.
 * Cleanup components added in the first pass are played back before the second pass, so a new
 * vehicle is positioned in its first update. Skidmark generator objects are listed on the cleanup
 * component so the last pass can destroy them.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Collections;
using UnityEngine;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// This system creates the vehicle's managed presentation via the instantiation of a
    /// VehicleManagedReferences prefab containing a transform hierarchy and MonoBehaviours, adds the VehicleManagedCleanup
    /// component that contains a managed reference to this prefab instance and the list of skidmark generator objects,
    /// then synchronizes the transform of the main vehicle body and creates skidmarks based on a dictionary of
    /// SkidmarkGenerators. When a vehicle goes away, its managed objects are destroyed.
    /// </summary>
    [UpdateAfter(typeof(TransformSystemGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.LocalSimulation | WorldSystemFilterFlags.ClientSimulation)]
    public partial struct VehicleManagedSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            // OnUpdate reads this singleton's physics world to test whether a wheel's contact body
            // is static.
            state.RequireForUpdate<PhysicsWorldSingleton>();
        }

        public void OnUpdate(ref SystemState state)
        {
            // Structural changes can't be made while iterating a query, so additions and removals
            // are recorded here and played back afterwards.
            var entityCommandBuffer = new EntityCommandBuffer(Allocator.Temp);

            var physicsWorld = SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorld;
            
            bool anyChanges = false;
            
            // An entity with managed objects but no cleanup component has no presentation instance
            // yet.
            foreach (var (vehicleManagedObjects, vehicleEntity) in
                     SystemAPI.Query<VehicleManagedObjects>().WithNone<VehicleManagedCleanup>().WithEntityAccess())
            {
                GameObject vehicleManager = vehicleManagedObjects.ManagedReferences.Value;
                // If the instantiated root lacks VehicleManagedReferences, a null reference is
                // stored and the second pass skips that vehicle.
                VehicleManagedReferences vehicleManagedReferences =
                    GameObject.Instantiate<GameObject>(vehicleManager).GetComponent<VehicleManagedReferences>();
                entityCommandBuffer.AddComponent(vehicleEntity,
                    new VehicleManagedCleanup
                    {
                        ManagedReferences = vehicleManagedReferences
                    });
                
                anyChanges = true;
            }

            // Playback here lets the next query see the newly added cleanup components in this
            // same update. The buffer can't be reused after Dispose, so a fresh one is created for
            // the removals in the third pass.
            if (anyChanges)
            {
                entityCommandBuffer.Playback(state.EntityManager);
                entityCommandBuffer.Dispose();
                entityCommandBuffer = new EntityCommandBuffer(Allocator.Temp);
            }

            foreach (var (localTransform, localToWorld, vehicleManagedCleanup, wheelsOnVehicle, vehicle, vehicleControlData, vehicleControlEvents, entity) in
                     SystemAPI.Query<LocalTransform, LocalToWorld,
                                 VehicleManagedCleanup,
                                 DynamicBuffer<WheelOnVehicle>,
                                 Vehicle,
                                 VehicleControlData,
                                 DynamicBuffer<VehicleControlEvent>>()
                         .WithEntityAccess())
            {
                VehicleManagedReferences vehicleManagedReferences = vehicleManagedCleanup.ManagedReferences;
                // Unity's equality check also treats a destroyed object as null, which skips
                // vehicles whose presentation was destroyed elsewhere.
                if (vehicleManagedReferences == null)
                    continue;
                
                // The rigid transform from LocalToWorld drives the wheel transform calculation,
                // while the GameObject is placed from LocalTransform.
                RigidTransform vehicleRt = new RigidTransform(localToWorld.Rotation, localToWorld.Position);
                vehicleManagedReferences.transform.SetPositionAndRotation(localTransform.Position,
                    localTransform.Rotation);
                
                int numWheels = wheelsOnVehicle.Length;
                
                // Skidmarks are produced only when a generator prefab is assigned, and the
                // dictionary is created on first need.
                if (vehicleManagedReferences.SkidmarkGeneratorPrefab != null)
                {
                    if (vehicleManagedReferences.SkidmarkGenerators == null)
                    {
                        vehicleManagedReferences.SkidmarkGenerators = new ();
                    }
                    
                    for (int wheelIndex = 0; wheelIndex < numWheels; wheelIndex++)
                    {
                        WheelOnVehicle wheel = wheelsOnVehicle[wheelIndex];
                        Wheel wheelConfig = wheel.Wheel;

                        // Each wheel index gets one generator, created the first time that index
                        // is seen.
                        if (!vehicleManagedReferences.SkidmarkGenerators.TryGetValue(wheelIndex,
                                out SkidmarkGenerator newSkidmarkGenerator))
                        {
                            GameObject newSkidmarkGeneratorObject =
                                GameObject.Instantiate<GameObject>(vehicleManagedReferences.SkidmarkGeneratorPrefab,
                                    Vector3.zero, Quaternion.identity);

                            if (newSkidmarkGeneratorObject != null)
                            {
                                // Each generator is a separate root object, so it is recorded here
                                // to be destroyed with the vehicle.
                                vehicleManagedCleanup.SkidmarkGenerators.Add(newSkidmarkGeneratorObject);

                                newSkidmarkGenerator =
                                    newSkidmarkGeneratorObject.GetComponent<SkidmarkGenerator>();
                                vehicleManagedReferences.SkidmarkGenerators.Add(wheelIndex, newSkidmarkGenerator);
                            }
                            else
                            {
                                Debug.LogError("Failed to instantiate a skidmark generator.");
                                // Storing null keeps the key, so later updates find it and neither
                                // retry nor log again; the null generator then fails the check
                                // below.
                                vehicleManagedReferences.SkidmarkGenerators.TryAdd(wheelIndex, null);
                            }
                        }

                        if (newSkidmarkGenerator != null)
                        {
                            // Get required transforms for the wheel
                            VehicleUtilities.GetWheelTransforms(
                                ref vehicleRt,
                                in wheel,
                                out RigidTransform wt,
                                out RigidTransform st,
                                out float3 wheelPos,
                                out float3 worldPos,
                                out float3 right,
                                out float3 tangent,
                                out float3 normal);

                            // Marks are left only on contacts with a hit entity whose rigid body
                            // is static.
                            bool validContact = wheel.WheelHit.Entity != Entity.Null && !VehicleUtilities.IsBodyNonStatic(ref physicsWorld, wheel.WheelHit.RigidBodyIndex);
                            // Skidmarks
                            float skidmarkAmount = wheel.IsGrounded & validContact ?
                                math.saturate(math.saturate(math.lengthsq(wheel.FrictionSlip)) -
                                              vehicleManagedReferences.SkidmarkThreshold) : 0f;
                            // Based on velocity
                            float3 frictionTangent, frictionNormal;
                            // The sliding direction is used only when the friction speed's length
                            // exceeds 0.01, since normalizing a near-zero vector is unstable.
                            if (math.lengthsq(wheel.FrictionSpeed) > 0.0001f)
                            {
                                // The x component runs along the wheel's right axis and y against
                                // its tangent, giving the direction the contact slides.
                                frictionTangent =
                                    math.normalize(right * wheel.FrictionSpeed.x - tangent * wheel.FrictionSpeed.y);
                                // A cross product of nearly parallel vectors is near zero and
                                // can't be normalized, so the wheel normal is used instead once
                                // the dot product reaches 0.99.
                                if (math.dot(frictionTangent, normal) < 0.99f)
                                {
                                    frictionNormal = math.normalize(math.cross(frictionTangent, normal));
                                }
                                else
                                {
                                    frictionNormal = normal;
                                }
                            }
                            else
                            {
                                // Without meaningful sliding, the wheel's own right and tangent
                                // axes orient the mark.
                                frictionTangent = right;
                                frictionNormal = tangent;
                            }

                            // The amount is zero when the wheel is airborne or the contact is
                            // invalid.
                            newSkidmarkGenerator.AddSkidmarkIfNeeded(worldPos,
                                wheel.WheelHit.SurfaceNormal,
                                frictionTangent,
                                frictionNormal,
                                wheelConfig.Width,
                                skidmarkAmount);
                        }
                    }
                }
            }

            // Cleanup remaining after VehicleManagedObjects is gone means the vehicle's
            // presentation must be torn down.
            foreach (var (vehicleManagedCleanup, entity) in SystemAPI
                         .Query<
                             VehicleManagedCleanup>()
                         .WithNone<VehicleManagedObjects>()
                         .WithEntityAccess())
            {
                // Skidmark generators were instantiated without a parent, so destroying the main
                // object leaves them alive and they are destroyed separately below.
                Object.Destroy(vehicleManagedCleanup.ManagedReferences.gameObject);
                for (int skidmarkGeneratorIndex = vehicleManagedCleanup.SkidmarkGenerators.Count - 1;
                     skidmarkGeneratorIndex >= 0;
                     skidmarkGeneratorIndex--)
                {
                    Object.Destroy(vehicleManagedCleanup.SkidmarkGenerators[skidmarkGeneratorIndex]);
                }

                // Removing the component keeps this pass from matching the entity again next
                // update.
                entityCommandBuffer.RemoveComponent<VehicleManagedCleanup>(entity);
            }

            // This applies the removals from the third pass, plus any additions from the first
            // pass when nothing was played back earlier.
            entityCommandBuffer.Playback(state.EntityManager);
            entityCommandBuffer.Dispose();
        }
    }
}
