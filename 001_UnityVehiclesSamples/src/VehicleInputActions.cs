/*
 * Creates eleven named input actions with no bindings and exposes them through the
 * DefaultMapActions view, so callers read them as DefaultMap.Steering and so on. Enable switches
 * every one of them on; none of them reports values before that.
 */
using UnityEngine.InputSystem;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// The sample's input actions, as the input system generates them from an actions asset. The
    /// device sets their values; there is no binding data.
    /// </summary>
    public class VehicleInputActions
    {
        /// <summary>
        /// With no type given these are value actions, reporting a continuous reading rather than a
        /// press.
        /// </summary>
        private readonly InputAction m_Steering = new InputAction("Steering");
        private readonly InputAction m_Throttle = new InputAction("Throttle");
        private readonly InputAction m_Brake = new InputAction("Brake");
        private readonly InputAction m_Handbrake = new InputAction("Handbrake");
        /// <summary>
        /// Button actions, which treat their control as pressed or released.
        /// </summary>
        private readonly InputAction m_ShiftUp = new InputAction("ShiftUp", InputActionType.Button);
        private readonly InputAction m_ShiftDown = new InputAction("ShiftDown", InputActionType.Button);
        private readonly InputAction m_EngineStartStop = new InputAction("EngineStartStop", InputActionType.Button);
        private readonly InputAction m_ChangeVehicle = new InputAction("ChangeVehicle", InputActionType.Button);
        private readonly InputAction m_LookConst = new InputAction("LookConst", InputActionType.Value, "Vector2");
        private readonly InputAction m_LookDelta = new InputAction("LookDelta", InputActionType.Value, "Vector2");
        private readonly InputAction m_Zoom = new InputAction("Zoom");

        /// <summary>
        /// A new view on every read; it holds only this instance, so every copy reaches the same
        /// action objects.
        /// </summary>
        public DefaultMapActions DefaultMap => new DefaultMapActions(this);

        public void Enable() => DefaultMap.Enable();

        public struct DefaultMapActions
        {
            private readonly VehicleInputActions m_Wrapper;

            /// <summary>
            /// The wrapper must not be null, since each property reads through it.
            /// </summary>
            public DefaultMapActions(VehicleInputActions wrapper)
            {
                m_Wrapper = wrapper;
            }

            public InputAction Steering => m_Wrapper.m_Steering;
            public InputAction Throttle => m_Wrapper.m_Throttle;
            public InputAction Brake => m_Wrapper.m_Brake;
            public InputAction Handbrake => m_Wrapper.m_Handbrake;
            public InputAction ShiftUp => m_Wrapper.m_ShiftUp;
            public InputAction ShiftDown => m_Wrapper.m_ShiftDown;
            public InputAction EngineStartStop => m_Wrapper.m_EngineStartStop;
            public InputAction ChangeVehicle => m_Wrapper.m_ChangeVehicle;
            public InputAction LookConst => m_Wrapper.m_LookConst;
            public InputAction LookDelta => m_Wrapper.m_LookDelta;
            public InputAction Zoom => m_Wrapper.m_Zoom;

            public void Enable()
            {
                // Enables each action singly, since they belong to no action map; the array is
                // built anew on each call.
                foreach (InputAction action in new[] { Steering, Throttle, Brake, Handbrake, ShiftUp, ShiftDown, EngineStartStop, ChangeVehicle, LookConst, LookDelta, Zoom })
                    action.Enable();
            }
        }
    }
}
