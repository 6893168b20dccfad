/*
 * Builds a compound physics collider for each vehicle, made of its body collider plus one child
 * per wheel that asks for a wheel protector, and frees those colliders when the vehicle goes away.
 * Vehicles are tagged with VehicleColliderCleanup when first seen. An entity that keeps the tag
 * but loses Vehicle has its collider disposed and the tag removed. Colliders are tracked in a map
 * keyed by entity until they are disposed. A rebuild happens only while the VehicleUpdateColliders
 * enable bit is set, and the bit is cleared afterwards.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Unity.Vehicles
{
	/// <summary>
	///  This system will add and remove VehicleColliderCleanup on entities
	///  Removing the Vehicle will result in the physics collider being cleaned up 
	/// </summary>
	[UpdateInGroup(typeof(BeforePhysicsSystemGroup))]
	[BurstCompile]
	public partial struct VehicleCollidersSystem : ISystem
	{
		/// <summary>
		/// Maps each vehicle entity to the compound collider this system created for it. These
		/// blobs are disposed on rebuild, on cleanup or in OnDestroy.
		/// </summary>
		private NativeHashMap<Entity, BlobAssetReference<Collider>> _createdVehicleColliders;

		[BurstCompile]
		internal void OnCreate(ref SystemState state)
		{
			// The system updates only when some entity has a rebuild request and a
			// PhysicsCollider, or some entity still has VehicleColliderCleanup without Vehicle.
			state.RequireAnyForUpdate(SystemAPI.QueryBuilder().WithAll<VehicleUpdateColliders, PhysicsCollider>().Build(), SystemAPI.QueryBuilder().WithAll<VehicleColliderCleanup>().WithNone<Vehicle>().Build());
			// 128 is only the initial capacity; the map grows as vehicles are added.
			_createdVehicleColliders = new NativeHashMap<Entity, BlobAssetReference<Collider>>(128, Allocator.Persistent);
		}

		[BurstCompile]
		internal void OnDestroy(ref SystemState state)
		{
			// Disposes every collider still tracked at shutdown, so none outlives the system.
			var kvArr = _createdVehicleColliders.GetKeyValueArrays(Allocator.Temp);
			for (var i = 0; i < kvArr.Keys.Length; i++)
			{
				var collider = kvArr.Values[i];
				if (collider.IsCreated)
					collider.Dispose();
			}
			kvArr.Dispose();
			_createdVehicleColliders.Dispose();
		}

		[BurstCompile]
		internal void OnUpdate(ref SystemState state)
		{
			// Handle newly added vehicles
			var vehicles = SystemAPI.QueryBuilder().WithAll<Vehicle>().WithNone<VehicleColliderCleanup>().Build();
			var vehiclesCount = vehicles.CalculateEntityCount();
			if (vehiclesCount > 0)
			{
				var cleanupVehicles = new NativeArray<VehicleColliderCleanup>(vehiclesCount, Allocator.Temp);
				// Every matched vehicle gets a default VehicleColliderCleanup; the array length
				// equals the entity count, one value per entity.
				state.EntityManager.AddComponentData(vehicles, cleanupVehicles);
				cleanupVehicles.Dispose();
			}

			// Handle cleanup of vehicles with no Vehicle
			var cleanupEntities =
				SystemAPI.QueryBuilder().WithAll<VehicleColliderCleanup>().WithNone<Vehicle>().Build();
			if (cleanupEntities.CalculateEntityCount() > 0)
			{
				// Colliders must be disposed before the tag is removed, because removing it drops
				// these entities from the query and their map entries would be unreachable.
				foreach (var (_, entity) in SystemAPI.Query<VehicleColliderCleanup>().WithNone<Vehicle>().WithEntityAccess())
					DisposeColliderForEntity(entity, ref _createdVehicleColliders);

				state.EntityManager.RemoveComponent<VehicleColliderCleanup>(cleanupEntities);
			}

			// Handle updating colliders when VehicleUpdateColliders set
			var query = SystemAPI.QueryBuilder()
				.WithAll<Vehicle, VehicleUpdateColliders, PhysicsCollider, WheelOnVehicle>().Build();
			if (query.CalculateEntityCount() > 0)
			{
				// Pending jobs touching these components must finish before the main-thread loop
				// below reads and writes them.
				query.CompleteDependency();
				foreach (var (updateColliders, localTransform, vehicleComponent, physicsCollider, wheelOnVehicle, entity) in SystemAPI
				                                        .Query<EnabledRefRW<VehicleUpdateColliders>, RefRO<LocalTransform>, RefRW<Vehicle>, RefRW<PhysicsCollider>,
					                                        DynamicBuffer<WheelOnVehicle>>().WithAll<VehicleColliderCleanup>()
				                                        .WithEntityAccess())
				{
					var numWheelProtectors = 0;
					foreach (var wheel in wheelOnVehicle)
						if (wheel.Wheel.AddWheelProtectorColliders)
							numWheelProtectors++;

					// Frees the previous compound and its map entry first; otherwise the Add below
					// would meet an existing key and the old blob would leak.
					DisposeColliderForEntity(entity, ref _createdVehicleColliders);

					// For example, four wheels with two protectors give childSize 3: the body at
					// index 0 and the protectors at 1 and 2.
					var childSize = 1 + numWheelProtectors;
					var childrenColliders = new NativeArray<CompoundCollider.ColliderBlobInstance>(childSize, Allocator.Temp);
					var childrenIndex = 0;

					var bodyChild = new CompoundCollider.ColliderBlobInstance
					{
						CompoundFromChild = new RigidTransform(quaternion.identity, float3.zero),
						Collider = vehicleComponent.ValueRO.BodyCollider,
						Entity = entity
					};
					childrenColliders[childrenIndex] = bodyChild;
					childrenIndex++;

					for (var i = 0; i < wheelOnVehicle.Length; i++)
					{
						var wheel = wheelOnVehicle[i];
						if (wheel.Wheel.AddWheelProtectorColliders)
						{
							var wheelProtectorChild = new CompoundCollider.ColliderBlobInstance
							{
								CompoundFromChild = new RigidTransform(wheel.SuspensionLocalTransform.rot,
									wheel.SuspensionLocalTransform.pos),
								Collider = wheel.Wheel.WheelCollider,
								Entity = wheel.Entity
							};
							childrenColliders[childrenIndex] = wheelProtectorChild;
							// Records where this wheel's protector sits inside the compound so it
							// can be found later.
							wheel.WheelProtectorChildColliderIndex = childrenIndex;
							childrenIndex++;
						}

						// The buffer element is a copy, so it must be written back to keep the
						// index.
						wheelOnVehicle[i] = wheel;
					}

					var compoundCollider = CompoundCollider.Create(childrenColliders);
					physicsCollider.ValueRW.Value = compoundCollider;
					_createdVehicleColliders.Add(entity, compoundCollider);

					childrenColliders.Dispose();
					// Clearing the enable bit stops the vehicle being rebuilt every frame.
					updateColliders.ValueRW = false;
				}
			}
		}

		static void DisposeColliderForEntity(Entity entity, ref NativeHashMap<Entity, BlobAssetReference<Collider>> createdVehicleColliders)
		{
			// Entities with no tracked collider, such as vehicles never rebuilt, have nothing to
			// free.
			if (!createdVehicleColliders.TryGetValue(entity, out var collider))
				return;

			if (collider.IsCreated)
				collider.Dispose();
			createdVehicleColliders.Remove(entity);
		}
	}
}
