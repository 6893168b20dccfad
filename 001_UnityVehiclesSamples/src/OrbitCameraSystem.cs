/*
 * Turns and zooms each entity with OrbitCamera, OrbitCameraControl and LocalTransform by this
 * frame's inputs, keeping the yaw, pitch and distance in the component so that they add up over
 * frames. It then sets the entity's transform to look at its followed entity from that distance,
 * before TransformSystemGroup, so the move shows this frame.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// Places each orbit camera around its followed entity, turned by the look input and moved in
    /// or out by the zoom input
    /// </summary>
    [UpdateAfter(typeof(PlayerControllerInputsSystem))]
    [UpdateBefore(typeof(TransformSystemGroup))]
    [BurstCompile]
    public partial struct OrbitCameraSystem : ISystem
    {
        [BurstCompile]
        void OnUpdate(ref SystemState state)
        {
            new OrbitCameraJob
            {
                // Writable, because the job writes the camera's transform while it reads the
                // followed entity's.
                LocalTransformLookup = SystemAPI.GetComponentLookup<LocalTransform>(false)
            }.Schedule();
        }

        [BurstCompile]
        [WithAll(typeof(LocalTransform))]
        partial struct OrbitCameraJob : IJobEntity
        {
            public ComponentLookup<LocalTransform> LocalTransformLookup;

            void Execute(Entity entity, ref OrbitCamera orbitCamera, in OrbitCameraControl cameraControl)
            {
                orbitCamera.Yaw += cameraControl.Look.x * orbitCamera.RotationSpeed;
                // Held short of straight up or down, where the orbit would turn over
                orbitCamera.Pitch = math.clamp(orbitCamera.Pitch - cameraControl.Look.y * orbitCamera.RotationSpeed, -89f, 89f);
                orbitCamera.Distance = math.clamp(orbitCamera.Distance + cameraControl.Zoom * orbitCamera.ZoomSpeed, orbitCamera.MinDistance, orbitCamera.MaxDistance);

                // Without a followed transform, as with a null FollowedEntity, the angles and
                // distance still change but the camera stays where it is.
                if (LocalTransformLookup.TryGetComponent(orbitCamera.FollowedEntity, out LocalTransform followedTransform))
                {
                    quaternion rotation = math.mul(quaternion.RotateY(math.radians(orbitCamera.Yaw)), quaternion.RotateX(math.radians(orbitCamera.Pitch)));
                    // Backs off from the target along the view direction. Example: yaw 90, pitch
                    // 0, distance 5 gives forward (1,0,0), so the camera sits 5 units toward -x; a
                    // positive pitch tilts forward down and lifts the camera.
                    float3 position = followedTransform.Position - math.rotate(rotation, new float3(0f, 0f, 1f)) * orbitCamera.Distance;
                    LocalTransformLookup[entity] = LocalTransform.FromPositionRotation(position, rotation);
                }
            }
        }
    }
}
