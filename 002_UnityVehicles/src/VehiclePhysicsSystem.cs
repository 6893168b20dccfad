/*
 * Runs vehicle wheel simulation after the physics step. Each update it refreshes a time singleton
 * and copies wheel settings into the wheel buffer of each flagged vehicle. Then, in parallel per
 * chunk, it casts each wheel's collider to find ground, integrates suspension springs and tyre
 * friction over the vehicle's substeps, and applies the summed impulses to the vehicle body. The
 * reaction impulses each wheel exerts on what it hit go into a NativeStream, one index per chunk,
 * and a final single-threaded job reads them back and applies them to dynamic bodies. The three
 * jobs are chained through state.Dependency, so each sees the writes of the one before, and the
 * stream is disposed once the last one finishes.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Extensions;
using Unity.Physics.Systems;
using Unity.Transforms;
using UnityEngine;

namespace Unity.Vehicles
{
    /// <summary>
    /// Main system for handling vehicle suspension and wheel friction logic
    /// </summary>
    [BurstCompile]
    [UpdateInGroup(typeof(AfterPhysicsSystemGroup))]
    public partial struct VehiclePhysicsSystem : ISystem
    {
        /// <summary>
        /// Registers the update requirements and creates the entity that holds
        /// VehicleTimeSingleton, seeding it with the world's current elapsed and delta time.
        /// </summary>
        [BurstCompile]
        internal void OnCreate(ref SystemState state)
        {
            // The system waits for the physics world singleton. VehicleTimeSingleton is created
            // just below, so that second requirement is met as soon as OnCreate has run.
            state.RequireForUpdate<PhysicsWorldSingleton>();
            state.RequireForUpdate<VehicleTimeSingleton>();

            // Add singleton
            var singletonEntity = state.EntityManager.CreateEntity();
            state.EntityManager.AddComponentData(
                singletonEntity,
                new VehicleTimeSingleton()
                {
                    LastPhysicsUpdateTime = state.WorldUnmanaged.Time.ElapsedTime,
                    LastPhysicsUpdateDeltaTime = state.WorldUnmanaged.Time.DeltaTime
                }
            );
        }

        /// <summary>
        /// Schedules three chained jobs each update: caching wheel data, the parallel per-vehicle
        /// solve, and the single-threaded application of reaction impulses to hit bodies. No job is
        /// completed here, so the work becomes visible only through state.Dependency.
        /// </summary>
        [BurstCompile]
        internal void OnUpdate(ref SystemState state)
        {
            // Vehicles lacking PhysicsVelocity or PhysicsMass do not match the solve query below
            // and are skipped. This check only reports them in the log and does not stop the
            // update.
            if (
                SystemAPI.QueryBuilder().WithAll<Vehicle>().WithNone<PhysicsVelocity>().Build().CalculateEntityCount()
                    > 0
                || SystemAPI.QueryBuilder().WithAll<Vehicle>().WithNone<PhysicsMass>().Build().CalculateEntityCount()
                    > 0
            )
            {
                Debug.LogError(
                    "Error: all vehicle entities must be valid rigidbodies. Ensure the vehicle entities have PhysicsVelocity and PhysicsMass"
                );
            }

            // Time
            RefRW<VehicleTimeSingleton> vehicleTimeSingleton = SystemAPI.GetSingletonRW<VehicleTimeSingleton>();
            // Written every update, so the solve job and any other reader of the singleton get the
            // timestep of the physics step that has just run.
            vehicleTimeSingleton.ValueRW.LastPhysicsUpdateTime = state.WorldUnmanaged.Time.ElapsedTime;
            vehicleTimeSingleton.ValueRW.LastPhysicsUpdateDeltaTime = state.WorldUnmanaged.Time.DeltaTime;

            // Gravity
            float3 gravity = PhysicsStep.Default.Gravity;
            // A PhysicsStep singleton, when one exists, overrides the library default gravity. The
            // value feeds both the per-substep gravity velocity and the rigid-suspension normal
            // load.
            if (SystemAPI.TryGetSingleton(out PhysicsStep physicsStep))
            {
                gravity = physicsStep.Gravity;
            }

            // Mirrors the components taken by SolveVehiclePhysicsJob's Execute, plus Simulate. It
            // is built only to count chunks for the stream.
            EntityQuery query = SystemAPI.QueryBuilder()
                .WithAll<Simulate>()
                .WithAll<LocalTransform, PhysicsMass, PhysicsVelocity>()
                .WithAll<Vehicle, WheelOnVehicle>()
                .Build();

            // One stream index per chunk. SolveVehiclePhysicsJob opens the index equal to its
            // unfilteredChunkIndex, so the count is taken without filtering to cover every index
            // that can be passed in. The allocation comes from the world update allocator and is
            // disposed explicitly below.
            NativeStream deferredImpulses = new NativeStream(
                query.CalculateChunkCountWithoutFiltering(),
                state.WorldUpdateAllocator
            );

            // Update wheel data
            UpdateWheelDataJob updateWheelDataJob = new UpdateWheelDataJob()
            {
                WheelLookup = SystemAPI.GetComponentLookup<Wheel>(true)
            };
            // Scheduled before the solve so that the Wheel copies held in each WheelOnVehicle are
            // current when the solve reads them.
            state.Dependency = updateWheelDataJob.Schedule(state.Dependency);

            // Deferred simulation job
            SolveVehiclePhysicsJob solveVehiclePhysicsJob = new SolveVehiclePhysicsJob
            {
                VehicleTimeSingleton = vehicleTimeSingleton.ValueRW,
                Gravity = gravity,
                PhysicsWorld = SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorld,
                DeferredImpulses = deferredImpulses.AsWriter()
            };
            // Runs in parallel across chunks. VehicleTimeSingleton is copied into the job by
            // value, so the job sees the times set above.
            state.Dependency = solveVehiclePhysicsJob.ScheduleParallel(state.Dependency);

            // Deferred impulses
            ApplyDeferredImpulsesJob applyDeferredImpulsesJob = new ApplyDeferredImpulsesJob
            {
                PhysicsVelocityLookup = SystemAPI.GetComponentLookup<PhysicsVelocity>(false),
                PhysicsMassLookup = SystemAPI.GetComponentLookup<PhysicsMass>(true),
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(true),
                DeferredImpulses = deferredImpulses.AsReader()
            };
            // Single-threaded, so impulses from several vehicles landing on the same body are
            // added one after another instead of racing on its PhysicsVelocity.
            state.Dependency = applyDeferredImpulsesJob.Schedule(state.Dependency);
            // Disposal waits until the apply job, the stream's last reader, completes.
            deferredImpulses.Dispose(state.Dependency);
        }

        /// <summary>
        /// Samples a piecewise-linear tyre friction curve at slip t: a rise from (0, 0) to the peak
        /// curveMaximum, a straight line down to curveMinimum, then flat at curveMinimum.y. With
        /// curveMaximum (0.2, 1) and curveMinimum (0.6, 0.5), t 0.1 gives 0.5, t 0.4 gives 0.75 and
        /// t 0.8 gives 0.5. The result is a coefficient that callers multiply by the normal load
        /// fz.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float EvaluateFrictionCurve(float t, in float2 curveMaximum, in float2 curveMinimum)
        {
            // Non-positive slip, or a non-positive x on either key point, yields no friction. This
            // also keeps the division by curveMaximum.x below from ever seeing zero.
            if (t <= 0f || curveMaximum.x <= 0f || curveMinimum.x <= 0f)
            {
                return 0f;
            }

            // Past the minimum key point the curve stays flat at its tail value.
            if (t > curveMinimum.x)
            {
                return curveMinimum.y;
            }

            if (t > 0f && t <= curveMaximum.x)
            {
                // Rising segment, linear from zero at slip 0 up to the peak value at
                // curveMaximum.x.
                return math.lerp(0, curveMaximum.y, t / curveMaximum.x);
            }

            if (t > curveMaximum.x && t <= curveMinimum.x)
            {
                // Falling segment between the two key points. It is reached only when
                // curveMaximum.x is below curveMinimum.x.
                return math.lerp(curveMaximum.y, curveMinimum.y, (t - curveMaximum.x) / (curveMinimum.x - curveMaximum.x));
            }

            return 0f;
        }

        /// <summary>
        /// Caches wheel info in its buffer
        /// </summary>
        [BurstCompile]
        [WithAll(typeof(Simulate), typeof(VehicleUpdateWheelData), typeof(Vehicle))]
        internal partial struct UpdateWheelDataJob : IJobEntity
        {
            [ReadOnly]
            internal ComponentLookup<Wheel> WheelLookup;

            /// <summary>
            /// Runs only for vehicles whose VehicleUpdateWheelData is enabled. It copies each
            /// referenced wheel entity's Wheel component into its WheelOnVehicle entry, then
            /// disables the flag so the copy is not repeated until the flag is enabled again. The
            /// solve job reads wheel settings only from these cached copies.
            /// </summary>
            private void Execute(ref DynamicBuffer<WheelOnVehicle> vehicleWheels, EnabledRefRW<VehicleUpdateWheelData> updateWheelData)
            {
                // Cache wheel info in WheelOnVehicle buffers
                for (int i = 0; i < vehicleWheels.Length; i++)
                {
                    WheelOnVehicle vehicleWheel = vehicleWheels[i];

                    WheelLookup.TryGetComponent(vehicleWheel.Entity, out vehicleWheel.Wheel);

                    // The entry is a struct copy, so it must be written back for the change to
                    // persist in the buffer.
                    vehicleWheels[i] = vehicleWheel;
                }

                // Clearing the enabled bit removes the vehicle from this job's matches on later
                // updates.
                updateWheelData.ValueRW = false;
            }
        }

        /// <summary>
        /// Deferred simulation job used to compute suspension and friction impulses, and apply them at the end at a per-vehicle level
        /// </summary>
        [BurstCompile]
        [WithAll(typeof(Simulate))]
        public partial struct SolveVehiclePhysicsJob : IJobEntity, IJobEntityChunkBeginEnd
        {
            /// <summary>
            /// By-value copy of the time singleton taken at scheduling. Only its delta time is read
            /// by this job.
            /// </summary>
            public VehicleTimeSingleton VehicleTimeSingleton;
            public float3 Gravity;
            /// <summary>
            /// Collision world used for the wheel collider casts and passed along when looking up
            /// the velocity of hit bodies.
            /// </summary>
            [ReadOnly]
            public PhysicsWorld PhysicsWorld;
            /// <summary>
            /// Receives the reaction impulses. Safety checks are off because parallel chunks write
            /// at the same time, each inside its own foreach index opened in OnChunkBegin and
            /// closed in OnChunkEnd.
            /// </summary>
            [NativeDisableParallelForRestriction]
            [NativeDisableContainerSafetyRestriction]
            public NativeStream.Writer DeferredImpulses;

            // Reusable per-thread temp array for substepping optimizations
            [NativeDisableParallelForRestriction]
            [NativeDisableContainerSafetyRestriction]
            NativeList<TmpVehicleWheelData> _tmpVehicleWheelDatas;

            /// <summary>
            /// Solves one vehicle in three passes. A setup pass casts each wheel and caches
            /// per-wheel frame data in _tmpVehicleWheelDatas. A substep loop computes suspension
            /// and friction impulses per wheel and applies their sum to the vehicle's velocity. A
            /// final pass advances wheel rotation and emits each wheel's reaction impulse. Each
            /// substep changes physicsVelocity, so later substeps read the velocities produced by
            /// earlier ones.
            /// </summary>
            private void Execute(
                Entity entity,
                in LocalTransform transform,
                in PhysicsMass physicsMass,
                ref PhysicsVelocity physicsVelocity,
                ref Vehicle vehicle,
                ref DynamicBuffer<WheelOnVehicle> vehicleWheelsBuffer
            )
            {
                // Body transform at the start of the solve. Wheel suspension frames are derived
                // from it once, in the setup pass, and reused by every substep.
                RigidTransform currentVehicleRbTransform = new RigidTransform(transform.Rotation, transform.Position);

                // Initializations
                _tmpVehicleWheelDatas.Clear();
                // The scratch list is cleared and resized so its entries line up one-to-one with
                // the wheel buffer, with every field zeroed. Fields such as HitRigidbodyVelocity
                // stay zero unless a grounded hit sets them.
                _tmpVehicleWheelDatas.Resize(vehicleWheelsBuffer.Length, NativeArrayOptions.ClearMemory);
                for (int i = 0; i < vehicleWheelsBuffer.Length; i++)
                {
                    WheelOnVehicle wheelOnVehicle = vehicleWheelsBuffer[i];
                    TmpVehicleWheelData wd = _tmpVehicleWheelDatas[i];
                    Wheel wheelComp = wheelOnVehicle.Wheel;

                    // Hit info
                    wheelOnVehicle.IsGrounded = false;
                    // Per-frame outputs are reset before the cast, so an ungrounded wheel carries
                    // a default hit and zero impulses and friction speed.
                    wheelOnVehicle.WheelHit = new ColliderCastHit();
                    wheelOnVehicle.SuspensionImpulse = float3.zero;
                    wheelOnVehicle.FrictionImpulse = float3.zero;
                    wheelOnVehicle.FrictionSpeed = float2.zero;

                    // Transforms
                    wd.UpdateSuspensionTransform(currentVehicleRbTransform, wheelOnVehicle);

                    // Cache some useful stuff
                    wheelComp.Radius = wheelComp.Radius < math.EPSILON ? math.EPSILON : wheelComp.Radius;
                    // The radius was floored at math.EPSILON just above, which keeps this inverse
                    // finite.
                    wd.InvRadius = 1f / wheelComp.Radius;
                    // Moment of inertia is modelled as m·r². A 20 kg wheel of radius 0.35 gives
                    // 2.45 and an inverse of about 0.41. It is floored at EPSILON so a massless
                    // wheel still has a finite inverse.
                    wd.MomentOfInertia = wheelComp.Mass * wheelComp.Radius * wheelComp.Radius;
                    wd.MomentOfInertia = wd.MomentOfInertia < math.EPSILON ? math.EPSILON : wd.MomentOfInertia;
                    wd.InvMomentOfInertia = 1f / wd.MomentOfInertia;

                    // Wheel collider cast (for suspension)
                    if (wheelComp.WheelCollider.IsCreated)
                    {
                        // Clamp min wheel ray length
                        float suspensionMaxLength = wheelComp.SuspensionMaxLength;
                        // The cast is at least 5% of the radius long, so a zero or tiny suspension
                        // still casts far enough to detect contact. A radius of 0.4 gives 0.02.
                        float minLength = wheelComp.Radius * 0.05f;
                        if (suspensionMaxLength < minLength)
                        {
                            suspensionMaxLength = minLength;
                        }

                        // Physics collider cast
                        ColliderCastInput input = new ColliderCastInput(
                            wheelComp.WheelCollider,
                            wd.SteeredSuspensionWorldTransform.pos,
                            wd.SteeredSuspensionWorldTransform.pos
                                + wd.SteeredSuspensionWorldDirection * suspensionMaxLength,
                            wd.WheelWorldTransform.rot);
                        // The sweep starts at the steered suspension origin, runs along the
                        // suspension direction and is oriented by the wheel's world rotation.
                        WheelClosestHitCollector collector = new WheelClosestHitCollector(entity);
                        // When the cast hits nothing, the suspension is set fully extended.
                        if (PhysicsWorld.CastCollider(
                                input,
                                ref collector
                            ))
                        {
                            // Discard hits with normals opposite to surface normal
                            const float backwardsHitDotProductThreshold = 0f;
                            // Hits whose surface normal does not point above the wheel's up plane
                            // (dot product not above zero) are ignored, and the wheel stays
                            // ungrounded this frame.
                            if (math.dot(collector.ClosestHit.SurfaceNormal, wd.WheelUp) > backwardsHitDotProductThreshold)
                            {
                                wheelOnVehicle.WheelHit = collector.ClosestHit;
                                wheelOnVehicle.IsGrounded = true;
                                // Length is the hit fraction times the cast length, clamped back
                                // into [0, SuspensionMaxLength]; fraction 0.5 on a 0.3 cast gives
                                // 0.15. When the cast was lengthened to the 5% minimum, a hit
                                // beyond the real maximum reads as fully extended.
                                wheelOnVehicle.SuspensionLength =
                                    math.clamp(
                                        wheelOnVehicle.WheelHit.Fraction * suspensionMaxLength,
                                        0f,
                                        wheelComp.SuspensionMaxLength
                                    ); // Note: unclamped from min length

                                // Cache additional data about grounded wheel
                                VehicleUtilities.GetHitBodyVelocity(
                                    PhysicsWorld, wheelOnVehicle.WheelHit, out wd.HitRigidbodyVelocity);
                            }
                        }
                        else
                        {
                            // Fallback when not hitting anything
                            wheelOnVehicle.SuspensionLength = wheelComp.SuspensionMaxLength;
                        }
                    }

                    // Clamp inputs
                    wheelOnVehicle.BrakeTorque = math.clamp(wheelOnVehicle.BrakeTorque, 0f, float.PositiveInfinity);

                    // Negative brake torque was clamped to zero just above. Any braking overrides
                    // the motor, and the zeroed MotorTorque is written back to the buffer with the
                    // rest of the entry.
                    if (wheelOnVehicle.BrakeTorque != 0f)
                    {
                        wheelOnVehicle.MotorTorque = 0f;
                    }

                    // Sub-frame update of transforms
                    wd.UpdateWheelTransforms(wheelOnVehicle);

                    // Prepare substepping
                    wd.SubsteppedSuspensionLength = wheelOnVehicle.SuspensionLength;

                    // Apply to buffer
                    vehicleWheelsBuffer[i] = wheelOnVehicle;
                    // From here the scratch entries hold the frame's wheel transforms, inverses,
                    // hit body velocity and starting SubsteppedSuspensionLength. The substeps
                    // integrate that length without touching the buffer's SuspensionLength.
                    _tmpVehicleWheelDatas[i] = wd;
                }

                // Apply forces for each wheel
                float simulationTimestep = vehicle.SubstepCount == 0
                    ? VehicleTimeSingleton.LastPhysicsUpdateDeltaTime
                    : VehicleTimeSingleton.LastPhysicsUpdateDeltaTime / vehicle.SubstepCount;
                // The physics delta is split evenly over SubstepCount; 0.02 s over 4 substeps
                // gives 0.005 s and an inverse of 200. A SubstepCount of 0 skips the solve loop,
                // so no wheel forces are applied. A zero timestep gives a zero inverse rather than
                // dividing by zero.
                float simulationInvTimestep = simulationTimestep == 0f ? 0f : 1f / simulationTimestep;
                // Gravity as the velocity change over one substep, added to the suspension
                // velocity below.
                float3 substepped_gravityImpulse = Gravity * simulationTimestep;

                // Each substep runs the wheel's longitudinal friction and spin solve in this many
                // smaller iterations. At 0.005 s per substep, each iteration spans about 0.00042
                // s.
                const int frictionSolveIterations = 12; // Higher number means more accuracy, but more perf cost
                // Each iteration's friction force is weighted by this, so the twelve contributions
                // average into one substep force.
                float invFrictionSolveIterations = 1f / frictionSolveIterations;
                float angularVelocityDelta_solverStepTimestep = simulationTimestep / frictionSolveIterations;

                // Each pass first computes every wheel's step impulses, then sums them and applies
                // them to the body, so all wheels in a substep read the same body velocity.
                for (int solveIndex = 0; solveIndex < vehicle.SubstepCount; solveIndex++)
                {
                    // Suspension
                    for (int i = 0; i < vehicleWheelsBuffer.Length; i++)
                    {
                        WheelOnVehicle wheelOnVehicle = vehicleWheelsBuffer[i];
                        TmpVehicleWheelData wd = _tmpVehicleWheelDatas[i];
                        Wheel wheelComp = wheelOnVehicle.Wheel;

                        float fz = 0f;

                        // Friction speed at the contact point
                        float3 contactVelocity = MathUtilities.ProjectOnPlane(
                            physicsVelocity.GetLinearVelocity(
                                physicsMass,
                                transform.Position,
                                transform.Rotation,
                                wd.CenteredThreadPoint
                            ) - wd.HitRigidbodyVelocity,
                            wheelOnVehicle.WheelHit.SurfaceNormal);
                        // Contact velocity is the body's velocity at the contact point relative to
                        // the hit body, flattened onto the ground plane. FrictionSpeed.x is its
                        // component along the wheel's forward axis and FrictionSpeed.y along its
                        // right axis.
                        wheelOnVehicle.FrictionSpeed.x = math.dot(contactVelocity, wd.WheelForward);
                        wheelOnVehicle.FrictionSpeed.y = math.dot(contactVelocity, wd.WheelRight);
                        // Absolute speeds kept for the speed-limit and static friction checks
                        // later in this substep.
                        float2 absFrictionSpeed = new float2(
                            math.abs(wheelOnVehicle.FrictionSpeed.x),
                            math.abs(wheelOnVehicle.FrictionSpeed.y));

                        // Suspension physics
                        {
                            // Only grounded wheels produce suspension force. Otherwise fz, the
                            // normal load that scales every friction term, stays zero and those
                            // terms vanish.
                            if (wheelOnVehicle.IsGrounded)
                            {
                                // Relative velocity at spring position
                                float3 relativeVelocityAtRaycast = physicsVelocity.GetLinearVelocity(
                                    physicsMass,
                                    transform.Position,
                                    transform.Rotation,
                                    wd.SteeredSuspensionWorldTransform.pos
                                );
                                // One substep of gravity velocity is added and the ground body's
                                // velocity removed, so the length change follows the motion
                                // relative to the ground along the normal.
                                relativeVelocityAtRaycast += substepped_gravityImpulse; // Account for gravity
                                relativeVelocityAtRaycast -= wd.HitRigidbodyVelocity;

                                // Update suspension
                                float prevSuspensionLength = wd.SubsteppedSuspensionLength;
                                // Integrates the normal component of that velocity over the
                                // substep and keeps the result within [0, SuspensionMaxLength].
                                // Motion into the ground shortens the suspension.
                                wd.SubsteppedSuspensionLength +=
                                    math.dot(relativeVelocityAtRaycast, wheelOnVehicle.WheelHit.SurfaceNormal)
                                    * simulationTimestep;
                                wd.SubsteppedSuspensionLength = math.clamp(
                                    wd.SubsteppedSuspensionLength,
                                    0f,
                                    wheelComp.SuspensionMaxLength
                                );

                                // Compute suspension impulse scale
                                const float kgToGrams = 1000f;
                                // SuspensionSpringRate is multiplied by 1000 before use, so the
                                // spring term is compression times rate times 1000.
                                float suspensionSpringRateGrams = wheelComp.SuspensionSpringRate * kgToGrams;
                                float t = (wheelComp.SuspensionMaxLength - wd.SubsteppedSuspensionLength)
                                          * suspensionSpringRateGrams;
                                // Damping opposes the change in length: a shrinking suspension
                                // gives a negative term that raises t, and an extending one lowers
                                // it. With max 0.3, length 0.2 and rate 50, t is 5000. A length
                                // change of -0.001 over 0.005 s with damping rate 1000 gives -200,
                                // so t becomes 5200.
                                float springDampingImpulse = (wd.SubsteppedSuspensionLength - prevSuspensionLength) *
                                                                  simulationInvTimestep *
                                                                  wheelComp.SuspensionDampingRate;
                                t -= springDampingImpulse; // Subtract the damping impulse
                                // Clamped non-negative because the spring only pushes the body
                                // away from the ground, never pulls it. With the example above and
                                // a 0.005 s substep, the step impulse is 26 along the surface
                                // normal.
                                t = math.clamp(t, 0f, float.PositiveInfinity);

                                // Cache substep impulse
                                wd.SuspensionStepImpulse = t * simulationTimestep * wheelOnVehicle.WheelHit.SurfaceNormal;

                                // Cumulate substeps impulses/torque for the wheel only
                                wheelOnVehicle.SuspensionImpulse += wd.SuspensionStepImpulse;
                                // The spring force also becomes the wheel's normal load for
                                // friction. If SuspensionMaxLength is zero or less, the block
                                // below replaces it with the vehicle's effective mass along the
                                // suspension direction times gravity along that direction.
                                fz = math.clamp(t, 0f, float.PositiveInfinity);
                            }
                            else
                            {
                                // Ungrounded wheels contribute no suspension impulse.
                                wheelOnVehicle.SuspensionImpulse = float3.zero;
                                wd.SuspensionStepImpulse = float3.zero;
                            }
                        }

                        // Rigid ground correction
                        if (wheelComp.SuspensionMaxLength <= 0f && wheelOnVehicle.IsGrounded)
                        {
                            // Use the effective mass along the suspension direction as the normal force
                            fz = physicsMass.GetEffectiveMass(
                                     physicsMass.Transform.pos,
                                     physicsMass.Transform.rot,
                                     wd.SteeredSuspensionWorldDirection,
                                     wd.CenteredThreadPoint
                                 )
                                 * math.dot(Gravity, wd.SteeredSuspensionWorldDirection);
                        }

                        // Compute friction force maxima
                        float xFrictionValue = math.abs(wheelOnVehicle.FrictionSlip.x);
                        // The caps use the slip left by the previous substep or frame, not this
                        // substep's value. Below the curve's peak slip the cap is the full peak
                        // coefficient times fz; beyond it the cap is the curve value times fz.
                        float yFrictionValue = math.abs(wheelOnVehicle.FrictionSlip.y);
                        float2 fMax = new float2(
                            xFrictionValue < wheelComp.FrictionCurveMaximum.x
                                ? wheelComp.FrictionCurveMaximum.y * fz
                                : EvaluateFrictionCurve(
                                    xFrictionValue,
                                    in wheelComp.FrictionCurveMaximum,
                                    in wheelComp.FrictionCurveMinimum
                                ) * fz,
                            yFrictionValue < wheelComp.FrictionCurveMaximum.x
                                ? wheelComp.FrictionCurveMaximum.y * fz
                                : EvaluateFrictionCurve(
                                    yFrictionValue,
                                    in wheelComp.FrictionCurveMaximum,
                                    in wheelComp.FrictionCurveMinimum
                                ) * fz
                        );
                        
                        // Compute FrictionSlip
                        {
                            // Lateral slip is the slip angle scaled so that 90 degrees maps to
                            // about 1; lateral speed 1 at forward speed 1 gives 45 degrees and a
                            // slip of about 0.5. Forward speed is floored at VirtualScale, so a
                            // nearly stopped wheel does not get a near-90-degree slip from tiny
                            // sideways motion.
                            float longitudinalRightDirCheck =
                                math.abs(wheelOnVehicle.FrictionSpeed.x) < vehicle.VirtualScale
                                    ? vehicle.VirtualScale
                                    : math.abs(wheelOnVehicle.FrictionSpeed.x);

                            // Set slip
                            wheelOnVehicle.FrictionSlip.y = wheelOnVehicle.IsGrounded
                                ? math.atan2(wheelOnVehicle.FrictionSpeed.y, longitudinalRightDirCheck) *
                                  Mathf.Rad2Deg *
                                  0.01111f
                                : 0f; // Left (positive) or right (negative)
                        }
                        
                        // Compute sustained friction impulse
                        var fSustainedMax = new float2(0f, (wheelOnVehicle.FrictionSlip.y >= 0f ? -1f : 1f) *
                                EvaluateFrictionCurve(
                                    math.abs(wheelOnVehicle.FrictionSlip.y),
                                    in wheelComp.FrictionCurveMaximum,
                                    in wheelComp.FrictionCurveMinimum) *
                                fz);

                        // Sub-step relaxation solve
                        {
                            // At this point fSustainedMax.y holds the curve's lateral force at the
                            // current lateral slip, signed against the slip, and fSustainedMax.x
                            // starts at zero. This factor is the wheel's angular velocity change
                            // per unit torque over one iteration. Times the radius, it turns a
                            // ground force into the spin change that force causes.
                            float inertiaTensorAroundWheelAxis = wd.InvMomentOfInertia * angularVelocityDelta_solverStepTimestep;
                            float invTorqueLeverArm = wheelComp.Radius * inertiaTensorAroundWheelAxis;
                            
                            // Motor and brake torques converted into per-iteration angular
                            // velocity steps.
                            float angMotorTorqueDelta = wheelOnVehicle.MotorTorque * inertiaTensorAroundWheelAxis;
                            float angBrakeTorqueDelta = wheelOnVehicle.BrakeTorque * inertiaTensorAroundWheelAxis;

                            // Slip denominator: it keeps the sign of the forward speed but has a
                            // magnitude of at least 0.2 whenever that speed is nonzero, so -0.05
                            // becomes -0.2. This keeps slip from blowing up at low speed.
                            float nonZero_xFrictionSpeed =
                                math.clamp(math.abs(wheelOnVehicle.FrictionSpeed.x), 0.2f, float.PositiveInfinity)
                                * math.sign(wheelOnVehicle.FrictionSpeed.x);

                            // Each iteration spins the wheel up by the motor, lets ground friction
                            // pull the tread speed toward the ground speed, and applies the brake,
                            // while averaging the friction force the body receives.
                            for (int i_count = 0; i_count < frictionSolveIterations; ++i_count)
                            {
                                // Motor torque is skipped while braking; setup also zeroes
                                // MotorTorque whenever BrakeTorque is nonzero.
                                if (wheelOnVehicle.BrakeTorque == 0f)
                                {
                                    wheelOnVehicle.AngularVelocity += angMotorTorqueDelta;
                                }

                                if (wheelOnVehicle.IsGrounded)
                                {
                                    // Longitudinal friction between the wheel and the ground
                                    {
                                        // Positive when the tread moves forward faster than the
                                        // ground under it (wheelspin), negative when it lags
                                        // behind (skid).
                                        float tangentialVelocityDelta =
                                            wheelOnVehicle.AngularVelocity * wheelComp.Radius - wheelOnVehicle.FrictionSpeed.x;
                                        
                                        wheelOnVehicle.FrictionSlip.x = tangentialVelocityDelta / nonZero_xFrictionSpeed;
                                        
                                        // The ground force takes the sign of the mismatch and a
                                        // magnitude of fz times the curve at the current slip.
                                        // Subtracting its effect from the spin shrinks the
                                        // mismatch, and one twelfth of it goes into the
                                        // longitudinal force the body receives.
                                        float unclampedFproj = math.sign(tangentialVelocityDelta)
                                                               * fz
                                                               * EvaluateFrictionCurve(
                                                                   math.abs(wheelOnVehicle.FrictionSlip.x),
                                                                   wheelComp.FrictionCurveMaximum,
                                                                   wheelComp.FrictionCurveMinimum);
                                        
                                        wheelOnVehicle.AngularVelocity -= unclampedFproj * invTorqueLeverArm;
                                        fSustainedMax.x += unclampedFproj * invFrictionSolveIterations;
                                    }
                                }

                                // Brake
                                {
                                    if (wheelOnVehicle.BrakeTorque > 0f)
                                    {
                                        float prevSpd = wheelOnVehicle.AngularVelocity;
                                        // Braking moves the spin one step toward zero. If a
                                        // nonzero spin would cross zero, it is set to exactly
                                        // zero, so the brake does not reverse a turning wheel.
                                        wheelOnVehicle.AngularVelocity -=
                                            wheelOnVehicle.AngularVelocity > 0f ? angBrakeTorqueDelta : -angBrakeTorqueDelta;

                                        if (prevSpd < 0f && wheelOnVehicle.AngularVelocity >= 0f ||
                                            prevSpd > 0f && wheelOnVehicle.AngularVelocity <= 0f)
                                        {
                                            wheelOnVehicle.AngularVelocity = 0f;
                                        }
                                    }
                                }
                            }

                            {
                                // Slip is recomputed once from the final spin, so the stored value
                                // matches the end of the relaxation. An airborne wheel reports
                                // zero longitudinal slip.
                                wheelOnVehicle.FrictionSlip.x = wheelOnVehicle.IsGrounded
                                    ? (wheelOnVehicle.AngularVelocity * wheelComp.Radius - wheelOnVehicle.FrictionSpeed.x)
                                    / nonZero_xFrictionSpeed
                                    : 0f;
                            }
                        }

                        // Clamp longitudinal friction to the applied torque
                        {
                            // At this point the longitudinal force is capped at the wheel's torque
                            // divided by its radius: brake torque while braking, otherwise motor
                            // torque. With no torque, the relaxation force is discarded here. 300
                            // N·m at radius 0.3 gives a cap of ±1000.
                            if (wheelOnVehicle.BrakeTorque > 0f)
                            {
                                float frictionFwImpulseMax = wheelOnVehicle.BrakeTorque * wd.InvRadius;
                                fSustainedMax.x = math.clamp(fSustainedMax.x, -frictionFwImpulseMax, frictionFwImpulseMax);
                            }
                            else
                            {
                                float frictionFwImpulseMax =
                                    math.abs(wheelOnVehicle.MotorTorque) * wd.InvRadius; // 0 torque = 0 impulse
                                fSustainedMax.x = math.clamp(fSustainedMax.x, -frictionFwImpulseMax, frictionFwImpulseMax);
                            }
                        }

                        // Clamp slip
                        wheelOnVehicle.FrictionSlip.x = math.clamp(wheelOnVehicle.FrictionSlip.x, -1f, 1f);
                        // Both slips are kept in [-1, 1]. The stored values seed the friction caps
                        // of the next substep.
                        wheelOnVehicle.FrictionSlip.y = math.clamp(wheelOnVehicle.FrictionSlip.y, -1f, 1f);

                        // Max RPM
                        if (wheelOnVehicle.AngularVelocityLimit != 0f)
                        {
                            // A nonzero AngularVelocityLimit caps the spin in both directions.
                            wheelOnVehicle.AngularVelocity = math.clamp(
                                wheelOnVehicle.AngularVelocity,
                                -wheelOnVehicle.AngularVelocityLimit,
                                wheelOnVehicle.AngularVelocityLimit);

                            // Oppose sliding force on grounded wheels
                            if (wheelOnVehicle.IsGrounded)
                            {
                                // A grounded wheel moving over the ground faster than the limit
                                // allows gets a braking force. A limit of 100 rad/s at radius 0.3
                                // allows 30 m/s, so travelling at 32 m/s adds 2·fz against the
                                // direction of travel.
                                float linearVelocityLimit =
                                    wheelOnVehicle.AngularVelocityLimit * wheelComp.Radius;
                                float frictionSlideDelta = absFrictionSpeed.x - linearVelocityLimit;
                                if (frictionSlideDelta > 0f)
                                {
                                    float signedForce = fz * frictionSlideDelta *
                                                        (wheelOnVehicle.FrictionSpeed.x >= 0f ? -1f : 1f);

                                    fSustainedMax.x += signedForce;
                                }
                            }
                        }

                        // Static friction enforce
                        {
                            const float staticFrictionDetectionMultiplier = 0.2f;
                            const float staticFrictionFallbackMaxAngularVelocity = 0.5f;

                            // Static friction needs the wheel grounded, unpowered and not opted
                            // out this frame. It must also be nearly still in both directions,
                            // below 0.2 × VirtualScale (0.2 m/s at scale 1), and spinning slower
                            // than 0.5 rad/s.
                            float wheelVelDetect = vehicle.VirtualScale * staticFrictionDetectionMultiplier;
                            bool isOnPoint = !wheelOnVehicle.DisableStaticFrictionSingleFrame
                                          && wheelOnVehicle.IsGrounded
                                          && absFrictionSpeed.x < wheelVelDetect
                                          && absFrictionSpeed.y < wheelVelDetect
                                          && wheelOnVehicle.MotorTorque == 0f
                                          && math.abs(wheelOnVehicle.AngularVelocity) < staticFrictionFallbackMaxAngularVelocity;

                            if (isOnPoint)
                            {
                                // The first qualifying substep records the contact point as an
                                // anchor. Later ones, while the conditions hold, move the anchor
                                // with the hit body's motion in the wheel's ground plane and let a
                                // spring pull the wheel back to it.
                                if (wheelOnVehicle.StaticFrictionReferenceIsSet == false)
                                {
                                    wheelOnVehicle.StaticFrictionReferenceIsSet = true;
                                    wheelOnVehicle.StaticFrictionRefPosition = wd.CenteredThreadPoint;
                                }
                                else
                                {
                                    // Update ref position to compensate for moving hit bodies
                                    wheelOnVehicle.StaticFrictionRefPosition +=
                                        MathUtilities.ProjectOnPlane(
                                            wd.HitRigidbodyVelocity * simulationTimestep,
                                            wd.WheelUp);

                                    // Add a strong force that pushes back to that position
                                    const float staticFrictionStiffness =
                                        10000f; // Higher means it takes more force to move an object at rest

                                    // Spring force is the offset from the anchor in the wheel's
                                    // ground plane times 10000, fz and the substep time. A 1 mm
                                    // offset with fz 5000 over 0.005 s gives about 250, which is
                                    // then split into forward and right components.
                                    float3 springForce = MathUtilities
                                                             .ProjectOnPlane(
                                                                 wheelOnVehicle.StaticFrictionRefPosition -
                                                                 wd.CenteredThreadPoint,
                                                                 wd.WheelUp)
                                                         * staticFrictionStiffness
                                                         * fz
                                                         * simulationTimestep;

                                    fSustainedMax.x += math.dot(springForce, wd.WheelForward);
                                    fSustainedMax.y += math.dot(springForce, wd.WheelRight);
                                }
                            }
                            else
                            {
                                // Leaving the conditions drops the anchor, so the next still
                                // period records a new one.
                                wheelOnVehicle.StaticFrictionReferenceIsSet = false;
                            }
                        }

                         // Clamp impulses
                        {
                            // The one-frame opt-out is cleared after it was read above. It
                            // therefore affects only the first substep after it was set.
                            wheelOnVehicle.DisableStaticFrictionSingleFrame = false;

                            // Every contribution added so far (relaxation, speed limit, static
                            // spring) is cut to the per-axis caps from the friction curve.
                            fSustainedMax.x = math.clamp(fSustainedMax.x, -fMax.x, fMax.x);
                            fSustainedMax.y = math.clamp(fSustainedMax.y, -fMax.y, fMax.y);

                            // Friction circle. Reduces lateral slip force when there's high longitudinal slip.
                            float wheelEffectiveness =
                                math.saturate(
                                    math.abs(wheelOnVehicle.FrictionSlip.x) / wheelComp.FrictionCurveMaximum.x
                                ) * wheelComp.FrictionCircleStrength;
                            // The friction circle scales lateral force by 1 minus the cube of
                            // (longitudinal slip over peak slip, saturated to 1, times
                            // FrictionCircleStrength). Slip 0.1 with peak 0.2 and strength 1 gives
                            // 0.5, which keeps 87.5% of the lateral force.
                            fSustainedMax.y *= 1f - math.pow(wheelEffectiveness, 3f);
                        }

                        // Apply impulses
                        {
                            // Forces become impulses over the substep along the wheel's forward
                            // and right axes. The per-step value drives the body below, and the
                            // frame total feeds the deferred reaction.
                            wd.FrictionStepImpulse = (fSustainedMax.x * wd.WheelForward + fSustainedMax.y * wd.WheelRight) * simulationTimestep;
                            wheelOnVehicle.FrictionImpulse += wd.FrictionStepImpulse;
                        }

                        // Apply back to buffer
                        vehicleWheelsBuffer[i] = wheelOnVehicle;
                        // Written back so the summing pass and later substeps see this substep's
                        // values.
                        _tmpVehicleWheelDatas[i] = wd;
                    }

                    float3 impulseSum = float3.zero;
                    float3 torqueSum = float3.zero;
                    // Torques are taken about the world-space centre of mass at the start-of-solve
                    // transform.
                    float3 worldCenterOfMass = transform.TransformPoint(physicsMass.CenterOfMass);
                    for (int i = 0; i < vehicleWheelsBuffer.Length; i++)
                    {
                        WheelOnVehicle wheelOnVehicle = vehicleWheelsBuffer[i];
                        TmpVehicleWheelData wd = _tmpVehicleWheelDatas[i];
                        Wheel wheelComp = wheelOnVehicle.Wheel;

                        // Anti-roll bar
                        if (wheelOnVehicle.AxlePairedWheelIndex >= 0 &&
                            wheelComp.AntiRollBarStiffness > 0f &&
                            wheelComp.SuspensionMaxLength > 0f &&
                            wheelOnVehicle.AxlePairedWheelIndex >= 0)
                        {
                            // When both wheels of an axle pair are grounded, each gets extra
                            // impulse along its own normal, proportional to half the difference in
                            // their suspension lengths. This wheel at 0.15, its pair at 0.25 and
                            // stiffness 2000 give 0.5 over a 0.005 s substep, pushing up the more
                            // compressed side. Running after the first loop lets it see both
                            // wheels' lengths for this substep.
                            WheelOnVehicle otherWheel = vehicleWheelsBuffer[wheelOnVehicle.AxlePairedWheelIndex];
                            TmpVehicleWheelData otherWd = _tmpVehicleWheelDatas[wheelOnVehicle.AxlePairedWheelIndex];

                            if (wheelOnVehicle.IsGrounded && otherWheel.IsGrounded)
                            {
                                float t = (otherWd.SubsteppedSuspensionLength - wd.SubsteppedSuspensionLength)
                                          * wheelComp.AntiRollBarStiffness * 0.5f * simulationTimestep;
                                wd.SuspensionStepImpulse += t * wheelOnVehicle.WheelHit.SurfaceNormal;
                            }
                        }

                        // Sum suspension impulse and torque
                        impulseSum += wd.SuspensionStepImpulse;
                        // Suspension impulses act at the suspension origin and friction impulses
                        // at the contact point. Each adds a torque about the centre of mass.
                        torqueSum += math.cross(
                            wd.SteeredSuspensionWorldTransform.pos - worldCenterOfMass,
                            wd.SuspensionStepImpulse
                        );

                        // Sum friction impulse and torque
                        impulseSum += wd.FrictionStepImpulse;
                        torqueSum += math.cross(
                            wd.CenteredThreadPoint - worldCenterOfMass,
                            wd.FrictionStepImpulse
                        );
                    }
                    
                    // The summed impulse changes the body's velocity at once, so the next
                    // substep's contact and suspension velocities include it.
                    physicsVelocity.ApplyLinearImpulse(physicsMass, impulseSum);
                    // The world-space torque is turned into the body's local frame before being
                    // applied.
                    physicsVelocity.ApplyAngularImpulse(
                        physicsMass,
                        transform.InverseTransformDirection(torqueSum)
                    );
                }
                
                // Update synced per-wheel stuff
                for (int i = 0; i < vehicleWheelsBuffer.Length; i++)
                {
                    // After the substeps, each wheel advances its visual angle over the full frame
                    // time. It also writes one reaction impulse into this chunk's stream index:
                    // the negated frame total of its suspension and friction impulses, placed at
                    // its hit position on the hit entity.
                    WheelOnVehicle wheelOnVehicle = vehicleWheelsBuffer[i];

                    // Wheel graphic rotation
                    wheelOnVehicle.RotationAngle += wheelOnVehicle.AngularVelocity * VehicleTimeSingleton.LastPhysicsUpdateDeltaTime;
                    // C#'s % keeps the sign of the dividend, so the angle stays within (-2π, 2π).
                    wheelOnVehicle.RotationAngle %= 2f * math.PI;

                    // Impulse to deferred job
                    DeferredImpulses.Write(new DeferredImpulse
                    {
                        Impulse = -wheelOnVehicle.SuspensionImpulse - wheelOnVehicle.FrictionImpulse,
                        Position = wheelOnVehicle.WheelHit.Position,
                        Entity = wheelOnVehicle.WheelHit.Entity
                    });

                    vehicleWheelsBuffer[i] = wheelOnVehicle;
                }
            }

            /// <summary>
            /// Opens this chunk's stream index before any vehicle in it runs, and allocates the
            /// scratch list the first time this job copy needs it. Returning true lets the chunk
            /// execute.
            /// </summary>
            public bool OnChunkBegin(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask,
                in v128 chunkEnabledMask)
            {
                DeferredImpulses.BeginForEachIndex(unfilteredChunkIndex);
                
                if (!_tmpVehicleWheelDatas.IsCreated)
                {
                    _tmpVehicleWheelDatas = new NativeList<TmpVehicleWheelData>(16, Allocator.Temp);
                }
                
                return true;
            }

            /// <summary>
            /// Closes the index opened in OnChunkBegin, pairing each BeginForEachIndex with an
            /// EndForEachIndex.
            /// </summary>
            public void OnChunkEnd(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask,
                in v128 chunkEnabledMask, bool chunkWasExecuted)
            {
                DeferredImpulses.EndForEachIndex();
            }
        }

        /// <summary>
        /// Applies the opposite of the wheel impulses to the non-kinematic bodies hit by the wheels
        /// </summary>
        [BurstCompile]
        public struct ApplyDeferredImpulsesJob : IJob
        {
            /// <summary>
            /// Written in place; the other lookups are only read.
            /// </summary>
            public ComponentLookup<PhysicsVelocity> PhysicsVelocityLookup;
            [ReadOnly]
            public ComponentLookup<PhysicsMass> PhysicsMassLookup;
            [ReadOnly]
            public ComponentLookup<LocalTransform> LocalTransformLookup;
            
            public NativeStream.Reader DeferredImpulses;

            /// <summary>
            /// Walks every chunk's stream index in order and applies each reaction impulse at its
            /// recorded world position to the hit body. This happens only when that body has
            /// velocity, mass and transform and is not kinematic.
            /// </summary>
            public void Execute()
            {
                for (int i = 0; i < DeferredImpulses.ForEachCount; i++)
                {
                    DeferredImpulses.BeginForEachIndex(i);
                    while (DeferredImpulses.RemainingItemCount > 0)
                    {
                        // Apply impulse
                        DeferredImpulse impulse = DeferredImpulses.Read<DeferredImpulse>();
                        // The velocity copy read here is modified and then written back through
                        // the lookup.
                        if (PhysicsVelocityLookup.TryGetComponent(impulse.Entity, out PhysicsVelocity pv) &&
                            PhysicsMassLookup.TryGetComponent(impulse.Entity, out PhysicsMass pm) &&
                            LocalTransformLookup.TryGetComponent(impulse.Entity, out LocalTransform lt) &&
                            !pm.IsKinematic)
                        {
                            // Passing the body's position, rotation and scale lets the impulse's
                            // offset from the centre of mass produce the angular part.
                            pv.ApplyImpulse(pm, lt.Position, lt.Rotation, lt.Scale, impulse.Impulse, impulse.Position);
                            PhysicsVelocityLookup[impulse.Entity] = pv;
                        }
                    }
                    DeferredImpulses.EndForEachIndex();
                }
            }
        }
    }
}
