using Unity.Entities;
using Unity.Physics;

namespace Unity.Vehicles
{
    /// <summary>
    /// Keeps the closest hit of a wheel cast that is not on the vehicle's own body
    /// </summary>
    public struct WheelClosestHitCollector : ICollector<ColliderCastHit>
    {
        private readonly Entity _vehicleEntity;

        public WheelClosestHitCollector(Entity vehicleEntity)
        {
            _vehicleEntity = vehicleEntity;
            ClosestHit = default;
            MaxFraction = 1f;
            NumHits = 0;
        }

        public ColliderCastHit ClosestHit { get; private set; }
        public float MaxFraction { get; private set; }
        public int NumHits { get; private set; }

        public bool AddHit(ColliderCastHit hit)
        {
            if (hit.Entity == _vehicleEntity)
                return false;
            ClosestHit = hit;
            MaxFraction = hit.Fraction;
            NumHits = 1;
            return true;
        }
    }
}
