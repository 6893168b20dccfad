/*
 * Runs the vehicle control system over whole frames of a Game and checks the VehicleControlData
 * left on the player's vehicle: engine start and stop, automatic and manual gear changes,
 * steering, the brake-to-reverse swap, torque sharing, aerodynamic impulses and the engine speed
 * modes. Most tests first run 30 or 60 idle frames so the spawned vehicle exists and has settled.
 * Input is then set through Game.Set, and results are read after a few more frames. One test
 * instead calls the job's static ShiftInto directly on a prefab's data and buffer, with no frame
 * run.
 */
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Vehicles;
using Xunit;
using static Unity.Vehicles.VehicleControlEvent.Type;

namespace Tests
{
    public class ControlTests
    {
        /// <summary>
        /// Copies the event types from the vehicle's control event buffer, in buffer order; the
        /// tests compare it with only the events of the frames just run, so they rely on older
        /// events not staying in the buffer.
        /// </summary>
        private static VehicleControlEvent.Type[] Events(Game game)
        {
            DynamicBuffer<VehicleControlEvent> events = game.Em.GetBuffer<VehicleControlEvent>(game.Vehicle);
            return Enumerable.Range(0, events.Length).Select(i => events[i].EventType).ToArray();
        }

        [Fact]
        public void ThrottleFromRestStartsTheEngineAndTheAutomaticBoxShiftsUpWithSpeed()
        {
            using Game game = new Game();
            // Thirty idle frames let the spawned vehicle exist and settle before any input is set.
            game.Run(30);
            game.Set("Throttle", 1f);
            game.Run(2);
            // Both events come within two frames of the throttle, ShiftUp ahead of StartEngine,
            // and the box is left in first.
            Assert.Equal(new[] { ShiftUp, StartEngine }, Events(game));
            Assert.True(game.Controls.EngineIsRunning);
            Assert.Equal(1, game.Controls.TransmissionCurrentGear);

            // After 180 more frames at full throttle the gear must be second or higher and the
            // engine turning.
            game.Run(180);
            Assert.True(game.Controls.TransmissionCurrentGear >= 2);
            Assert.True(game.Controls.EngineAngularVelocity > 0f);
        }

        [Fact]
        public void SteeringFollowsTheInputAtSteerSpeedAndItsSensitivityAtTheSpeed()
        {
            using Game game = new Game();
            game.Run(30);
            game.Set("Steering", -1f);
            game.Run(2);
            // Two frames move the position by only 2/60 toward -1, so steering ramps instead of
            // jumping; thirty frames later it has reached the input.
            Assert.Equal(-2f / 60f, game.Controls.SteeringPosition, 5);
            game.Run(30);
            Assert.Equal(-1f, game.Controls.SteeringPosition, 4);
            // Wheel 0 is expected at 1.1 times wheel 1's angle: -0.66 against -0.6.
            Assert.Equal(-0.6f * 1.1f, game.Wheels[0].SteerAngle, 4);
            Assert.Equal(-0.6f, game.Wheels[1].SteerAngle, 4);

            // Controls returns a copy, so the with-expression builds a changed copy and
            // SetComponentData writes it back; with the vehicle then moving forward at 5, the
            // position settles at -0.4 instead of -1 while the input stays at -1.
            game.Em.SetComponentData(game.Vehicle, game.Controls with { SteeringSensitivitySpeedReference = 1f });
            game.Em.SetComponentData(game.Vehicle, new PhysicsVelocity { Linear = game.Transform.Forward() * 5f });
            game.Run(30);
            Assert.Equal(-0.4f, game.Controls.SteeringPosition, 4);
        }

