using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// What the game spawns at start, where, and what it has spawned
    /// </summary>
    public struct GameSetup : IComponentData
    {
        public Entity PlayerPrefab;
        public Entity CameraPrefab;
        public float3 SpawnPosition;
        public quaternion SpawnRotation;
        /// <summary>
        /// The spawn position varies by up to this much each way on each axis.
        /// </summary>
        public float3 SpawnPointRandom;

        public bool HasInitialized;
        public Entity LocalPlayer;
        public Entity LocalCamera;
        public Entity LocalVehicle;
    }
}
