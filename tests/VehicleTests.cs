/*
 * xUnit tests drive a vehicle simulation end to end. They cover baking of wheel buffers and axle
 * pairs, building and disposing the compound collider, clearing wheel events, suspension settling,
 * throttle, brakes and steering, impulses on bodies under the wheels, error logging, anti-roll and
 * the placement of wheel transforms. Every test builds its own Game in a using block, so no state
 * is shared between tests. Frames advance with Run(n), and named inputs such as Throttle or
 * ChangeVehicle are set with Set before the frames that read them.
 */
using System.IO;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Unity.Vehicles;
using Xunit;

namespace Tests
{
    public class VehicleTests
    {
        [Fact]
        public void BakingFillsTheWheelsPairsThemByAxleAndFlagsTheUpdates()
        {
            using Game game = new Game();
            Entity car = game.Prefab(0);
            WheelOnVehicle[] wheels = Enumerable.Range(0, 4).Select(i => game.Em.GetBuffer<WheelOnVehicle>(car)[i]).ToArray();

            // Pairing is symmetric: wheel 0 points at 1 and 1 back at 0, likewise 2 and 3, so the
            // expected sequence swaps each adjacent pair.
            Assert.Equal(new[] { 1, 0, 3, 2 }, wheels.Select(w => w.AxlePairedWheelIndex));
            Assert.All(wheels, w => Assert.Equal(0.35f, w.Wheel.Radius));
            // Exact baked local position of the fourth wheel's suspension mount in vehicle space.
            Assert.Equal(new float3(0.8f, 0f, -1.4f), wheels[3].SuspensionLocalTransform.pos);
            Assert.Equal(car, game.Get<WheelOnVehicleReference>(wheels[0].Entity).VehicleEntity);
            Assert.Equal(ColliderType.Box, game.Get<Vehicle>(car).BodyCollider.Value.Type);
            // Both update flags are enabled straight after baking; a later test shows the collider
            // flag is off again once frames have run.
            Assert.True(game.Em.IsComponentEnabled<VehicleUpdateColliders>(car));
            Assert.True(game.Em.IsComponentEnabled<VehicleUpdateWheelData>(car));
        }

        [Fact]
        public void BakingLeavesAnUnpairedWheelAtMinusOneAndSkipsAnEntityWithoutWheel()
        {
            using Game game = new Game();
            EntityManager em = game.Em;
            Entity car = game.Prefab(0);
            DynamicBuffer<WheelOnVehicle> wheels = em.GetBuffer<WheelOnVehicle>(car);
            // The fourth entity is freshly created with no wheel components, so the bake should
            // drop it and leave three entries.
            Entity[] entities = { wheels[0].Entity, wheels[1].Entity, wheels[2].Entity, em.CreateEntity() };
            em.GetBuffer<VehiclePairedWheelsBaking>(car).Clear();
            em.GetBuffer<VehiclePairedWheelsBaking>(car).Add(new VehiclePairedWheelsBaking { LeftWheel = entities[2], RightWheel = entities[0] });
            wheels.Clear();
            foreach (Entity entity in entities)
                wheels.Add(new WheelOnVehicle { Entity = entity });
            em.GetBuffer<VehicleWheelEvent>(car).Clear();
            // Events are cleared and the flag disabled beforehand, so the asserts below show that
            // the bake itself refills one event per wheel and re-enables the flag.
            em.SetComponentEnabled<VehicleUpdateWheelData>(car, false);

            DefaultWorldInitialization.Bake(game.World);

            Assert.Equal(3, wheels.Length);
            // Trace: the single pair (left = entities[2], right = entities[0]) links slot 2 and
            // slot 0 to each other. Slot 1 appears in no pair, so it stays -1.
            Assert.Equal(new[] { 2, -1, 0 }, Enumerable.Range(0, 3).Select(i => wheels[i].AxlePairedWheelIndex));
            Assert.Equal(3, em.GetBuffer<VehicleWheelEvent>(car).Length);
            Assert.True(em.IsComponentEnabled<VehicleUpdateWheelData>(car));
        }

