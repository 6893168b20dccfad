/*
 * Reads the device input actions each frame and writes them into every player's PlayerInputs and
 * into the OrbitCameraControl of that player's controlled camera. InputResources holds one
 * VehicleInputActions instance, created and enabled after assemblies load, which all players read.
 * Button actions become one-frame flags, and the vehicle choice becomes a zero-based index.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

namespace Unity.Vehicles.Samples
{
    public static class InputResources
    {
        public static VehicleInputActions InputActions;

        /// <summary>
        /// Runs after assemblies load, so the actions exist and are enabled before any system
        /// update reads them.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        public static void Reset()
        {
            InputActions = new VehicleInputActions();
            InputActions.Enable();
            InputActions.DefaultMap.Enable();
        }
    }

    public partial struct PlayerControllerInputsSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            float deltaTime = state.WorldUnmanaged.Time.DeltaTime;

            var inputActions = InputResources.InputActions.DefaultMap;

            ComponentLookup<OrbitCameraControl> cameraControlLookup = SystemAPI.GetComponentLookup<OrbitCameraControl>();

            foreach ((RefRW<PlayerInputs> playerInputs, var playerController) in SystemAPI.Query<RefRW<PlayerInputs>, PlayerController>())
            {
                playerInputs.ValueRW.Steering = inputActions.Steering.ReadValue<float>();
                playerInputs.ValueRW.Throttle = inputActions.Throttle.ReadValue<float>();
                playerInputs.ValueRW.Brake = inputActions.Brake.ReadValue<float>();
                playerInputs.ValueRW.Handbrake = inputActions.Handbrake.ReadValue<float>();

                // Each button flag is cleared first and set only on the frame of the press, so a
                // held key triggers once.
                playerInputs.ValueRW.ShiftUp = false;
                if (inputActions.ShiftUp.WasPressedThisFrame())
                {
                    playerInputs.ValueRW.ShiftUp = true;
                }

                playerInputs.ValueRW.ShiftDown = false;
                if (inputActions.ShiftDown.WasPressedThisFrame())
                {
                    playerInputs.ValueRW.ShiftDown = true;
                }

                playerInputs.ValueRW.EngineStartStop = false;
                if (inputActions.EngineStartStop.WasPressedThisFrame())
                {
                    playerInputs.ValueRW.EngineStartStop = true;
                }

                if (inputActions.ChangeVehicle.WasPressedThisFrame())
                {
                    // The action's value is one-based, so a value of 1 selects index 0, while -1
                    // below means no request.
                    playerInputs.ValueRW.ChangeVehicle = (int)inputActions.ChangeVehicle.ReadValue<float>() - 1;
                }
                else
                {
                    playerInputs.ValueRW.ChangeVehicle = -1;
                }

                if (cameraControlLookup.HasComponent(playerController.ControlledCamera))
                {
                    var orbitCameraControl = cameraControlLookup.GetRefRW(playerController.ControlledCamera);

                    if (orbitCameraControl.IsValid)
                    {
                        orbitCameraControl.ValueRW.Look = float2.zero;

                        // Whichever source moved more this frame wins, measured by squared length.
                        if (math.lengthsq(inputActions.LookConst.ReadValue<UnityEngine.Vector2>()) > math.lengthsq(inputActions.LookDelta.ReadValue<UnityEngine.Vector2>()))
                        {
                            // Constant input is a rate and is scaled by frame time; for example
                            // (1, 0) at 0.02 s gives (0.02, 0), whereas delta input is already a
                            // per-frame amount.
                            orbitCameraControl.ValueRW.Look = inputActions.LookConst.ReadValue<UnityEngine.Vector2>() * deltaTime;
                        }
                        else
                        {
                            orbitCameraControl.ValueRW.Look = inputActions.LookDelta.ReadValue<UnityEngine.Vector2>();
                        }

                        // The zoom value is negated before it is stored.
                        orbitCameraControl.ValueRW.Zoom = inputActions.Zoom.ReadValue<float>() * -1f;
                    }
                }
            }
        }
    }
}
