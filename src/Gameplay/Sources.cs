using System;
using System.Collections.Generic;
using SeerSpectacles.Core;
using UnityEngine;

namespace SeerSpectacles.Gameplay
{
    // Collects everything worth circling into a reused list. Each kind of source gets its own method,
    // reading out of the lists the game already keeps rather than asking Unity to search for things.
    internal static class Sources
    {
        // Matches Piece.GetComfortRadius, which is 10 m for every comfort source.
        public const float ComfortRadius = 10f;
        public const int WardOff = 1;
        // How far past a cosy area's edge it is still drawn.
        public const float CozyReach = 1f;
        public const float PieceScanSeconds = 2f;
        private static readonly List<Piece> TmpPieces = new List<Piece>();

        // The turret and plant of each piece, looked up once, and whether a component is built.
        private static readonly Dictionary<Piece, (Turret Turret, Plant Plant)> PieceKinds =
            new Dictionary<Piece, (Turret, Plant)>();
        private static readonly Dictionary<Component, bool> Built =
            new Dictionary<Component, bool>();
        // The floor found under each spot, keyed by its position rounded to a quarter metre. The
        // positions are absolute world ones.
        private static readonly Dictionary<long, float> Floors = new Dictionary<long, float>();
        private static readonly List<Found> PieceFinds = new List<Found>();
        /// <summary>
        /// Starts far in the past so the first call always scans.
        /// </summary>
        private static float _pieceScanAt = -999f;
        private static Vector3 _pieceScanFrom;
        private static float _pruneAt;
        private static int _solidMask;

        public static void Collect(Vector3 viewer, float sight, float cropRange, List<Found> into)
        {
            // The list is rebuilt from scratch on every call.
            into.Clear();
            // Only walk the kinds that are shown.
            if (Cfg.Shows(Category.Workshop)) Stations(viewer, sight, into);
            if (Cfg.Shows(Category.Ward)) Wards(viewer, sight, into);
            if (Cfg.Shows(Category.Base) || Cfg.Shows(Category.Warmth)) Effects(viewer, sight, into);
            if (Cfg.Shows(Category.Comfort)) Comfort(viewer, sight, into);
            if (Cfg.Shows(Category.Turret) || Cfg.Shows(Category.Crops))
                Pieces(viewer, sight, Math.Min(sight, cropRange), into);
            if (Cfg.Shows(Category.Shield)) Shields(viewer, sight, into);
            if (Cfg.Shows(Category.Mistfree)) Demisters(viewer, sight, into);
            if (Cfg.Shows(Category.Breeding)) Breeding(viewer, sight, into);
            // Runs whatever categories are shown.
            Extensions.Collect(viewer, sight, into);
            // Every 30 seconds, forget destroyed pieces and components.
            if (Time.time > _pruneAt)
            {
                // The first call always prunes, since the next prune time starts at zero.
                _pruneAt = Time.time + 30f;
                // Destroyed keys are gathered first and removed afterwards, because removing from
                // a dictionary while walking its keys throws. A destroyed Unity object compares
                // equal to null, but the dictionary still holds its entry.
                var gone = new List<Piece>();
                foreach (var p in PieceKinds.Keys)
                    if (p == null) gone.Add(p);
                foreach (var p in gone) PieceKinds.Remove(p);
                var goneB = new List<Component>();
                foreach (var c in Built.Keys)
                    if (c == null) goneB.Add(c);
                foreach (var c in goneB) Built.Remove(c);
            }
        }

        /// <summary>Forget the floors found so far. The stored positions are absolute world ones, so a
        /// new world's coordinates could land on a stale answer left by the old one.</summary>
        public static void ClearFloors()
        {
            Floors.Clear();
        }