        [Fact]
        public void TheManualBoxShiftsOncePerPressAndEngineStartStopToggles()
        {
            using Game game = new Game();
            game.Set("ChangeVehicle", 2f);
            game.Run(30);
            game.Set("EngineStartStop", 1f);
            // Set presses a button only until the next InputSystem.Update, so each Run(3) holds
            // the press for its first frame only.
            game.Run(3);
            Assert.True(game.Controls.EngineIsRunning);
            // Up, up, down is expected to end in first, so each press moves exactly one gear.
            foreach (string shift in new[] { "ShiftUp", "ShiftUp", "ShiftDown" })
            {
                game.Set(shift, 1f);
                game.Run(3);
            }
            Assert.Equal(1, game.Controls.TransmissionCurrentGear);

            // A second press of the same button stops the engine, which also zeroes its angular
            // velocity.
            game.Set("EngineStartStop", 1f);
            game.Run(2);
            Assert.Equal(new[] { StopEngine }, Events(game));
            Assert.False(game.Controls.EngineIsRunning);
            Assert.Equal(0f, game.Controls.EngineAngularVelocity);
        }

        [Fact]
        public void ShiftIntoNumbersTheGearsAndRefusesAMissingOneWithStateUntouched()
        {
            using Game game = new Game();
            // Works on a copy of prefab 0's data and on the prefab's own buffer, with no frame
            // run, so nothing else changes them between calls.
            VehicleControlData data = game.Get<VehicleControlData>(game.Prefab(0));
            DynamicBuffer<VehicleControlEvent> events = game.Em.GetBuffer<VehicleControlEvent>(game.Prefab(0));

            Assert.True(VehicleControlSystem.VehicleControlJob.ShiftInto(2, ref data, ref events));
            // Gear 2's ratio is 2.1 × 3.5 = 7.35; reverse then gives -3 × 3.5 = -10.5.
            Assert.Equal(2.1f * 3.5f, data.TransmissionCurrentGearRatio, 5);
            Assert.True(VehicleControlSystem.VehicleControlJob.ShiftInto(-1, ref data, ref events));
            Assert.Equal(-3f * 3.5f, data.TransmissionCurrentGearRatio, 5);
            // Going from 2 to -1 records ShiftDown, so the event follows the direction of the
            // change.
            Assert.Equal(new[] { ShiftUp, ShiftDown }, new[] { events[0].EventType, events[1].EventType });

            // -1 is refused here because it is already engaged, and -2 and 6 are not gears; each
            // false result must leave gear, ratio and buffer as they were.
            foreach (int missing in new[] { -1, -2, 6 })
                Assert.False(VehicleControlSystem.VehicleControlJob.ShiftInto(missing, ref data, ref events));
            Assert.Equal(-1, data.TransmissionCurrentGear);
            Assert.Equal(-3f * 3.5f, data.TransmissionCurrentGearRatio, 5);
            Assert.Equal(2, events.Length);

            // Neutral is gear 0, with a ratio of exactly 0.
            Assert.True(VehicleControlSystem.VehicleControlJob.ShiftInto(0, ref data, ref events));
            Assert.Equal(0f, data.TransmissionCurrentGearRatio);
        }

        [Fact]
        public void BrakeStopsTheCarThenNeutralThenReverseWhereTheBrakePedalDrivesBackwards()
        {
            using Game game = new Game();
            game.Run(30);
            game.Set("Throttle", 1f);
            game.Run(40);
            game.Set("Throttle", 0f);
            game.Set("Brake", 1f);
            // Two frames into braking from forward motion, the box is still in first and the pedal
            // reads fully down.
            game.Run(2);
            Assert.Equal(1, game.Controls.TransmissionCurrentGear);
            Assert.Equal(1f, game.Controls.BrakePosition);

            // Steps one frame at a time for 120 frames; Distinct keeps first occurrences in order,
            // so the gear must pass 1, 0, -1 in that order and visit no other.
            int[] gears = Enumerable.Range(0, 120).Select(_ =>
            {
                game.Run(1);
                return game.Controls.TransmissionCurrentGear;
            }).Distinct().ToArray();
            Assert.Equal(new[] { 1, 0, -1 }, gears);
            // In reverse, the held brake input shows as throttle position 1 with brake 0, and
            // Speed is negative because it is measured along the vehicle's forward axis.
            Assert.Equal(1f, game.Controls.ThrottlePosition);
            Assert.Equal(0f, game.Controls.BrakePosition);
            Assert.True(game.Speed < -1f, $"speed {game.Speed}");
        }

