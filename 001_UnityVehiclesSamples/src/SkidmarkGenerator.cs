using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Unity.Vehicles.Samples
{
    /// <summary>
    /// Lays a wheel's skidmarks as a bounded trail of sections, for a renderer to draw
    /// </summary>
    public class SkidmarkGenerator : MonoBehaviour
    {
        /// <summary>
        /// A cross-section of the mark
        /// </summary>
        public struct Section
        {
            public float3 Position;
            public float3 Normal;
            /// <summary>
            /// Across the mark; it reaches half the width each way from Position.
            /// </summary>
            public float3 Tangent;
            /// <summary>
            /// Along the mark.
            /// </summary>
            public float3 Binormal;
            public float Width;
            public float Strength;
            /// <summary>
            /// The first section of a piece of trail, not joined to the section before.
            /// </summary>
            public bool StartsPiece;
        }

        public int MaxSections = 512;
        public float MinSectionDistance = 0.25f;
        /// <summary>
        /// Lifts the mark off the ground so that the ground does not show through it.
        /// </summary>
        public float GroundOffset = 0.02f;

        private List<Section> _sections;
        private bool _pieceEnded = true;

        public IReadOnlyList<Section> Sections => _sections ?? (IReadOnlyList<Section>)Array.Empty<Section>();

        /// <summary>
        /// Adds a section once the wheel has moved far enough from the last one; an amount of zero
        /// ends the piece of trail.
        /// </summary>
        public void AddSkidmarkIfNeeded(float3 position, float3 surfaceNormal, float3 tangent, float3 binormal, float width, float amount)
        {
            if (amount <= 0f)
            {
                _pieceEnded = true;
                return;
            }

            position += surfaceNormal * GroundOffset;
            _sections ??= new List<Section>();
            if (!_pieceEnded && math.distance(_sections[_sections.Count - 1].Position, position) < MinSectionDistance)
                return;

            _sections.Add(new Section
            {
                Position = position,
                Normal = surfaceNormal,
                Tangent = tangent,
                Binormal = binormal,
                Width = width,
                Strength = amount,
                StartsPiece = _pieceEnded
            });
            if (_sections.Count > MaxSections)
                _sections.RemoveAt(0);
            _pieceEnded = false;
        }
    }
}