        // Height of the floor under a spot: solid ground within 12 m below, else the terrain, else the
        // spot's own height.
        private static float FloorUnder(Vector3 c)
        {
            // The ground holds still, so remember each answer by the spot rounded to a quarter metre.
            long key = ((long)(Mathf.RoundToInt(c.x * 4f) & 0xFFFFFF) << 40)
                     | ((long)(Mathf.RoundToInt(c.z * 4f) & 0xFFFFFF) << 16)
                     | (long)(Mathf.RoundToInt(c.y * 4f) & 0xFFFF);
            // The key packs quarter-metre counts: x in bits 40 and up, z in bits 16 to 39, y in
            // the low 16 bits. A spot at x 10.1 rounds to 40 quarter metres in the x field.
            if (Floors.TryGetValue(key, out float known)) return known;

            // Zero means the mask has not been looked up yet; it is fetched on first use and kept.
            if (_solidMask == 0) _solidMask = LayerMask.GetMask("piece", "static_solid", "terrain");
            float y = c.y;
            // Starting 5 cm above the spot lets a spot lying right on a surface still hit it. With
            // no hit, the terrain height is taken, but never above the spot itself.
            if (Physics.Raycast(c + Vector3.up * 0.05f, Vector3.down, out var hit, 12f, _solidMask))
                y = hit.point.y;
            else if (ZoneSystem.instance != null)
                y = Mathf.Min(c.y, ZoneSystem.instance.GetGroundHeight(c));
            // Bound how large the map may grow.
            if (Floors.Count > 50000) Floors.Clear();
            // The stored floor depends on position alone, so a spot read once returns the same
            // height until the map is cleared.
            Floors[key] = y;
            return y;
        }

        // True when a ring of this radius could touch the disc the viewer can see.
        private static bool InSight(Vector3 c, float r, Vector3 viewer, float sight)
            => Utils.DistanceXZ(c, viewer) - r < sight;

        private static V3 V(Vector3 v) => new V3(v.x, v.y, v.z);

        // Records a zone with the floor under its centre; radii too small to draw are skipped.
        internal static void Add(List<Found> into, Category cat, int group, Vector3 c, float r,
            ZoneShape shape, string label, bool faint = false,
            float arc = 0f, float facing = 0f, Color? tint = null)
        {
            // Radii below 0.1 m are not recorded.
            if (r < 0.1f) return;
            var zone = new Zone(V(c), r, shape) { Floor = FloorUnder(c), Arc = arc, Facing = facing };
            into.Add(new Found { Cat = cat, Group = group, Zone = zone, Label = label, Faint = faint, Tint = tint });
        }

        // Built crafting stations and the range they allow building in.
        private static void Stations(Vector3 viewer, float sight, List<Found> into)
        {
            foreach (var station in CraftingStation.m_allStations)
            {
                if (station == null || station.m_rangeBuild <= 0f) continue;
                if (station.m_upgrader) continue; // the upgrade table, which needs no circle
                if (!IsBuilt(station)) continue;
                Vector3 p = station.transform.position;
                float r = station.GetStationBuildRange();
                if (!InSight(p, r, viewer, sight)) continue;
                // Stations of one kind share a group.
                Add(into, Category.Workshop, station.m_name.GetStableHashCode(), p, r, ZoneShape.Ball, station.m_name);
            }
        }

        // Ward stones and the radius they guard; a disabled one is drawn faint.
        private static void Wards(Vector3 viewer, float sight, List<Found> into)
        {
            foreach (var ward in PrivateArea.m_allAreas)
            {
                if (ward == null) continue;
                Vector3 p = ward.transform.position;
                if (!InSight(p, ward.m_radius, viewer, sight)) continue;
                bool on = ward.IsEnabled();
                // Enabled wards are group 0 and disabled ones group 1.
                Add(into, Category.Ward, on ? 0 : WardOff, p, ward.m_radius, ZoneShape.Ball, ward.m_name, faint: !on);
            }
        }