        [Fact]
        public void TorqueIsSharedByCoefficientAndTheLargerOfBrakeAndHandbrakeWins()
        {
            using Game game = new Game();
            game.Run(30);
            // Wheel 2 gets coefficient 3 while the others keep theirs, so its share must be three
            // times wheel 0's, and the four shares must still add up to gear ratio times engine
            // torque.
            game.Em.SetComponentData(game.Wheels[2].Entity, game.Get<WheelControl>(game.Wheels[2].Entity) with { MotorTorqueCoefficient = 3f });
            game.Set("Throttle", 1f);
            game.Run(30);
            float[] torques = Enumerable.Range(0, 4).Select(i => game.Wheels[i].MotorTorque).ToArray();
            Assert.Equal(3f, torques[2] / torques[0], 4);
            Assert.Equal(game.Controls.TransmissionCurrentGearRatio * game.Controls.EngineTorque, torques.Sum(), 2);

            game.Set("Throttle", 0f);
            game.Set("Brake", 0.2f);
            game.Set("Handbrake", 1f);
            game.Run(2);
            // Wheels 0 and 1 are expected at 500 from the brake, and wheels 2 and 3 at 3750, where
            // the handbrake's torque is the larger.
            Assert.Equal(new[] { 500f, 500f, 3750f, 3750f }, Enumerable.Range(0, 4).Select(i => game.Wheels[i].BrakeTorque));
        }

        [Fact]
        public void AeroDragOpposesTheMotionAndDownforcePushesDown()
        {
            using Game game = new Game();
            game.Run(30);
            game.Set("Throttle", 1f);
            game.Set("Steering", 1f);
            game.Run(90);
            float3 velocity = game.Get<PhysicsVelocity>(game.Vehicle).Linear;
            // The drag must push against the velocity by at least 0.01 per unit of speed, and lie
            // within about 26 degrees of straight opposite, since cos 26° ≈ 0.9.
            Assert.True(math.dot(game.Controls.AeroDragImpulse, velocity) < -0.01f * math.length(velocity));
            Assert.True(math.dot(math.normalize(game.Controls.AeroDragImpulse), math.normalize(velocity)) < -0.9f);
            Assert.True(game.Controls.AeroDownforceImpulse.y < 0f);
        }

        [Fact]
        public void TheAverageModeSumsTheContactVelocityOfEveryPoweredWheel()
        {
            using Game game = new Game();
            game.Run(60);
            // A body of inverse mass 0 moving at 4 along z goes under the wheels; forward speed
            // must then be reported relative to it, the vehicle's speed less 4.
            game.Platform(0.05f, new float3(0f, 0f, 4f), 0f);
            game.Run(1);
            float speed = game.Speed;
            game.Run(1);
            Assert.Equal(speed - 4f, game.Controls.RelativeForwardSpeed, 2);
        }

        [Fact]
        public void MaximumAndMinimumModesPickTheWheelByItsSpeedWhateverItsDirection()
        {
            using Game game = new Game();
            game.Run(60);
            foreach ((VehicleControlAuthoring.EngineAngularVelocityCalculationType mode, float expected) in new[]
                     {
                         (VehicleControlAuthoring.EngineAngularVelocityCalculationType.Maximum, -5f),
                         (VehicleControlAuthoring.EngineAngularVelocityCalculationType.Minimum, -1f)
                     })
            {
                // Each pass writes the mode back through a copy, then overwrites the four wheel
                // angular velocities in the vehicle's buffer just before one frame.
                game.Em.SetComponentData(game.Vehicle, game.Controls with { EngineAngularVelocityCalculation = mode });
                float[] angularVelocities = { -2f, -5f, -1f, -3f };
                DynamicBuffer<WheelOnVehicle> wheels = game.Wheels;
                for (int i = 0; i < 4; i++)
                    wheels[i] = wheels[i] with { AngularVelocity = angularVelocities[i] };
                game.Run(1);
                // Maximum picks -5 and Minimum picks -1, the largest and smallest magnitudes with
                // their sign kept; WheelSpeed is that value times 0.35.
                Assert.Equal(expected * 0.35f, game.Controls.WheelSpeed, 5);
            }
        }
    }
}
