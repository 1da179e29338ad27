using System.Collections.Generic;
using SeerSpectacles.Core;
using UnityEngine;

namespace SeerSpectacles.Visual
{
    /// <summary>
    /// Ground under a circle, by raycast, cached per 25 cm.
    /// Under a roof, the floor below it counts as the ground.
    /// </summary>
    internal sealed class GroundProbe : IGround
    {
        /// <summary>
        /// The floor search starts this far above the reference height. A surface lower than that
        /// counts as the floor under a roof.
        /// </summary>
        public const float Headroom = 2.2f;
        /// <summary>
        /// Cells per metre: 4 gives 25 cm cells.
        /// </summary>
        private const float Grid = 4f;

        private readonly int _terrainMask;
        private readonly int _solidMask;
        public int Probes { get; private set; }
        private readonly Dictionary<long, float> _cache = new Dictionary<long, float>();

        public GroundProbe()
        {
            _terrainMask = LayerMask.GetMask("terrain");
            _solidMask = LayerMask.GetMask("piece", "static_solid", "terrain");
        }

        public void Clear()
        {
            _cache.Clear();
        }

        public int Cached
        {
            get { return _cache.Count; }
        }

        public float HeightAt(float x, float z, float refY)
        {
            // x and z are snapped to 25 cm cells and the reference height is floored to whole
            // metres. For example, x = 10.13 gives ix = 41, sampled at 10.25.
            int ix = Mathf.RoundToInt(x * Grid), iz = Mathf.RoundToInt(z * Grid), ir = Mathf.FloorToInt(refY);
            // x takes bits 40 to 63, z bits 16 to 39 and height bits 0 to 15. Masking keeps
            // negative values from spilling into the neighbouring field.
            long key = ((long)(ix & 0xFFFFFF) << 40) | ((long)(iz & 0xFFFFFF) << 16) | (ir & 0xFFFF);
            float cached;
            if (_cache.TryGetValue(key, out cached))
                return cached;
            // The probe uses the cell centre, not the asked point, so one cached height is valid
            // for every point in the cell.
            float y = Probe(ix / Grid, iz / Grid, refY);
            // Past 400,000 entries the whole cache is dropped rather than evicted piece by piece.
            if (_cache.Count > 400000)
                _cache.Clear();
            _cache[key] = y;
            return y;
        }

        private float Probe(float x, float z, float refY)
        {
            Probes++;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float ground;
            RaycastHit terrain;
            // Ray from well above the reference height down to the terrain.
            if (Physics.Raycast(new Vector3(x, refY + 400f, z), Vector3.down, out terrain, 1200f, _terrainMask))
                ground = terrain.point.y;
            else
                ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, refY, z)) : refY;

            float roof = refY + Headroom;
            float floor = ground;
            if (ground < roof)
            {
                // The search reaches 0.3 m below the terrain, so a floor lying on the ground is
                // still hit.
                float depth = roof - ground + 0.3f;
                RaycastHit solid;
                Vector3 from = new Vector3(x, roof, z);
                // First solid surface below head height; colliders that belong to a rigidbody are
                // skipped, and the search goes on below them.
                while (Physics.Raycast(from, Vector3.down, out solid, depth - (roof - from.y), _solidMask))
                {
                    if (solid.collider.attachedRigidbody == null) { floor = solid.point.y; break; }
                    from.y = solid.point.y - 0.01f;
                }
            }
            // The result is never below the water level, so lines over water lie on its surface.
            return Mathf.Max(floor, water);
        }
    }
}