        // Built effect areas: player bases, heat sources and cosy areas.
        private static void Effects(Vector3 viewer, float sight, List<Found> into)
        {
            bool wantBase = Cfg.Shows(Category.Base);
            bool wantWarm = Cfg.Shows(Category.Warmth);
            foreach (var area in EffectArea.GetAllAreas())
            {
                if (area == null || !area.isActiveAndEnabled) continue;
                bool isBase = wantBase && (area.m_type & EffectArea.Type.PlayerBase) != 0;
                bool warmth = wantWarm && (area.m_type & (EffectArea.Type.Heat | EffectArea.Type.WarmCozyArea)) != 0;
                if (!isBase && !warmth) continue;
                if (!IsBuilt(area) || !Shape(area.GetComponent<Collider>(), out var c, out float r, out var shape)) continue;
                // The extra metre covers the cosy reach that may be added below.
                if (!InSight(c, r + CozyReach, viewer, sight)) continue;
                string owner = Owner(area);
                if (isBase) Add(into, Category.Base, 0, c, r, shape, owner);
                // A cosy area without heat still counts a little past its edge.
                if (warmth)
                {
                    // Here warmth holds, so an area without Heat is a cosy area only.
                    bool cozy = (area.m_type & EffectArea.Type.Heat) == 0;
                    Add(into, Category.Warmth, 0, c, cozy ? r + CozyReach : r, shape, owner);
                }
            }
        }

        // Centre and radius of an area's collider. A sphere keeps its scaled radius; anything else
        // uses its bounds, and a capsule taller than it is wide becomes a column.
        private static bool Shape(Collider col, out Vector3 c, out float r, out ZoneShape shape)
        {
            // Every out value is set before any return.
            c = default; r = 0f; shape = ZoneShape.Ball;
            if (col == null || !col.enabled) return false;
            var s = col.transform.lossyScale;
            if (col is SphereCollider sp)
            {
                c = sp.transform.TransformPoint(sp.center);
                // The largest absolute scale axis is used, so a mirrored or unevenly scaled sphere
                // is not shrunk.
                r = sp.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                return true;
            }
            var b = col.bounds;
            c = b.center;
            // Only the horizontal extents set the radius; the height does not.
            r = Mathf.Max(b.extents.x, b.extents.z);
            // A capsule with half-height 3 and radius 2 becomes a column, since 3 exceeds 2.4.
            if (col is CapsuleCollider && b.extents.y > r * 1.2f) shape = ZoneShape.Column;
            return true;
        }

        // Part of a piece, and neither carried by a character nor lying as a dropped item.
        private static bool IsBuilt(Component c)
        {
            // An answer is cached per component; destroyed ones are dropped by the periodic prune.
            if (Built.TryGetValue(c, out var built)) return built;
            built = c.GetComponentInParent<Piece>() != null &&
                    c.GetComponentInParent<Character>() == null &&
                    c.GetComponentInParent<ItemDrop>() == null;
            Built[c] = built;
            return built;
        }

        private static string Owner(Component c)
        {
            var piece = c.GetComponentInParent<Piece>();
            return piece != null ? piece.m_name : c.gameObject.name;
        }

        // Pieces that raise comfort, found by the game's own lookup.
        private static void Comfort(Vector3 viewer, float sight, List<Found> into)
        {
            TmpPieces.Clear();
            // The search reaches one comfort radius past sight, so pieces whose area reaches into
            // view are found.
            Piece.GetAllComfortPiecesInRadius(viewer, sight + ComfortRadius, TmpPieces);
            foreach (var piece in TmpPieces)
            {
                if (piece == null || piece.GetComfort() <= 0) continue;
                Add(into, Category.Comfort, 0, piece.transform.position,
                    ComfortRadius, ZoneShape.Column, piece.m_name);
            }
        }

