/*
 * Drives every simulated vehicle once per frame, first in the simulation group and before the
 * fixed-step physics group. The parallel control job turns raw driver input and the last wheel
 * states into several results. These are steering, throttle and brake positions, engine speed and
 * torque, gear changes, and per-wheel steer angle, motor torque, brake torque and speed limits. It
 * also applies aerodynamic drag and downforce straight to the body velocity. Engine start or stop
 * is only requested by writing and enabling `EngineStartStop`. The engine job, chained after it,
 * applies that request, so torque sees the new running state one update later. Each vehicle's
 * event buffer is cleared at the start of its control pass, so events last a single frame.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Extensions;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Unity.Vehicles
{
    [BurstCompile]
    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(FixedStepSimulationSystemGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.LocalSimulation)]
    public partial struct VehicleControlSystem : ISystem
    {
        /// <summary>
        /// Because of this requirement the system skips updating until a physics world singleton
        /// exists, which `OnUpdate` reads with `GetSingleton`.
        /// </summary>
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<PhysicsWorldSingleton>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Wheel controls are only read, while engine start/stop components are written through
            // the lookup so that start and stop requests can be raised.
            VehicleControlJob job = new VehicleControlJob
            {
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
                PhysicsWorld = SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorld,
                WheelControlLookup = SystemAPI.GetComponentLookup<WheelControl>(true),
                EngineControlLookup = SystemAPI.GetComponentLookup<EngineStartStop>(),
            };
            // Each vehicle runs on its own thread slot. The lookup writes in
            // `StartEngine`/`StopEngine` only touch the entity being executed, so parallel
            // vehicles never write the same component.
            state.Dependency = job.ScheduleParallel(state.Dependency);

            VehicleEngineControlJob engineJob = new VehicleEngineControlJob
            {
                EngineControlLookup = SystemAPI.GetComponentLookup<EngineStartStop>()
            };
            // This is chained on the control job's handle so it sees the start/stop requests
            // raised this frame. It runs single-threaded.
            state.Dependency = engineJob.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(Simulate))]
        public partial struct VehicleControlJob : IJobEntity
        {
            /// <summary>
            /// This is the variable frame delta, not a fixed step, since the system updates outside
            /// the fixed-step group.
            /// </summary>
            public float DeltaTime;
            /// <summary>
            /// Used only to read the velocity of whatever body each wheel is touching.
            /// </summary>
            [ReadOnly] public PhysicsWorld PhysicsWorld;
            [ReadOnly] public ComponentLookup<WheelControl> WheelControlLookup;
            /// <summary>
            /// The parallel restriction is lifted because every write goes to the entity passed to
            /// `Execute`, never to another vehicle's entity.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentLookup<EngineStartStop> EngineControlLookup;

            /// <summary>
            /// The steps run in a set order: steering, gathering wheel data, pedal mapping,
            /// start/stop requests, engine speed and torque, shifting, per-wheel outputs, then
            /// aerodynamics. Later steps read values written by earlier ones in the same call.
            /// </summary>
            private void Execute(Entity entity, in LocalTransform transform, in PhysicsMass physicsMass, ref DynamicBuffer<WheelOnVehicle> vehicleWheels, ref PhysicsVelocity physicsVelocity, ref Vehicle vehicle, ref VehicleControl vehicleControl, ref VehicleControlData vehicleControlData, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                // Purge events
                controlEvents.Clear();

                // Ensure a non-zero delta time
                DeltaTime = math.max(1e-6f, DeltaTime);

                // Local-space surge
                float3 localPhysicsVelocityLinear = transform.InverseTransformDirection(physicsVelocity.Linear);
                // Local z is the vehicle's forward axis, so this is signed forward speed: positive
                // driving forward, negative rolling backward.
                float surgeVelocity = localPhysicsVelocityLinear.z;

                // Update steering
                float desiredSteeringPosition = math.lerp(vehicleControlData.SteeringSensitivityLowSpeed * vehicleControl.RawSteeringInput, vehicleControlData.SteeringSensitivityHighSpeed * vehicleControl.RawSteeringInput, math.saturate(math.abs(surgeVelocity) / vehicleControlData.SteeringSensitivitySpeedReference));
                // The stored position moves toward the target with a step size of SteerSpeed ×
                // DeltaTime, so steering changes at a limited rate rather than jumping.
                vehicleControlData.SteeringPosition = MathUtilities.StepTowards(vehicleControlData.SteeringPosition, desiredSteeringPosition, vehicleControlData.SteerSpeed * DeltaTime);

                // Calculate engine angular velocity and wheel speed/velocity
                int wheelCount = 0;
                float sumMotorTorqueCoefficient = 0f;
                // Minimum mode starts at +infinity so the first driven wheel always replaces it.
                // Maximum and Average modes start from zero.
                float sumWheelAngularVelocity = vehicleControlData.EngineAngularVelocityCalculation == VehicleControlAuthoring.EngineAngularVelocityCalculationType.Minimum ? float.PositiveInfinity : 0f;
                float sumWheelRadius = 0f;
                float3 sumWheelContactVelocity = float3.zero;
                for (int i = 0; i < vehicleWheels.Length; i++)
                {
                    var vehicleWheel = vehicleWheels[i];

                    if (WheelControlLookup.TryGetComponent(vehicleWheel.Entity, out var wheelControl))
                    {
                        // Only wheels with a positive coefficient count as driven. They alone set
                        // `wheelCount` and the coefficient sum used later to split torque.
                        if (wheelControl.MotorTorqueCoefficient > 0f)
                        {
                            var wheel = vehicleWheel.Wheel;

                            wheelCount++;
                            sumMotorTorqueCoefficient += wheelControl.MotorTorqueCoefficient;

                            // According to selected engine velocity calculation mode...
                            if (vehicleControlData.EngineAngularVelocityCalculation == VehicleControlAuthoring.EngineAngularVelocityCalculationType.Maximum)
                            {
                                // Comparison is by magnitude but the sign is kept. Given wheels at
                                // 8 and -12 rad/s, -12 is chosen.
                                if (math.abs(vehicleWheel.AngularVelocity) > math.abs(sumWheelAngularVelocity))
                                {
                                    // ... Use fastest running wheel
                                    sumWheelAngularVelocity = vehicleWheel.AngularVelocity;
                                    sumWheelRadius = wheel.Radius;
                                    // Radius and contact velocity come from the same chosen wheel,
                                    // so the later speed values stay consistent with that wheel.
                                    VehicleUtilities.GetHitBodyVelocity(in PhysicsWorld, in vehicleWheel.WheelHit, out sumWheelContactVelocity);
                                }
                            }
                            else if (vehicleControlData.EngineAngularVelocityCalculation == VehicleControlAuthoring.EngineAngularVelocityCalculationType.Minimum)
                            {
                                if (math.abs(vehicleWheel.AngularVelocity) < math.abs(sumWheelAngularVelocity))
                                {
                                    // ... Use slowest running wheel
                                    sumWheelAngularVelocity = vehicleWheel.AngularVelocity;
                                    sumWheelRadius = wheel.Radius;
                                    VehicleUtilities.GetHitBodyVelocity(in PhysicsWorld, in vehicleWheel.WheelHit, out sumWheelContactVelocity);
                                }
                            }
                            else
                            {
                                // Sum wheel angular velocity for average calculation
                                sumWheelAngularVelocity += vehicleWheel.AngularVelocity;
                                sumWheelRadius += wheel.Radius;
                                // In Average mode every driven wheel contributes its contact body
                                // velocity, which is averaged below.
                                VehicleUtilities.GetHitBodyVelocity(in PhysicsWorld, in vehicleWheel.WheelHit, out float3 wheelContactVelocity);
                                sumWheelContactVelocity += wheelContactVelocity;
                            }
                        }
                    }
                }

                // If using the average engine velocity calculation mode, now is when we average it
                if (vehicleControlData.EngineAngularVelocityCalculation == VehicleControlAuthoring.EngineAngularVelocityCalculationType.Average &&
                    wheelCount > 0)
                {
                    // The wheelCount guard keeps a vehicle with no driven wheels from dividing by
                    // zero. Its sums stay at their start values.
                    sumWheelAngularVelocity /= wheelCount;
                    sumWheelRadius /= wheelCount;
                    sumWheelContactVelocity /= wheelCount;
                }

                // Update control "wheelspeed" which is the wheel linear radial velocity, not translational speed along road surface...
                vehicleControlData.WheelSpeed = sumWheelAngularVelocity * sumWheelRadius;

                // Calculate relative forward speed
                // Subtracting the forward part of the ground body's velocity makes speed relative
                // to what the wheels touch. For example, a surge of 10 m/s on a platform moving 4
                // m/s forward gives 6.
                float surgeContactVelocity = math.dot(sumWheelContactVelocity, transform.Forward());
                vehicleControlData.RelativeForwardSpeed = surgeVelocity - surgeContactVelocity;

                // Clutch engaged means at least one wheel element is connected to the transmission
                bool clutchEngaged = vehicleControlData.TransmissionCurrentGearRatio != 0f && wheelCount > 0;

                // Ensure throttle/brake are pressed appropriately
                float reverseSlop = 0.3f * vehicle.VirtualScale;
                // The pedals swap when the vehicle is rolling backward faster than the slop, or is
                // in reverse gear, while wheel speed stays below the slop. For example, rolling
                // back at -1 m/s with wheel speed -2 swaps them, so the brake pedal drives the
                // reverse gear.
                if (vehicleControlData.SwapThrottleAndBrakeInReverse &&
                    (vehicleControlData.RelativeForwardSpeed < -reverseSlop || vehicleControlData.TransmissionCurrentGearRatio < 0f) &&
                    vehicleControlData.WheelSpeed < reverseSlop)
                {
                    // When triggered on: ThrottlePosition is used for BRAKE and BrakePosition is used for THROTTLE
                    vehicleControlData.ThrottlePosition = vehicleControl.RawBrakeInput;
                    vehicleControlData.BrakePosition = vehicleControl.RawThrottleInput;
                }
                else
                {
                    // Normally: ThrottlePosition is used for THROTTLE and BrakePosition is used for BRAKE
                    vehicleControlData.ThrottlePosition = vehicleControl.RawThrottleInput;
                    vehicleControlData.BrakePosition = vehicleControl.RawBrakeInput;
                }

                // Engine start-stop input and logic
                if (vehicleControl.EngineStartStopInput)
                {
                    // The input toggles the engine. This only raises a request; `EngineIsRunning`
                    // changes later in `VehicleEngineControlJob`.
                    if (vehicleControlData.EngineIsRunning)
                        StopEngine(entity);
                    else
                        StartEngine(entity);
                }

                // Vehicle drive-off engine auto start and crank-up.
                if (!vehicleControlData.EngineIsRunning &&
                    vehicleControlData.EngineStartOnThrottle &&
                    vehicleControlData.ThrottlePosition > 0f)
                {
                    // `ThrottlePosition` may hold the brake input at this point if the pedals were
                    // swapped, so pressing brake while reversing can also start the engine.
                    StartEngine(entity);
                }

                // Now that we know clutch status, engage the engine if connected
                if (clutchEngaged)
                    vehicleControlData.EngineAngularVelocity = sumWheelAngularVelocity * vehicleControlData.TransmissionCurrentGearRatio;

                // Apply engine drag torque and evaluate torque output
                float engineAngularVelocityRatio = vehicleControlData.EngineMaxAngularVelocity == 0f ? 0f : math.saturate(vehicleControlData.EngineAngularVelocity / vehicleControlData.EngineMaxAngularVelocity);
                float evaluateThrottle = 0f;
                // Torque stays zero while the engine is off or no throttle is applied.
                if (vehicleControlData.EngineIsRunning && vehicleControlData.ThrottlePosition > 0)
                {
                    evaluateThrottle = vehicleControlData.ThrottlePosition;
                }
                // Evaluate curve and multiply by max torque
                vehicleControlData.EngineTorque = vehicleControlData.EngineTorqueCurve.Value.EvaluateAt(engineAngularVelocityRatio) * vehicleControlData.EngineMaxTorque * evaluateThrottle;

                // Apply engine torque without clutch engagement: Anti-stall
                if (!clutchEngaged)
                    vehicleControlData.EngineAngularVelocity += vehicleControlData.EngineTorque / vehicleControlData.EngineAngularInertia * DeltaTime;

                // Clamp engine angular velocity
                vehicleControlData.EngineAngularVelocity = math.clamp(vehicleControlData.EngineAngularVelocity, 0f, vehicleControlData.EngineMaxAngularVelocity);

                // Handle shifts
                if (vehicleControlData.TransmissionIsAutomatic)
                    AutoShift(in vehicleControlData.RelativeForwardSpeed, in sumWheelRadius, in vehicleControl, ref vehicleControlData, ref vehicle, ref controlEvents);
                else
                    ManualShift(in vehicleControl, ref vehicleControlData, ref controlEvents);

                // Update engine and wheel control
                float targetWheelTorque = vehicleControlData.TransmissionCurrentGearRatio * vehicleControlData.EngineTorque;
                for (int i = 0; i < vehicleWheels.Length; i++)
                {
                    var vehicleWheel = vehicleWheels[i];

                    if (WheelControlLookup.TryGetComponent(vehicleWheel.Entity, out var wheelControl))
                    {
                        var wheel = vehicleWheel.Wheel;

                        // Steering
                        if (wheelControl.MaxSteerAngle != 0f)
                        {
                            // Every wheel with a nonzero max angle gets the shared steering
                            // position scaled by its own limit.
                            vehicleWheel.SteerAngle = vehicleControlData.SteeringPosition * wheelControl.MaxSteerAngle;

                            if (wheelControl.AckermanCoefficient != 0f)
                            {
                                // Wheels whose side (sign of local x) matches the steer sign get
                                // extra angle, growing up to a factor of 1 + coefficient at full
                                // lock. For example, with coefficient 0.2, max 30 and steer -30 on
                                // a left wheel, the angle becomes -36.
                                float steerSign = vehicleWheel.SuspensionLocalTransform.pos.x < 0f ? -1f : 1f;
                                if (steerSign == math.sign(vehicleWheel.SteerAngle))
                                {
                                    float normalizedSteerAngle = math.abs(vehicleWheel.SteerAngle) / wheelControl.MaxSteerAngle;
                                    vehicleWheel.SteerAngle *= math.lerp(1f, 1f + wheelControl.AckermanCoefficient, normalizedSteerAngle);
                                }
                            }
                        }

                        // Disable static friction when moving, to allow drifting.
                        if (math.abs(targetWheelTorque) > 0.01f)
                        {
                            // The 0.01 threshold means any meaningful drive torque, forward or
                            // reverse, sets the flag.
                            vehicleWheel.DisableStaticFrictionSingleFrame = true;
                        }

                        // Distribute motor torque
                        if (clutchEngaged && wheelControl.MotorTorqueCoefficient != 0f && sumMotorTorqueCoefficient > 0f)
                        {
                            // Torque is split in proportion to coefficients. With coefficients 1
                            // and 3, the wheels get 25% and 75% of the target torque.
                            vehicleWheel.MotorTorque = wheelControl.MotorTorqueCoefficient / sumMotorTorqueCoefficient * targetWheelTorque;
                        }
                        else
                        {
                            vehicleWheel.MotorTorque = 0f;
                        }

                        // Brakes
                        float brakeBrakeTorque = vehicleControlData.BrakePosition * vehicleControlData.MaxBrakeTorque * wheelControl.BrakeTorqueCoefficient;
                        float handbrakeBrakeTorque = vehicleControl.HandbrakeInput * vehicleControlData.MaxBrakeTorque * wheelControl.HandbrakeTorqueCoefficient;
                        // The larger of the service brake and the handbrake wins; they are not
                        // added.
                        vehicleWheel.BrakeTorque = math.max(brakeBrakeTorque, handbrakeBrakeTorque);

                        // Add spin resistance torque while throttle is disengaged
                        if (math.abs(vehicleWheel.MotorTorque) <= math.EPSILON)
                        {
                            // The spin resistance acts as a floor on brake torque on any wheel
                            // that gets no motor torque.
                            vehicleWheel.BrakeTorque = math.max(vehicleWheel.BrakeTorque, wheelControl.SpinResistanceTorque);
                        }

                        // A configured limit of zero or less means no limit. Otherwise the limit
                        // is divided by radius to get an angular limit, for example 50 / 0.5 = 100
                        // rad/s.
                        float rotationWheelAngularVelocityLimit = vehicleControlData.WheelAngularVelocityLimit <= 0f ? float.PositiveInfinity : vehicleControlData.WheelAngularVelocityLimit / wheel.Radius;
                        // A driven wheel in gear may not spin faster than the engine maximum
                        // allows through the ratio. For example, 600 / |10| gives 60 rad/s.
                        float ratioWheelAngularVelocityLimit = clutchEngaged && wheelControl.MotorTorqueCoefficient != 0f ? vehicleControlData.EngineMaxAngularVelocity / math.abs(vehicleControlData.TransmissionCurrentGearRatio) : float.PositiveInfinity;
                        vehicleWheel.AngularVelocityLimit = math.min(rotationWheelAngularVelocityLimit, ratioWheelAngularVelocityLimit);

                        // The element was copied out of the buffer, so changes only take effect
                        // once written back here.
                        vehicleWheels[i] = vehicleWheel;
                    }
                }

                // Apply aerodynamic drag & downforce. Note: We don't use simple viscous drag, because coefficients from online literature tend to match being correct with this.
                const float dragConstant = 0.6125f; // (rho x area / 2) where rho = 1.225
                if (vehicleControlData.AeroDragCoefficient > 0f ||
                    vehicleControlData.AeroDownforceCoefficient > 0f)
                {
                    // Cache vehicle collider box volume
                    float3 vehicleVolume;
                    // These are face areas, not volumes. Each component is the cross-section
                    // facing that local axis.
                    vehicleVolume.z = vehicle.Dimensions.x * vehicle.Dimensions.y; // x * y = Forward/Backward
                    vehicleVolume.x = vehicle.Dimensions.y * vehicle.Dimensions.z; // y * z = Left/Right
                    vehicleVolume.y = vehicle.Dimensions.x * vehicle.Dimensions.z; // x * z = Up/Down

                    // Apply aerodynamic drag
                    if (vehicleControlData.AeroDragCoefficient > 0f)
                    {
                        // The negative factor makes the force oppose motion. Multiplying v² by
                        // sign(v) keeps the drag quadratic while following the direction on each
                        // axis.
                        float dragFactor = -dragConstant * vehicleControlData.AeroDragCoefficient;

                        // Local-space drag: apply drag force according to local-axis areas and incoming velocities
                        float3 localDragForce = new float3(dragFactor * vehicleVolume.x * (localPhysicsVelocityLinear.x * localPhysicsVelocityLinear.x) * math.sign(localPhysicsVelocityLinear.x),
                                                           dragFactor * vehicleVolume.y * (localPhysicsVelocityLinear.y * localPhysicsVelocityLinear.y) * math.sign(localPhysicsVelocityLinear.y),
                                                           dragFactor * vehicleVolume.z * (localPhysicsVelocityLinear.z * localPhysicsVelocityLinear.z) * math.sign(localPhysicsVelocityLinear.z)) * DeltaTime;

                        // Store drag impulse
                        vehicleControlData.AeroDragImpulse = transform.TransformDirection(localDragForce);
                        // The offset is added in local space relative to the center of mass, then
                        // moved to world space as the impulse point.
                        vehicleControlData.AeroDragPosition = transform.TransformPoint(physicsMass.CenterOfMass + vehicleControlData.AeroDragOffset);

                        // Apply velocity changes IMMEDIATELY
                        physicsVelocity.ApplyImpulse(physicsMass, transform.Position, transform.Rotation, transform.Scale, vehicleControlData.AeroDragImpulse, vehicleControlData.AeroDragPosition);
                    }

                    // Apply aerodynamic downforce...
                    if (vehicleControlData.AeroDownforceCoefficient > 0f)
                    {
                        // ...where downforce is based on vertical local-space area in the direction of travel...
                        // ...does not affect aerodynamic drag...
                        // ...and is not backwards...

                        // Store downforce impulse
                        vehicleControlData.AeroDownforceImpulse = (-dragConstant * vehicleControlData.AeroDownforceCoefficient * vehicleVolume.y * (localPhysicsVelocityLinear.z * localPhysicsVelocityLinear.z)) * transform.Up() * DeltaTime;
                        vehicleControlData.AeroDownforcePosition = transform.TransformPoint(physicsMass.CenterOfMass + vehicleControlData.AeroDownforceOffset);

                        // Apply velocity changes IMMEDIATELY
                        physicsVelocity.ApplyImpulse(physicsMass, transform.Position, transform.Rotation, transform.Scale, vehicleControlData.AeroDownforceImpulse, vehicleControlData.AeroDownforcePosition);
                    }
                }
            }

            /// <summary>
            /// This raises a start request by setting `Start` and enabling the component, which
            /// makes the entity visible to `VehicleEngineControlJob`.
            /// </summary>
            public void StartEngine(Entity entity)
            {
                // IMPORTANT: No-op if there is no valid engine control entity
                if (EngineControlLookup.HasComponent(entity))
                {
                    EngineControlLookup.GetRefRW(entity).ValueRW.Start = true;
                    EngineControlLookup.SetComponentEnabled(entity, true);
                }
            }

            /// <summary>
            /// This mirrors `StartEngine`; enabling the component is still needed so the stop
            /// request is processed.
            /// </summary>
            public void StopEngine(Entity entity)
            {
                // IMPORTANT: No-op if there is no valid engine control entity
                if (EngineControlLookup.HasComponent(entity))
                {
                    EngineControlLookup.GetRefRW(entity).ValueRW.Start = false;
                    EngineControlLookup.SetComponentEnabled(entity, true);
                }
            }

            /// <summary>
            /// Gears are numbered 0 for neutral, positive for forward and negative for reverse.
            /// Going up from -1 reaches neutral.
            /// </summary>
            public static bool ShiftUp(ref VehicleControlData vehicleControlData, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                int targetGear = vehicleControlData.TransmissionCurrentGear + 1;
                return ShiftInto(targetGear, ref vehicleControlData, ref controlEvents);
            }

            public static bool ShiftDown(ref VehicleControlData vehicleControlData, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                int targetGear = vehicleControlData.TransmissionCurrentGear - 1;
                return ShiftInto(targetGear, ref vehicleControlData, ref controlEvents);
            }

            /// <summary>
            /// Returns false and changes nothing if the target equals the current gear or does not
            /// exist. On success it sets the ratio including the final drive, adds an event and
            /// stores the gear. For example, gear 3 uses forward index 2, and gear -2 uses reverse
            /// index 1.
            /// </summary>
            public static bool ShiftInto(int targetGear, ref VehicleControlData vehicleControlData, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                int currentGear = vehicleControlData.TransmissionCurrentGear;

                if (targetGear == currentGear)
                    return false;

                // Set new gear ratio
                if (targetGear == 0)
                {
                    // Neutral
                    vehicleControlData.TransmissionCurrentGearRatio = 0f;
                }
                else if (targetGear > 0)
                {
                    // Forward
                    int forwardTargetGear = targetGear - 1;
                    if (forwardTargetGear >= vehicleControlData.TransmissionForwardGearRatios.Length)
                        return false;// Target gear doesn't exist
                    vehicleControlData.TransmissionCurrentGearRatio = vehicleControlData.TransmissionForwardGearRatios[forwardTargetGear] * vehicleControlData.TransmissionFinalGearRatio;
                }
                else
                {
                    // Reverse
                    int reverseTargetGear = -(targetGear + 1);
                    if (reverseTargetGear >= vehicleControlData.TransmissionReverseGearRatios.Length)
                        return false;// Target gear doesn't exist
                    vehicleControlData.TransmissionCurrentGearRatio = vehicleControlData.TransmissionReverseGearRatios[reverseTargetGear] * vehicleControlData.TransmissionFinalGearRatio;
                }

                // Add control event
                if (targetGear > currentGear)
                    controlEvents.Add(new VehicleControlEvent(VehicleControlEvent.Type.ShiftUp));
                else
                    controlEvents.Add(new VehicleControlEvent(VehicleControlEvent.Type.ShiftDown));

                // Store target gear
                vehicleControlData.TransmissionCurrentGear = targetGear;

                return true;
            }

            /// <summary>
            /// Engine shift speeds become road-speed thresholds through the current ratio and wheel
            /// radius. For example, shift-up 500 rad/s, ratio 10 and radius 0.3 give 15. In reverse
            /// the ratio is negative, so both thresholds are negative.
            /// </summary>
            private void AutoShift(in float speed, in float wheelRadius, in VehicleControl vehicleControl, ref VehicleControlData vehicleControlData, ref Vehicle vehicle, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                float inverseGearRatio = 1f / vehicleControlData.TransmissionCurrentGearRatio;
                float upperSpeed = vehicleControlData.TransmissionShiftUpAngularVelocity * inverseGearRatio * wheelRadius;
                float lowerSpeed = vehicleControlData.TransmissionShiftDownAngularVelocity * inverseGearRatio * wheelRadius;

                // Neutral-forward and neutral-reverse shifts
                if (vehicleControlData.TransmissionCurrentGear == 0)
                {
                    // From neutral, throttle selects gear 1 unless the vehicle is rolling backward
                    // faster than the margin, and brake selects gear -1 under the mirrored rule.
                    // Throttle is checked first, so pressing both picks forward.
                    float neutralSpeed = 0.4f * vehicle.VirtualScale;
                    if (speed > -neutralSpeed &&
                        vehicleControl.RawThrottleInput > 0f)
                    {
                        ShiftUp(ref vehicleControlData, ref controlEvents);
                        return;
                    }
                    else if (speed < neutralSpeed &&
                        vehicleControl.RawBrakeInput > 0f)
                    {
                        ShiftDown(ref vehicleControlData, ref controlEvents);
                        return;
                    }
                }
                // Do not handle forward/reverse shifts if we don't have a gear ratio value
                else if (vehicleControlData.TransmissionCurrentGearRatio == 0f)
                {
                    return;
                }
                // Forward gear shifts
                else if (vehicleControlData.TransmissionCurrentGear > 0)
                {
                    // At the top gear ShiftUp fails quietly inside ShiftInto and the gear stays.
                    if (speed >= upperSpeed)
                    {
                        ShiftUp(ref vehicleControlData, ref controlEvents);
                        return;
                    }
                    else if (speed < lowerSpeed)
                    {
                        // Special case: Allow shifting into neutral when engine idle velocity has been reached and vehicle speed is very slow
                        if (vehicleControlData.TransmissionCurrentGear == 1 &&
                            vehicleControl.RawThrottleInput == 0f &&
                            vehicleControlData.RelativeForwardSpeed < 1f * vehicle.VirtualScale &&
                            vehicleControlData.EngineAngularVelocity <= vehicleControlData.EngineIdleAngularVelocity)
                        {
                            ShiftDown(ref vehicleControlData, ref controlEvents);
                            return;
                        }
                        // Only shift down from driving gears
                        else if (vehicleControlData.TransmissionCurrentGear > 1)
                        {
                            ShiftDown(ref vehicleControlData, ref controlEvents);
                            return;
                        }
                    }
                }
                // Reverse gear shifts
                else if (vehicleControlData.TransmissionCurrentGear < 0)
                {
                    // Reverse speed comparison is inverted so we use less-than-or-equal-to instead of greater-than-or-equal-to...
                    if (speed <= upperSpeed)
                    {
                        ShiftDown(ref vehicleControlData, ref controlEvents);
                        return;
                    }
                    else if (speed > lowerSpeed)
                    {
                        // Special case: Allow shifting into neutral when vehicle speed is very slow
                        if (vehicleControlData.TransmissionCurrentGear == -1 &&
                            vehicleControl.RawBrakeInput == 0f &&
                            vehicleControlData.RelativeForwardSpeed > -1f * vehicle.VirtualScale)
                        {
                            ShiftUp(ref vehicleControlData, ref controlEvents);
                            return;
                        }
                        else if (vehicleControlData.TransmissionCurrentGear < -1)
                        {
                            ShiftUp(ref vehicleControlData, ref controlEvents);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Shift up has priority when both inputs are set, at most one shift happens per
            /// update, and a failed shift is ignored.
            /// </summary>
            private void ManualShift(in VehicleControl vehicleControl, ref VehicleControlData vehicleControlData, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                if (vehicleControl.ShiftUpInput)
                {
                    ShiftUp(ref vehicleControlData, ref controlEvents);
                }
                else if (vehicleControl.ShiftDownInput)
                {
                    ShiftDown(ref vehicleControlData, ref controlEvents);
                }
            }
        }

        [BurstCompile]
        [WithAll(typeof(Simulate))]
        [WithAll(typeof(EngineStartStop))]
        public partial struct VehicleEngineControlJob : IJobEntity
        {
            /// <summary>
            /// This lookup is read and written from a single-threaded job, so it carries no
            /// parallel attribute.
            /// </summary>
            public ComponentLookup<EngineStartStop> EngineControlLookup;

            /// <summary>
            /// Only vehicles whose `EngineStartStop` is enabled are matched, which are the ones
            /// with a pending request. Events added here come after the control job's clear, so
            /// they last until the next update.
            /// </summary>
            private void Execute(Entity entity, ref VehicleControlData vehicleControlData, ref DynamicBuffer<VehicleControlEvent> controlEvents)
            {
                // The component is guaranteed present by the `WithAll` filter, so the indexer is
                // used without a check.
                bool start = EngineControlLookup[entity].Start;
                if (start)
                {
                    if (!vehicleControlData.EngineIsRunning)
                    {
                        // Set to running state, and add appropriate control event
                        vehicleControlData.EngineIsRunning = true;
                        controlEvents.Add(new VehicleControlEvent(VehicleControlEvent.Type.StartEngine));
                    }
                }
                else
                {
                    if (vehicleControlData.EngineIsRunning)
                    {
                        // Force stationary angular velocity, add appropriate control event
                        vehicleControlData.EngineIsRunning = false;
                        // While the clutch is engaged, the next control pass recomputes engine
                        // speed from the wheels, so this zero only holds while the engine is
                        // decoupled.
                        vehicleControlData.EngineAngularVelocity = 0f;
                        controlEvents.Add(new VehicleControlEvent(VehicleControlEvent.Type.StopEngine));
                    }
                }
                // Disabling the component marks the request handled, so it is not applied again
                // next frame.
                EngineControlLookup.SetComponentEnabled(entity, false);
            }
        }
    }
}
