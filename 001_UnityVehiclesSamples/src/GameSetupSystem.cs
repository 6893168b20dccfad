/*
 * Spawns the local player, an optional orbit camera and a vehicle from a GameSetup singleton, and
 * later swaps the vehicle when the player asks for another one. On the first update the player and
 * camera are instantiated and linked through PlayerController, and the first entry of the
 * VehiclePrefab buffer is spawned. On every update after that, the player's ChangeVehicle input
 * picks a buffer index. That index is handed to SpawnVehicle, which replaces the previous vehicle
 * and retargets the player and camera.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Vehicles.Samples
{
    [BurstCompile]
    [WorldSystemFilter(WorldSystemFilterFlags.LocalSimulation)]
    [UpdateBefore(typeof(TransformSystemGroup))]
    public partial struct GameSetupSystem : ISystem
    {
        [BurstCompile]
        private void OnCreate(ref SystemState state)
        {
            // The system stays idle unless a GameSetup singleton exists, and any entity carrying
            // GameSetupOverride keeps this setup from running.
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<GameSetup>().WithNone<GameSetupOverride>().Build());
        }

        [BurstCompile]
        private void OnUpdate(ref SystemState state)
        {
            // Jobs are completed before this main-thread code reads and writes components
            // directly, so no scheduled job is still using that data.
            state.EntityManager.CompleteAllTrackedJobs();

            ref GameSetup gameSetup = ref SystemAPI.GetSingletonRW<GameSetup>().ValueRW;

            // HasInitialized makes the spawning below run only once per GameSetup, even though
            // OnUpdate keeps running.
            if (!gameSetup.HasInitialized)
            {
                Entity playerEntity = state.EntityManager.Instantiate(gameSetup.PlayerPrefab);
                gameSetup.LocalPlayer = playerEntity;
                // The controller is read from the prefab rather than the new instance, then edited
                // and written onto the instance at the set call below.
                PlayerController playerController = SystemAPI.GetComponent<PlayerController>(gameSetup.PlayerPrefab);

                Entity cameraEntity = Entity.Null;
                if (gameSetup.CameraPrefab != Entity.Null)
                {
                    cameraEntity = state.EntityManager.Instantiate(gameSetup.CameraPrefab);
                    gameSetup.LocalCamera = cameraEntity;
                    playerController.ControlledCamera = cameraEntity;
                    // MainCamera is added here at runtime, so only the camera spawned by this
                    // system carries it.
                    state.EntityManager.AddComponentData(cameraEntity, new MainCamera());
                }
                state.EntityManager.SetComponentData(playerEntity, playerController);

                // An empty VehiclePrefab buffer leaves the player with no vehicle until a valid
                // change request arrives.
                if (SystemAPI.GetSingletonBuffer<VehiclePrefab>().Length > 0)
                {
                    SpawnVehicle(state.EntityManager, SystemAPI.GetSingletonBuffer<VehiclePrefab>()[0].Prefab, playerEntity, cameraEntity, ref gameSetup);
                }


                gameSetup.HasInitialized = true;
            }

            if (SystemAPI.HasComponent<PlayerInputs>(gameSetup.LocalPlayer))
            {
                PlayerInputs playerInputs = SystemAPI.GetComponent<PlayerInputs>(gameSetup.LocalPlayer);

                // ChangeVehicle is -1 on frames with no request, so the lower bound rejects it,
                // while the upper bound rejects indices past the buffer's end.
                if (playerInputs.ChangeVehicle >= 0 && playerInputs.ChangeVehicle < SystemAPI.GetSingletonBuffer<VehiclePrefab>().Length)
                {
                    SpawnVehicle(state.EntityManager, SystemAPI.GetSingletonBuffer<VehiclePrefab>()[playerInputs.ChangeVehicle].Prefab, gameSetup.LocalPlayer, gameSetup.LocalCamera, ref gameSetup);
                }

            }

        }

        /// <summary>
        /// The player and camera are taken as parameters, but the previous vehicle is always taken
        /// from gameSetup.LocalVehicle.
        /// </summary>
        private void SpawnVehicle(EntityManager entityManager, Entity vehiclePrefab, Entity playerEntity, Entity cameraEntity, ref GameSetup gameSetup)
        {
            // LocalVehicle holds the instantiated root, so destroying it also removes the entities
            // in its LinkedEntityGroup.
            if (entityManager.Exists(gameSetup.LocalVehicle))
            {
                entityManager.DestroyEntity(gameSetup.LocalVehicle);
            }

            NativeList<Entity> otherVehicleEntities = new NativeList<Entity>(Allocator.Temp);
            Entity newVehicleEntity = entityManager.Instantiate(vehiclePrefab);
            Entity prefabRootEntity = newVehicleEntity;
            // LocalVehicle keeps the root even when control passes to a different entity below, so
            // the next swap removes the whole instance.
            gameSetup.LocalVehicle = newVehicleEntity;

            if (entityManager.HasComponent<MainVehicleEntity>(newVehicleEntity))
            {
                // A prefab with MainVehicleEntity names its drivable body separately from its
                // root, and that body becomes the controlled and followed entity.
                newVehicleEntity = entityManager.GetComponentData<MainVehicleEntity>(prefabRootEntity).Entity;

                if (entityManager.HasBuffer<LinkedEntityGroup>(prefabRootEntity))
                {
                    DynamicBuffer<LinkedEntityGroup> linkedEntityGroup = entityManager.GetBuffer<LinkedEntityGroup>(prefabRootEntity);
                    for (int i = 0; i < linkedEntityGroup.Length; i++)
                    {
                        Entity linkedEntity = linkedEntityGroup[i].Value;
                        if (linkedEntity == newVehicleEntity)
                            continue;

                        // Only linked entities with PhysicsMass are gathered; their
                        // prefab-relative transforms must be moved along with the main body.
                        if (entityManager.HasComponent<Unity.Physics.PhysicsMass>(linkedEntity))
                        {
                            otherVehicleEntities.Add(linkedEntity);
                        }
                    }
                }

            }


            PlayerController playerController = entityManager.GetComponentData<PlayerController>(playerEntity);
            playerController.ControlledVehicle = newVehicleEntity;
            entityManager.SetComponentData(playerEntity, playerController);

            // Each axis gets an independent offset in [-r, r]; for example SpawnPointRandom (2, 0,
            // 2) scatters x and z within 2 units and leaves y unchanged.
            float3 randomSpawnPosOffset = new float3(UnityEngine.Random.Range(-gameSetup.SpawnPointRandom.x, gameSetup.SpawnPointRandom.x), UnityEngine.Random.Range(-gameSetup.SpawnPointRandom.y, gameSetup.SpawnPointRandom.y), UnityEngine.Random.Range(-gameSetup.SpawnPointRandom.z, gameSetup.SpawnPointRandom.z));
            LocalTransform spawnTransform = LocalTransform.FromPositionRotation(gameSetup.SpawnPosition + randomSpawnPosOffset, gameSetup.SpawnRotation);
            entityManager.SetComponentData<LocalTransform>(newVehicleEntity, spawnTransform);




            for (int i = 0; i < otherVehicleEntities.Length; i++)
            {
                Entity otherVehicleEntity = otherVehicleEntities[i];
                LocalTransform otherVehicleTransform = entityManager.GetComponentData<LocalTransform>(otherVehicleEntity);
                // TransformTransform composes the spawn pose with each body's prefab-local pose,
                // so a body 1 unit ahead of the origin ends up 1 unit ahead of the spawn point
                // along SpawnRotation.
                entityManager.SetComponentData<LocalTransform>(otherVehicleEntity, spawnTransform.TransformTransform(otherVehicleTransform));
            }

            if(cameraEntity!= Entity.Null)
            {
                OrbitCamera camera = entityManager.GetComponentData<OrbitCamera>(cameraEntity);
                // The camera follows the main body rather than the root, so it tracks the moving
                // physics entity.
                camera.FollowedEntity = playerController.ControlledVehicle;
                entityManager.SetComponentData<OrbitCamera>(cameraEntity, camera);
            }

            otherVehicleEntities.Dispose();
        }
    }
}
