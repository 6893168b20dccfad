using Unity.Entities;

namespace Unity.Vehicles
{
    /// <summary>
    /// Enabled with a request to start or stop the engine, until the request is handled
    /// </summary>
    public struct EngineStartStop : IComponentData, IEnableableComponent
    {
        public bool Start;
    }
}