        [Fact]
        public void TheCompoundHoldsTheBodyAndOneProtectorPerFlaggedWheel()
        {
            using Game game = new Game();
            // Two frames are run so the collider update has happened before the compound is
            // inspected.
            game.Run(2);

            Collider compound = game.Get<PhysicsCollider>(game.Vehicle).Value.Value;
            Assert.Equal(ColliderType.Compound, compound.Type);
            // Five children are the body plus four protectors. Expected indices 1..4 mean the body
            // is child 0 and wheel i's protector is child i+1.
            Assert.Equal(5, compound.Children.Length);
            Assert.Equal(new[] { 1, 2, 3, 4 }, Enumerable.Range(0, 4).Select(i => game.Wheels[i].WheelProtectorChildColliderIndex));
            // The flag is turned off after the rebuild, so the compound is not rebuilt every
            // frame.
            Assert.False(game.Em.IsComponentEnabled<VehicleUpdateColliders>(game.Vehicle));
        }

        [Fact]
        public void TheCompoundIsRebuiltOnlyWhileFlaggedAndDisposedWithItsVehicle()
        {
            using Game game = new Game();
            game.Run(2);
            Entity car = game.Vehicle;
            BlobAssetReference<Collider> first = game.Get<PhysicsCollider>(car).Value;
            DynamicBuffer<WheelOnVehicle> wheels = game.Wheels;
            // Only wheel 0 drops its protector. While the flag is off, the next frame leaves the
            // old five-child compound in place.
            wheels[0] = wheels[0] with { Wheel = wheels[0].Wheel with { AddWheelProtectorColliders = false } };
            game.Run(1);
            Assert.Equal(5, game.Get<PhysicsCollider>(car).Value.Value.Children.Length);

            // Re-enabling the flag forces a rebuild. The old blob is disposed (IsCreated false)
            // and the new compound has four children.
            game.Em.SetComponentEnabled<VehicleUpdateColliders>(car, true);
            game.Run(1);
            BlobAssetReference<Collider> second = game.Get<PhysicsCollider>(car).Value;
            Assert.False(first.IsCreated);
            Assert.Equal(4, second.Value.Children.Length);
            // With no protector for wheel 0, wheels 1..3 shift down to children 1..3.
            Assert.Equal(new[] { 1, 2, 3 }, Enumerable.Range(1, 3).Select(i => game.Wheels[i].WheelProtectorChildColliderIndex));

            // Switching vehicles destroys this car within three frames, and its current compound
            // blob is disposed along with it.
            game.Set("ChangeVehicle", 1f);
            game.Run(3);
            Assert.False(second.IsCreated);
            Assert.False(game.Em.Exists(car));
        }

        [Fact]
        public void WheelEventsAreEmptiedAtTheStartOfEachFrame()
        {
            using Game game = new Game();
            // The baked prefab holds four events, one per wheel. After two frames the live
            // instance's buffer is empty.
            Assert.Equal(4, game.Em.GetBuffer<VehicleWheelEvent>(game.Prefab(0)).Length);
            game.Run(2);
            Assert.Equal(0, game.Em.GetBuffer<VehicleWheelEvent>(game.Vehicle).Length);
        }

        [Fact]
        public void AVehicleSettlesOnItsSuspensionAndStaysUp()
        {
            using Game game = new Game();
            // 90 frames let the body settle. The 60 further frames must keep its height within
            // 0.01 of this sample.
            game.Run(90);
            float height = game.Transform.Position.y;
            game.Run(60);

            Assert.InRange(game.Transform.Position.y, 0.45f, 0.6f);
            Assert.Equal(height, game.Transform.Position.y, 0.01f);
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(game.Wheels[i].IsGrounded));
            // Every wheel must be grounded with its suspension length inside the 0.05 to 0.25
            // band.
            Assert.All(Enumerable.Range(0, 4), i => Assert.InRange(game.Wheels[i].SuspensionLength, 0.05f, 0.25f));
        }