        // Turrets and crops. Walking every loaded piece is costly, so the result is kept and redone
        // only every two seconds or once the viewer has moved four metres.
        private static void Pieces(Vector3 viewer, float sight, float cropRange, List<Found> into)
        {
            // A reused result keeps the categories and sight of the scan that made it, for up to
            // two seconds.
            if (Time.time - _pieceScanAt < PieceScanSeconds && Utils.DistanceXZ(viewer, _pieceScanFrom) < 4f)
            {
                // The kept list is appended, never handed out, so later kinds can add to the
                // caller's list without touching it.
                into.AddRange(PieceFinds);
                return;
            }
            _pieceScanAt = Time.time;
            _pieceScanFrom = viewer;
            PieceFinds.Clear();
            // A turret can reach past sight, so gather 60 m further.
            bool wantTurret = Cfg.Shows(Category.Turret);
            bool wantCrop = Cfg.Shows(Category.Crops);
            // With sight 40, the search reaches 100 m. The crop range passed in is already capped
            // at sight, so sight plus 60 is always the larger.
            float search = Mathf.Max(sight + 60f, cropRange);
            foreach (var p in Piece.s_allPieces)
            {
                if (p == null) continue;
                var o = p.transform.position;
                float dx = o.x - viewer.x, dz = o.z - viewer.z;
                // Squared distances are compared to avoid a square root per piece.
                if (dx * dx + dz * dz > search * search) continue;
                // A piece's kind never changes, so classify it once.
                if (!PieceKinds.TryGetValue(p, out var kind))
                {
                    kind = (p.GetComponent<Turret>(), p.GetComponent<Plant>());
                    PieceKinds[p] = kind;
                }
                if (wantTurret && kind.Turret != null)
                {
                    var t = kind.Turret;
                    var f = t.transform.forward;
                    // Heading in radians, measured from +Z toward +X: a turret facing +Z gives 0,
                    // and one facing +X gives about 1.57.
                    float facing = Mathf.Atan2(f.x, f.z);
                    if (InSight(o, t.m_viewDistance, viewer, sight))
                        Add(PieceFinds, Category.Turret, 0, o, t.m_viewDistance, ZoneShape.Column,
                            p.m_name, arc: t.m_horizontalAngle, facing: facing);
                }
                if (wantCrop && kind.Plant != null && kind.Plant.m_growRadius > 0f)
                {
                    // Crops are the last check in the loop, so skipping here drops nothing else.
                    if (Utils.DistanceXZ(o, viewer) > cropRange) continue;
                    Add(PieceFinds, Category.Crops, 0, o, kind.Plant.m_growRadius, ZoneShape.Column, kind.Plant.m_name);
                }
            }
            into.AddRange(PieceFinds);
        }

        // Shield generators whose dome is up, centred on the dome.
        private static void Shields(Vector3 viewer, float sight, List<Found> into)
        {
            foreach (var shield in ShieldGenerator.m_instances)
            {
                if (shield == null || shield.m_shieldDome == null) continue;
                if (!ShieldGenerator.CheckShield(shield)) continue;
                Vector3 c = shield.m_shieldDome.transform.position;
                if (!InSight(c, shield.m_radius, viewer, sight)) continue;
                // Without a piece, fall back to the object's name.
                var piece = shield.GetComponent<Piece>();
                Add(into, Category.Shield, 0, c, shield.m_radius, ZoneShape.Column,
                    piece != null ? piece.m_name : shield.name);
            }
        }

        // Built mist clearers and the reach of their force field.
        private static void Demisters(Vector3 viewer, float sight, List<Found> into)
        {
            foreach (var demister in Demister.GetDemisters())
            {
                if (demister == null || !demister.isActiveAndEnabled || !IsBuilt(demister)) continue;
                var ff = demister.m_forceField != null ? demister.m_forceField
                       : demister.GetComponent<ParticleSystemForceField>();
                if (ff == null) continue;
                float r = ff.endRange;
                Vector3 c = demister.transform.position;
                if (!InSight(c, r, viewer, sight)) continue;
                Add(into, Category.Mistfree, 0, c, r, ZoneShape.Column, Owner(demister));
            }
        }

        // Living tame animals that can breed, and the range they check for partners and offspring.
        private static void Breeding(Vector3 viewer, float sight, List<Found> into)
        {
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !c.IsTamed()) continue;
                var pr = c.GetComponent<Procreation>();
                if (pr == null || pr.m_totalCheckRange <= 0f) continue;
                Vector3 p = c.transform.position;
                if (!InSight(p, pr.m_totalCheckRange, viewer, sight)) continue;
                // Animals of one prefab share a group; display names are translated.
                string prefab = Utils.GetPrefabName(c.gameObject);
                Add(into, Category.Breeding, prefab.GetStableHashCode(), p, pr.m_totalCheckRange,
                    ZoneShape.Column, c.m_name);
            }
        }
    }
}
