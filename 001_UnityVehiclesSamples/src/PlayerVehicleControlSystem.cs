/*
 * Each update copies every player's PlayerInputs into the VehicleControl of the entity named in
 * its PlayerController.ControlledVehicle, after PlayerControllerInputsSystem has run;
 * ChangeVehicle is not passed on.
 */
using Unity.Burst;
using Unity.Entities;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// Hands each player's inputs to the vehicle it controls
    /// </summary>
    [UpdateAfter(typeof(PlayerControllerInputsSystem))]
    [BurstCompile]
    public partial struct PlayerVehicleControlSystem : ISystem
    {
        [BurstCompile]
        void OnUpdate(ref SystemState state)
        {
            new PlayerVehicleControlJob
            {
                // Writable, since the job sets the controlled vehicle's component, not its own
                // entity's.
                VehicleControlLookup = SystemAPI.GetComponentLookup<VehicleControl>(false)
            }.Schedule();
        }

        [BurstCompile]
        partial struct PlayerVehicleControlJob : IJobEntity
        {
            public ComponentLookup<VehicleControl> VehicleControlLookup;

            void Execute(in PlayerInputs playerInputs, in PlayerController playerController)
            {
                // A controller whose vehicle is null or has no VehicleControl is skipped.
                if (VehicleControlLookup.HasComponent(playerController.ControlledVehicle))
                {
                    // Replaces the whole component, so nothing from earlier frames carries over
                    // and a button input lasts exactly as long as its PlayerInputs flag.
                    VehicleControlLookup[playerController.ControlledVehicle] = new VehicleControl
                    {
                        RawSteeringInput = playerInputs.Steering,
                        RawThrottleInput = playerInputs.Throttle,
                        RawBrakeInput = playerInputs.Brake,
                        HandbrakeInput = playerInputs.Handbrake,
                        ShiftUpInput = playerInputs.ShiftUp,
                        ShiftDownInput = playerInputs.ShiftDown,
                        EngineStartStopInput = playerInputs.EngineStartStop
                    };
                }
            }
        }
    }
}