        [Fact]
        public void AVehicleOutOfTheSimulationLeavesTheNextOneSettling()
        {
            using Game game = new Game();
            // One frame is run so game.Vehicle exists; the second instance is placed 5 units along
            // x at the same rotation.
            game.Run(1);
            Entity parked = game.Vehicle;
            Entity next = game.Em.Instantiate(game.Prefab(0));
            game.Em.SetComponentData(next, LocalTransform.FromPositionRotation(game.Transform.Position + new float3(5f, 0f, 0f), game.Transform.Rotation));
            // Adding Simulate and then disabling it takes the first vehicle out of the simulation,
            // and the second must still settle and ground all four wheels.
            game.Em.AddComponent<Simulate>(parked);
            game.Em.SetComponentEnabled<Simulate>(parked, false);
            game.Run(90);

            Assert.InRange(game.Get<LocalTransform>(next).Position.y, 0.45f, 0.6f);
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(game.Em.GetBuffer<WheelOnVehicle>(next)[i].IsGrounded));
        }

        [Fact]
        public void ThrottleDrivesTheBodyForwardAndBrakesStopTheRollingWheels()
        {
            using Game game = new Game();
            // 30 frames of settling come before any input is applied.
            game.Run(30);
            game.Set("Throttle", 1f);
            game.Run(120);
            float speed = game.Speed;
            Assert.True(speed > 5f, $"speed {speed}");
            Assert.True(game.Transform.Position.z > 3f);

            game.Set("Throttle", 0f);
            game.Set("Brake", 1f);
            game.Run(30);
            // After 30 braking frames each wheel's angular velocity is within ±0.5, and the body
            // has lost more than 3 units of speed.
            Assert.All(Enumerable.Range(0, 4), i => Assert.InRange(game.Wheels[i].AngularVelocity, -0.5f, 0.5f));
            Assert.True(game.Speed < speed - 3f, $"speed {game.Speed}");
        }

        [Fact]
        public void SteeringTurnsTheVehicle()
        {
            using Game game = new Game();
            game.Run(30);
            game.Set("Throttle", 1f);
            game.Set("Steering", 1f);
            game.Run(120);
            // Forward x above 0.3 means the heading has turned more than about 17.5 degrees toward
            // +x.
            Assert.True(game.Transform.Forward().x > 0.3f, $"forward {game.Transform.Forward()}");
        }

        [Fact]
        public void ADynamicBodyUnderTheWheelsGetsTheOppositeImpulseAndAKinematicOneNone()
        {
            using Game game = new Game();
            game.Run(60);
            // The two calls differ only in the third argument and the position: the nonzero one is
            // the dynamic body at z +3.1 and the zero one the kinematic body at z -3.1. The hit
            // checks show wheel 0 lands on the first and wheel 2 on the second.
            Entity dynamicBody = game.Platform(0.05f, float3.zero, 1f / 500f, new float3(0f, 0f, 3.1f));
            Entity kinematicBody = game.Platform(0.05f, float3.zero, 0f, new float3(0f, 0f, -3.1f));
            game.Run(1);

            // This is the velocity change gravity alone gives in one frame. For example, at 1/60 s
            // it is about -0.1635.
            float gravityOnly = -9.81f * World.FrameDeltaTime;
            // The extra 0.1 margin below gravity shows the wheels pushed the dynamic body down.
            Assert.True(game.Get<PhysicsVelocity>(dynamicBody).Linear.y < gravityOnly - 0.1f, $"{game.Get<PhysicsVelocity>(dynamicBody).Linear}");
            Assert.True(game.Wheels[0].IsGrounded && game.Wheels[0].WheelHit.Entity == dynamicBody);
            Assert.True(game.Wheels[2].IsGrounded && game.Wheels[2].WheelHit.Entity == kinematicBody);
            // The kinematic body receives no impulse, so its velocity stays exactly zero.
            Assert.Equal(float3.zero, game.Get<PhysicsVelocity>(kinematicBody).Linear);
        }

        [Fact]
        public void AVehicleThatIsNoRigidBodyLogsTheError()
        {
            using Game game = new Game();
            Entity body = game.Em.CreateEntity();
            game.Em.AddComponentData(body, new Vehicle());
            StringWriter errors = new StringWriter();
            TextWriter standardError = System.Console.Error;
            // Standard error is redirected so the logged message can be read, and the finally
            // block restores it even if Run throws.
            System.Console.SetError(errors);
            try
            {
                game.Run(1);
            }
            finally
            {
                System.Console.SetError(standardError);
            }
            Assert.Contains("must be valid rigidbodies", errors.ToString());
        }

        [Fact]
        public void TheAntiRollImpulseIsAlongTheGroundNormal()
        {
            using Game game = new Game();
            game.Run(2);
            for (int i = 0; i < 4; i++)
            {
                Entity wheel = game.Wheels[i].Entity;
                // Even wheels (0 and 2) get anti-roll stiffness 3000 and odd wheels 0. The
                // friction curves are changed together with it.
                game.Em.SetComponentData(wheel, game.Get<Wheel>(wheel) with { FrictionCurveMaximum = new float2(0.1f, 0f), FrictionCurveMinimum = new float2(0.4f, 0f), AntiRollBarStiffness = i % 2 == 0 ? 3000f : 0f });
            }
            // Re-enabling the flag makes the edited Wheel components be read again.
            game.Em.SetComponentEnabled<VehicleUpdateWheelData>(game.Vehicle, true);
            // Shifting the centre of mass to x -0.5 puts more load on one side.
            game.Em.SetComponentData(game.Vehicle, game.Get<PhysicsMass>(game.Vehicle) with { Transform = new RigidTransform(quaternion.identity, new float3(-0.5f, 0f, 0f)) });
            game.Run(60);

            // Wheel 0 must be compressed more than wheel 1, by over 0.02.
            Assert.True(game.Wheels[0].SuspensionLength < game.Wheels[1].SuspensionLength - 0.02f);
            float3 velocity = game.Get<PhysicsVelocity>(game.Vehicle).Linear;
            // Near-zero horizontal velocity shows the anti-roll impulse adds no sideways or
            // forward push.
            Assert.True(math.abs(velocity.x) + math.abs(velocity.z) < 1e-3f, $"velocity {velocity}");
        }

        [Fact]
        public void WheelsSitUnderTheirMountsAtTheSuspensionLengthAndSteerAngle()
        {
            // Both vehicle choices are checked, with ChangeVehicle set to 1 and then 2.
            foreach (int vehicle in new[] { 0, 1 })
            {
                using Game game = new Game();
                game.Set("ChangeVehicle", vehicle + 1f);
                game.Run(30);
                game.Set("Throttle", 1f);
                game.Set("ShiftUp", 1f);
                game.Set("Steering", 0.5f);
                game.Run(40);

                RigidTransform chassis = new RigidTransform(game.Transform.Rotation, game.Transform.Position);
                for (int i = 0; i < 4; i++)
                {
                    WheelOnVehicle wheel = game.Wheels[i];
                    LocalTransform wheelTransform = game.Get<LocalTransform>(wheel.Entity);
                    RigidTransform mount = math.mul(chassis, wheel.SuspensionLocalTransform);
                    // The mount's world transform is moved down its own up axis by the suspension
                    // length. For example, an upright mount at y 1.0 with length 0.2 gives y 0.8.
                    float3 expected = mount.pos - math.rotate(mount.rot, new float3(0f, 1f, 0f)) * wheel.SuspensionLength;
                    Assert.True(math.distance(expected, wheelTransform.Position) < 1e-4f, $"wheel {i} at {wheelTransform.Position}, expected {expected}");
                    float3 forward = math.rotate(wheelTransform.Rotation, new float3(0f, 0f, 1f));
                    // The wheel's forward vector dotted with the chassis x axis equals the sine of
                    // the steer angle; an angle of 0 gives 0.
                    Assert.Equal(math.sin(wheel.SteerAngle), math.dot(forward, math.rotate(chassis.rot, new float3(1f, 0f, 0f))), 4);

                    LocalTransform spin = game.Get<LocalTransform>(wheel.Wheel.SpinEntity);
                    // The spin rotation lags one frame, so one step of angular velocity is taken
                    // off. For a rotation about x, the quaternion's x part is sin(angle/2).
                    float angle = wheel.RotationAngle - World.FrameDeltaTime * wheel.AngularVelocity;
                    Assert.Equal(math.sin(angle * 0.5f), spin.Rotation.value.x, 4);
                }
                // These checks ensure steering and spin actually happened, so the per-wheel checks
                // above are not passed trivially by zero angles.
                Assert.True(game.Wheels[0].SteerAngle > 0.1f);
                Assert.True(math.abs(game.Wheels[3].RotationAngle) > 0f);
            }
        }
    }
}
