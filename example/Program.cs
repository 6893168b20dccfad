// The host's part of the sample game: starts the stand-in's default world, builds the scene, bakes
// it, then plays the steps. A number N runs N frames and prints what the player sees; Action=value
// sets an input action (a button is pressed for the next frame only).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Example;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Unity.Vehicles;
using Unity.Vehicles.Samples;
using UnityEngine.InputSystem;

World world = DefaultWorldInitialization.Initialize("Default World");
EntityManager em = world.EntityManager;
Entity gameSetupEntity = Scene.Build(em);
// Baking runs after Build so that the baking systems see the entities the scene created;
// gameSetupEntity is kept for every later lookup.
DefaultWorldInitialization.Bake(world);

int frame = 0;
List<string> events = new List<string>();
foreach (string step in args)
{
    // Only a non-negative integer counts as a frame count, so '0' prints the current state without
    // advancing. '-3' falls through, has no '=', and is reported as skipped.
    if (int.TryParse(step, out int frames) && frames >= 0)
    {
        for (int i = 0; i < frames; i++, frame++)
        {
            world.Update();
            InputSystem.Update();
            Entity controlled = ControlledVehicle();
            // Control events are gathered after every frame, so the printed list covers all frames
            // of this step; it is cleared once printed.
            if (em.HasComponent<VehicleControlEvent>(controlled))
            {
                DynamicBuffer<VehicleControlEvent> controlEvents = em.GetBuffer<VehicleControlEvent>(controlled);
                for (int e = 0; e < controlEvents.Length; e++)
                    events.Add(controlEvents[e].EventType.ToString());
            }
        }
        Console.WriteLine(Describe());
        events.Clear();
        continue;
    }

    string[] parts = step.Split('=');
    float[] value = null;
    if (parts.Length == 2)
        value = parts[1].Split(',').Select(n => float.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : float.NaN).ToArray();
    // A step is skipped when it lacks exactly one '=' or any part is NaN, so 'X=' with an empty
    // value fails; in those cases SetValue is never called. Otherwise it is skipped when SetValue
    // returns false.
    if (value == null || value.Any(float.IsNaN) || !InputSystem.SetValue(parts[0], value))
        Console.WriteLine($"skipped '{step}': not a frame count, a known action or a value that fits it");
}

// Gives Entity.Null when the local player has no PlayerController, and that makes the callers'
// HasComponent checks false.
Entity ControlledVehicle()
{
    GameSetup gameSetup = em.GetComponentData<GameSetup>(gameSetupEntity);
    return em.HasComponent<PlayerController>(gameSetup.LocalPlayer) ? em.GetComponentData<PlayerController>(gameSetup.LocalPlayer).ControlledVehicle : Entity.Null;
}

string Describe()
{
    GameSetup gameSetup = em.GetComponentData<GameSetup>(gameSetupEntity);
    // Prints 'none' when the local camera entity has no LocalTransform.
    string camera = em.HasComponent<LocalTransform>(gameSetup.LocalCamera) ? em.GetComponentData<LocalTransform>(gameSetup.LocalCamera).Position.ToString() : "none";
    string line = $"frame {frame}";
    Entity vehicle = ControlledVehicle();
    if (em.HasComponent<Vehicle>(vehicle))
    {
        LocalTransform transform = em.GetComponentData<LocalTransform>(vehicle);
        VehicleControlData controls = em.GetComponentData<VehicleControlData>(vehicle);
        DynamicBuffer<WheelOnVehicle> wheels = em.GetBuffer<WheelOnVehicle>(vehicle);
        int grounded = Enumerable.Range(0, wheels.Length).Count(i => wheels[i].IsGrounded);
        // Sums the Sections of every skidmark generator listed in the vehicle's
        // VehicleManagedCleanup; the count is 0 without that component.
        int skidmarks = em.HasComponent<VehicleManagedCleanup>(vehicle)
            ? em.GetComponentData<VehicleManagedCleanup>(vehicle).SkidmarkGenerators.Sum(g => g.GetComponent<SkidmarkGenerator>().Sections.Count)
            : 0;
        // Gear 0 prints N, -1 prints R1 and 3 prints 3.
        string gear = controls.TransmissionCurrentGear == 0 ? "N" : controls.TransmissionCurrentGear < 0 ? $"R{-controls.TransmissionCurrentGear}" : $"{controls.TransmissionCurrentGear}";
        // Signed speed along the vehicle's forward axis: a velocity of (0,0,-2) while facing +z
        // prints -2.00.
        float speed = math.dot(em.GetComponentData<PhysicsVelocity>(vehicle).Linear, transform.Forward());
        // The truck/car label checks whether GameSetup.LocalVehicle has MainVehicleEntity, not the
        // controlled vehicle.
        line += $" | {(em.HasComponent<MainVehicleEntity>(gameSetup.LocalVehicle) ? "truck" : "car")} at {transform.Position}"
            + $" | {speed,6:0.00} m/s | gear {gear} | engine {(controls.EngineIsRunning ? "on" : "off")} {controls.EngineAngularVelocity,3:0} rad/s"
            + $" | steering {controls.SteeringPosition,5:0.00} | grounded {grounded}/{wheels.Length} | skidmarks {skidmarks}";
    }
    // Counts every GameObject present, not only those of the controlled vehicle.
    int gameObjects = UnityEngine.Object.FindObjectsByType<UnityEngine.GameObject>(UnityEngine.FindObjectsSortMode.None).Length;
    return line + $" | camera at {camera} | GameObjects {gameObjects} | events: {(events.Count > 0 ? string.Join(", ", events) : "none")}";
}
