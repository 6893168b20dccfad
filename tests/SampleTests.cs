using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Unity.Vehicles;
using Unity.Vehicles.Samples;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SampleTests
    {
        /// <summary>
        /// FindObjectsByType also yields components, so asking for GameObject counts only the
        /// GameObjects not yet destroyed.
        /// </summary>
        private static int LiveGameObjects => Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Length;

        private static int Skidmarks(Game game)
        {
            // Total sections over the vehicle's skidmark generators; a rise means a new mark was
            // laid.
            return game.Get<VehicleManagedCleanup>(game.Vehicle).SkidmarkGenerators.Sum(g => g.GetComponent<SkidmarkGenerator>().Sections.Count);
        }

        [Fact]
        public void StartSpawnsThePlayerTheCameraAndTheFirstVehicleAtTheSpawnPoint()
        {
            using Game game = new Game();
            // One frame is enough for the setup to spawn everything checked here.
            game.Run(1);
            GameSetup setup = game.GameSetup;
            PlayerController controller = game.Get<PlayerController>(setup.LocalPlayer);

            Assert.Equal(setup.LocalCamera, controller.ControlledCamera);
            Assert.True(game.Em.HasComponent<MainCamera>(setup.LocalCamera));
            Assert.Equal(setup.LocalVehicle, controller.ControlledVehicle);
            // The controlled vehicle must be an instance, not the prefab itself.
            Assert.True(game.Em.HasComponent<Vehicle>(game.Vehicle) && !game.Em.HasComponent<Prefab>(game.Vehicle));
            Assert.Equal(game.Vehicle, game.Get<OrbitCamera>(setup.LocalCamera).FollowedEntity);
            // The test allows up to 2 off in x and z but none in y.
            float3 offset = game.Transform.Position - setup.SpawnPosition;
            Assert.InRange(offset.x, -2f, 2f);
            Assert.Equal(0f, offset.y);
            Assert.InRange(offset.z, -2f, 2f);
        }

        [Fact]
        public void ANumberKeyPlacesThatVehicleWholeAndANumberPastTheListIsIgnored()
        {
            using Game game = new Game();
            game.Run(2);
            Entity car = game.Vehicle;
            // 9 is past the vehicle list, so three frames later the same car is still controlled.
            game.Set("ChangeVehicle", 9f);
            game.Run(3);
            Assert.Equal(car, game.Vehicle);

            game.Set("ChangeVehicle", 2f);
            game.Run(2);
            Entity root = game.GameSetup.LocalVehicle;
            // The second vehicle is a group: LocalVehicle is its root, and the root's
            // MainVehicleEntity names the truck that the player and camera now follow.
            Entity truck = game.Get<MainVehicleEntity>(root).Entity;
            Assert.Equal(truck, game.Vehicle);
            Assert.Equal(truck, game.Get<OrbitCamera>(game.GameSetup.LocalCamera).FollowedEntity);
            DynamicBuffer<LinkedEntityGroup> group = game.Em.GetBuffer<LinkedEntityGroup>(root);
            // The other physics body in the root's LinkedEntityGroup must sit at offset (0, 0.2,
            // -5.5) from the truck, within 1e-5.
            Entity towed = Enumerable.Range(0, group.Length).Select(i => group[i].Value).Single(e => e != truck && game.Em.HasComponent<PhysicsMass>(e));
            Assert.True(math.distance(new float3(0f, 0.2f, -5.5f), game.Get<LocalTransform>(towed).Position - game.Transform.Position) < 1e-5f);

            // The old car is gone only one frame later.
            game.Run(1);
            Assert.False(game.Em.Exists(car));
        }

        [Fact]
        public void GameSetupOverrideStopsTheSetup()
        {
            using Game game = new Game();
            // Added before any frame, so the setup never initializes and LocalPlayer stays
            // Entity.Null.
            game.Em.AddComponent<GameSetupOverride>(game.Setup);
            game.Run(3);
            Assert.False(game.GameSetup.HasInitialized);
            Assert.Equal(Entity.Null, game.GameSetup.LocalPlayer);
        }

        [Fact]
        public void PlayerInputReachesTheControlledVehicle()
        {
            using Game game = new Game();
            game.Run(1);
            game.Set("Throttle", 0.5f);
            game.Set("Steering", -0.25f);
            game.Set("Brake", 0.1f);
            game.Set("Handbrake", 1f);
            // One frame carries the raw values from the player's inputs into the vehicle's
            // VehicleControl unchanged.
            game.Run(1);

            VehicleControl control = game.Get<VehicleControl>(game.Vehicle);
            Assert.Equal(0.5f, game.Get<PlayerInputs>(game.GameSetup.LocalPlayer).Throttle);
            Assert.Equal((0.5f, -0.25f, 0.1f, 1f), (control.RawThrottleInput, control.RawSteeringInput, control.RawBrakeInput, control.HandbrakeInput));
        }

        [Fact]
        public void AButtonLastsOneFrame()
        {
            using Game game = new Game();
            game.Run(1);
            game.Set("ShiftDown", 1f);
            game.Set("EngineStartStop", 1f);
            // The buttons are pressed in this frame only, so both the player's inputs and the
            // vehicle's control show them now.
            game.Run(1);
            PlayerInputs inputs = game.Get<PlayerInputs>(game.GameSetup.LocalPlayer);
            VehicleControl control = game.Get<VehicleControl>(game.Vehicle);
            Assert.True(inputs.ShiftDown && inputs.EngineStartStop && !inputs.ShiftUp);
            Assert.True(control.ShiftDownInput && control.EngineStartStopInput);

            // InputSystem.Update has released the buttons, so the next frame clears them; the
            // engine stays running because it toggled only once.
            game.Run(1);
            control = game.Get<VehicleControl>(game.Vehicle);
            Assert.False(game.Get<PlayerInputs>(game.GameSetup.LocalPlayer).ShiftDown || control.ShiftDownInput || control.EngineStartStopInput);
            Assert.True(game.Controls.EngineIsRunning);
        }

        [Fact]
        public void TheLargerOfLookConstAndLookDeltaTurnsTheCamera()
        {
            using Game game = new Game();
            game.Run(1);
            game.Set("LookConst", 10f, 0f);
            game.Set("LookDelta", 1f, 2f);
            game.Run(1);
            // The constant 10 outweighs the delta (1, 2) and is scaled by the frame time to 10/60;
            // LookConst stays at 10 into the next frame.
            Assert.Equal(10f / 60f, game.Get<OrbitCameraControl>(game.GameSetup.LocalCamera).Look.x, 5);

            game.Set("LookDelta", 20f, 0f);
            game.Run(1);
            // Now the delta of 20 is the larger, and it is used as it is, with no scaling.
            Assert.Equal(20f, game.Get<OrbitCameraControl>(game.GameSetup.LocalCamera).Look.x);
        }

        [Fact]
        public void TheOrbitCameraFollowsTurnsWithLookAndZoomsWithinItsLimits()
        {
            using Game game = new Game();
            game.Run(30);
            float3 Offset() => game.Get<LocalTransform>(game.GameSetup.LocalCamera).Position - game.Transform.Position;
            // After 30 frames the camera sits 8 from the vehicle, on its -z side.
            Assert.Equal(8f, math.length(Offset()), 4);
            Assert.True(Offset().z < -7f);

            // A look delta of 180 in one frame swings the camera round to the -x side.
            game.Set("LookDelta", 180f, 0f);
            game.Run(1);
            Assert.True(Offset().x < -7f, $"{Offset()}");
            // Vector values persist until set again, so the look is zeroed before the zoom steps.
            game.Set("LookDelta", 0f, 0f);

            game.Set("Zoom", -100f);
            game.Run(1);
            // Zoom past either end is clamped: distance 20 for -100 and 3 for 100.
            Assert.Equal(20f, math.length(Offset()), 4);
            game.Set("Zoom", 100f);
            game.Run(1);
            Assert.Equal(3f, math.length(Offset()), 4);
        }

        [Fact]
        public void EachVehicleGetsOnePresentationAtItsPoseAndOneSkidmarkGeneratorPerWheel()
        {
            using Game game = new Game();
            game.Run(30);
            // A baseline taken once the vehicle's objects exist; thirty more frames must not add
            // GameObjects.
            int liveGameObjects = LiveGameObjects;
            game.Run(30);

            VehicleManagedCleanup cleanup = game.Get<VehicleManagedCleanup>(game.Vehicle);
            // Four distinct generators, and four in the presentation's list, one per wheel.
            Assert.Equal(4, cleanup.SkidmarkGenerators.Distinct().Count());
            Assert.Equal(4, cleanup.ManagedReferences.SkidmarkGenerators.Count);
            Assert.Equal(liveGameObjects, LiveGameObjects);
            Assert.Equal(game.Transform.Position, (float3)cleanup.ManagedReferences.transform.position);
            // Only the w part of the rotation is compared.
            Assert.Equal(game.Transform.Rotation.value.w, ((quaternion)cleanup.ManagedReferences.transform.rotation).value.w);
        }

        [Fact]
        public void AVehicleChangeDestroysTheOldPresentationAndItsGenerators()
        {
            using Game game = new Game();
            game.Run(30);
            // A copy taken before the change still holds the old references.
            VehicleManagedCleanup cleanup = game.Get<VehicleManagedCleanup>(game.Vehicle);
            int liveGameObjects = LiveGameObjects;
            game.Set("ChangeVehicle", 1f);
            game.Run(3);

            Assert.True(cleanup.ManagedReferences == null);
            Assert.All(cleanup.SkidmarkGenerators, g => Assert.True(g == null));
            Assert.Equal(liveGameObjects, LiveGameObjects);
        }

        [Fact]
        public void ASlidingWheelMarksStaticGroundButNotADynamicBodyAndARollingOneNothing()
        {
            using Game game = new Game();
            game.Run(30);
            int marks = Skidmarks(game);
            game.Set("Throttle", 1f);
            // Rolling under full throttle lays no mark.
            game.Run(120);
            Assert.Equal(marks, Skidmarks(game));

            game.Set("Throttle", 0f);
            game.Set("Handbrake", 1f);
            // Sliding on static ground with the handbrake lays new sections.
            game.Run(30);
            Assert.True(Skidmarks(game) > marks);

            using Game onPlatform = new Game();
            onPlatform.Run(60);
            marks = Skidmarks(onPlatform);
            onPlatform.Platform(0.05f, new float3(0f, 0f, -4f), 0f);
            onPlatform.Set("Handbrake", 1f);
            onPlatform.Run(20);
            // Wheel 2's friction slip shows it slides on the body, yet no section may be added.
            Assert.True(math.lengthsq(onPlatform.Wheels[2].FrictionSlip) > 0.2f);
            Assert.Equal(marks, Skidmarks(onPlatform));
        }

        [Fact]
        public void AMarkLiesAcrossTheWheelsSlip()
        {
            using Game game = new Game();
            game.Run(60);
            game.Set("Handbrake", 1f);
            game.Em.SetComponentData(game.Vehicle, new PhysicsVelocity { Linear = new float3(5f, 0f, 5f) });
            game.Run(3);
            SkidmarkGenerator.Section section = game.Get<VehicleManagedCleanup>(game.Vehicle).SkidmarkGenerators[2].GetComponent<SkidmarkGenerator>().Sections.Last();
            // The wheels slide along (1, 0, 1), so the newest section of wheel 2's generator must
            // have a tangent within about 11.5° of perpendicular to that direction, |cos| < 0.2.
            Assert.True(math.abs(math.dot(section.Tangent, math.normalize(new float3(1f, 0f, 1f)))) < 0.2f);
        }

        [Fact]
        public void IsAnyControlInputTrueCountsAVectorOnlyWhenItIsNonzero()
        {
            VehicleManagedReferences references = new GameObject().AddComponent<VehicleManagedReferences>();
            Assert.False(references.IsAnyControlInputTrue);
            // A zero vector does not count as input, but any nonzero part does, and the Reset flag
            // counts on its own.
            references.CameraControl = new Vector2(0f, 0.1f);
            Assert.True(references.IsAnyControlInputTrue);
            references.CameraControl = new Vector2(0f, 0f);
            references.Reset = true;
            Assert.True(references.IsAnyControlInputTrue);
        }
    }
}
