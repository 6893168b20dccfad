/*
 * Holds references to a vehicle's managed presentation objects, its input flags and skidmark
 * settings. SkidmarkGenerators starts null and is filled per wheel index on first use.
 * IsAnyControlInputTrue reports whether any input is active.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Serialization;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// A collection of references to managed objects created for a vehicle,
    /// with some diagnostic information.
    /// </summary>
    public class VehicleManagedReferences : MonoBehaviour
    {
        public GameObject MainGameObject;
        public GameObject SkidmarkGroup;
        public GameObject SkidmarkGeneratorPrefab;
        [HideInInspector]
        public Dictionary<int, SkidmarkGenerator> SkidmarkGenerators = null;

        [Range(0f, 1f)]
        public float SkidmarkThreshold = 0.1f;

        public bool Drive;
        public Vector2 Turn;
        public bool Brake;
        public bool Handbrake;
        public bool Boost;
        public bool ToggleCamera;
        public Vector2 CameraControl;
        public bool Reset;
        public bool ToggleHeadlights;
        public bool ToggleHighBeams;

        /// <summary>
        /// Vector inputs count as active whenever their squared length is above zero, so any
        /// non-zero axis value qualifies.
        /// </summary>
        public bool IsAnyControlInputTrue => Drive || math.lengthsq(Turn) > 0f || Brake || Handbrake || Boost ||
                                             ToggleCamera || math.lengthsq(CameraControl) > 0f || Reset ||
                                             ToggleHeadlights || ToggleHighBeams;
    }
}
