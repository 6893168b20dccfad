using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// The look and zoom inputs of this frame
    /// </summary>
    public struct OrbitCameraControl : IComponentData
    {
        public float2 Look;
        /// <summary>
        /// Positive moves the camera out.
        /// </summary>
        public float Zoom;
    }
}
