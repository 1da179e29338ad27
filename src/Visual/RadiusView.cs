using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SeerSpectacles.Core;
using SeerSpectacles.Gameplay;
using UnityEngine;
using Zone = SeerSpectacles.Core.Zone;

namespace SeerSpectacles.Visual;

/// Scans the player's surroundings and draws one continuous ribbon per region, rebuilt over
/// several frames.
///
/// A region is the drawing unit because a perimeter belongs to one room and should stay in
/// one mesh. Scanning the player's own surroundings every half-second is what makes this cost
/// independent of how much the world contains, and means the lines show what you are
/// actually near, kept fresh as you walk.
///
/// Over the probe budget, a build is spread across frames. Each build redoes the whole
/// perimeter because seams depend on the other zones, and keeping the result is what makes
/// half-finished work invisible.
public class RadiusView : MonoBehaviour
{
    public static RadiusView Instance { get; private set; }

    public int Mode { get; private set; } = -1;
    public bool Off { get; private set; }
    public float Sight { get; private set; }

    public const float ScanSeconds = 0.5f;
    public const float RebuildMovedShare = 0.15f;
    public const float RebuildMovedMin = 6f;
    public const float StaticRefresh = 30f;
    public const float MovingRefresh = 1f;
    public const float ProbeLifetime = 120f;
    public const float BudgetMs = 2.5f;

    private readonly Dictionary<long, Group> _groups = new();
    private readonly List<Found> _found = new();
    private readonly GroundProbe _probe = new();
    private readonly Stopwatch _watch = new();

    private sealed class Group
    {
        public Category Cat;
        public int Id;
        public bool Faint;
        public Color? Tint;
        public int Sig;
        public bool Dirty;
        public bool Seen;
        public Vector3 BuiltAt;
        public float BuiltTime = -999f;
        public readonly List<Zone> Zones = new();
        public readonly List<string> Labels = new();
        public GameObject Go;
        public Mesh Mesh;
        public int Vertices;
        public int Stretches;
    }

    private sealed class Job
    {
        public Group Group;
        public List<Zone> Zones;
        public List<Polyline> Lines;
        public IEnumerator<int> Steps;
        public Vector3 Viewer;
        public float Range;
    }

    private Job _job;
    private GameObject _root;
    private Material _mat;
    private float _nextScan;
    private float _clearProbeAt;
    private bool _shown;

    public static void Ensure(GameObject host)
    {
        // Only one view is ever made, and none on a headless host, where nothing is drawn.
        if (Instance != null || Jotunn.Managers.GUIManager.IsHeadless()) return;
        Instance = host.AddComponent<RadiusView>();
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        ItemDrop.ItemData mine = SpectacleItem.Worn(p);
        if (mine != null) Keys(p);

        if (mine == null || p.IsDead())
        {
            // _shown makes the teardown run once, when the glasses come off or the player dies,
            // not on every frame after.
            if (_shown) HideAll();
            UI.StandingLine.Hide();
            return;
        }
        // Pausing or switching off only hides the root: regions and meshes stay, so showing them
        // again needs no rebuild.
        bool inMenu = Off || Game.IsPaused();
        if (Root().activeSelf != !inMenu) Root().SetActive(!inMenu);
        if (inMenu) { UI.StandingLine.Hide(); return; }
        _shown = true;
        Sight = Recipes.SightFor(mine.m_quality);

        Vector3 viewer = p.transform.position;

        if (Time.time >= _nextScan)
        {
            // Scanning and the standing line are throttled together, at most once per ScanSeconds.
            _nextScan = Time.time + ScanSeconds;
            Scan(viewer);
            UI.StandingLine.Show(Standing(p));
        }
        if (Time.time >= _clearProbeAt)
        {
            // Every ProbeLifetime seconds the ground probe and floor caches are dropped, so
            // changed ground is picked up again.
            _clearProbeAt = Time.time + ProbeLifetime;
            _probe.Clear();
            Sources.ClearFloors();
        }
        Rebuild(viewer);
        Visibility();

        if (_mat != null)
        {
            // Alpha pulses between 0.76 and 1.0, one cycle about every 3.9 s. The material is
            // shared, so every region pulses together.
            float pulse = 0.88f + 0.12f * Mathf.Sin(Time.time * 1.6f);
            _mat.color = new Color(1f, 1f, 1f, pulse);
        }
    }

    /// The key cycles the shown category; with Shift held it turns the lines off or on.
    private void Keys(Player p)
    {
        if (!ZInput.GetKeyDown(Cfg.CycleKey.Value)) return;
        // The key is ignored while typing in chat or while any menu, inventory or map is open.
        if (Chat.instance != null && Chat.instance.HasFocus()) return;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
            || InventoryGui.IsVisible() || Minimap.IsOpen()) return;

        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift))
        {
            Off = !Off;
            Message(Lang.T(Off ? "seer_mode_off" : "seer_mode_on"));
            return;
        }
        // While off, the key only switches the lines back on and keeps the current mode.
        if (Off) { Off = false; Message(Lang.T("seer_mode_on")); return; }
        Mode = NextMode(Mode);
        Message(Mode < 0
            ? Lang.T("seer_mode_all") : Lang.T("seer_mode_one", Lang.CategoryName((Category)Mode)));
    }

    public int NextMode(int mode)
    {
        // Only categories that have zones or drawn stretches are stepped through. Stepping past
        // the last one returns -1, which means all.
        HashSet<Category> present = new();
        foreach (Group g in _groups.Values)
            if (g.Stretches > 0 || g.Zones.Count > 0) present.Add(g.Cat);

        int i = mode < 0 ? -1 : Categories.Index((Category)mode);
        List<Category> order = new(Categories.All);
        for (int n = i + 1; n < order.Count; n++)
            if (present.Contains(order[n])) return (int)order[n];
        return -1;
    }

    public void SetMode(int mode) { Mode = mode; Visibility(); }
    public void SetOff(bool off) { Off = off; }

    private static void Message(string s)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, s);
    }

    /// Collects what is near, and decides which regions need rebuilding.
    private void Scan(Vector3 viewer)
    {
        Sources.Collect(viewer, Sight, Cfg.CropRange.Value, _found);
        // Zones and labels are refilled on every scan. A group not found again keeps Seen false
        // and is removed below.
        foreach (Group g in _groups.Values) { g.Seen = false; g.Zones.Clear(); g.Labels.Clear(); }

        foreach (Found f in _found)
        {
            // The category goes in the high 32 bits. The id is cast to uint so a negative id does
            // not sign-extend over them: id -1 gives low bits 0xFFFFFFFF and leaves the category
            // intact.
            long key = ((long)f.Cat << 32) | (uint)f.Group;
            if (!_groups.TryGetValue(key, out Group g)) _groups[key] = g = new Group { Cat = f.Cat, Id = f.Group, Dirty = true };
            g.Seen = true; g.Faint = f.Faint;
            // A tint change alone is enough to queue a rebuild.
            if (!Same(g.Tint, f.Tint)) { g.Tint = f.Tint; g.Dirty = true; }
            g.Zones.Add(f.Zone);
            g.Labels.Add(f.Label);
        }

        // Removal is collected first because the dictionary cannot change while it is being
        // enumerated.
        var dead = new List<long>();
        foreach (var pair in _groups)
        {
            long key = pair.Key;
            Group g = pair.Value;
            if (!g.Seen) { dead.Add(key); continue; }

            bool moving = Categories.Moving(g.Cat);
            // Centres are quantised at 1 per metre for moving categories and 5 per metre (0.2 m)
            // for static ones. A moving zone must shift about a metre before it counts as changed.
            int sig = Signature(g.Zones, moving ? 1f : 5f);
            float refresh = moving ? MovingRefresh : StaticRefresh;
            // Rebuild distance is at least 6 m or 15% of sight: sight 60 gives 9 m, sight 30 gives
            // 6 m.
            float moved = Mathf.Max(RebuildMovedMin, Sight * RebuildMovedShare);
            // A rebuild is queued when the zones change, when the viewer is far from where the
            // region was built, or when it is older than 30 s (static) or 1 s (moving).
            if (sig != g.Sig
                || Utils.DistanceXZ(viewer, g.BuiltAt) > moved
                || Time.time - g.BuiltTime > refresh)
            {
                g.Sig = sig;
                g.Dirty = true;
            }
        }
        foreach (long k in dead)
        {
            Group g = _groups[k];
            // A build whose group is going away is dropped, so Finish never fills a destroyed
            // mesh.
            if (_job != null && _job.Group == g) _job = null;
            if (g.Go != null) Destroy(g.Go);
            if (g.Mesh != null) Destroy(g.Mesh);
            _groups.Remove(k);
        }
    }

    /// <summary>
    /// Colours are compared at 8-bit precision, so float jitter does not count as a change. Null
    /// equals only null.
    /// </summary>
    private static bool Same(Color? a, Color? b) => a == null || b == null ? a == b : ((Color32)a.Value).Equals((Color32)b.Value);
    private static int Signature(List<Zone> zones, float perMetre)
    {
        // Per-zone hashes are added, so the same zones in any order give the same signature.
        int h = zones.Count * 7919;
        foreach (Zone z in zones)
        {
            unchecked
            {
                int d = Mathf.RoundToInt(z.Center.X * perMetre);
                d = d * 31 + Mathf.RoundToInt(z.Center.Y * perMetre);
                d = d * 31 + Mathf.RoundToInt(z.Center.Z * perMetre);
                d = d * 31 + Mathf.RoundToInt(z.Radius * 10f);
                d = d * 31 + (byte)z.Shape;
                d = d * 31 + Mathf.RoundToInt(z.Arc) + Mathf.RoundToInt(z.Facing * 20f) * 1009;
                // Shift-and-multiply mixing spreads nearby rounded values before they are summed.
                d ^= d >> 15;
                d *= 739982445;
                d ^= d >> 12;
                h += d;
            }
        }
        return h;
    }

    /// Advances builds until the time budget is spent, so a large arrival cannot open a hole.
    private void Rebuild(Vector3 viewer)
    {
        _watch.Reset();
        _watch.Start();
        // The budget is checked before each step, so at least one step runs per frame, and a
        // single step may overrun it.
        while (_watch.Elapsed.TotalMilliseconds < BudgetMs)
        {
            if (_job == null)
            {
                Group pick = null;
                // The first dirty group in dictionary order is built next.
                foreach (Group g in _groups.Values) if (g.Dirty) { pick = g; break; }
                if (pick == null) break;
                Begin(pick, viewer);
            }
            // The old mesh stays visible until Finish replaces it, so a partly built outline never
            // shows.
            if (!_job.Steps.MoveNext()) { Finish(_job); _job = null; }
        }
        _watch.Stop();
    }

    private void Begin(Group g, Vector3 viewer)
    {
        // Dirty is cleared at the start, so a scan during the build can mark the group again and
        // queue another pass.
        g.Dirty = false;
        bool small = Categories.Small(g.Cat);
        // Small subjects are probed finer but only out to their own, shorter view range.
        float look = ViewRangeOf(g);
        var settings = new OutlineSettings
        {
            Step = small ? 0.12f : 0.50f,
            MinSegments = small ? 12 : 16,
            Viewer = new V3(viewer.x, viewer.y, viewer.z),
            ViewRange = look
        };
        // The zones are copied because Scan clears g.Zones every half-second while this job runs
        // over several frames.
        var zones = new List<Zone>(g.Zones);
        var outline = new List<Polyline>();
        _job = new Job
        {
            Group = g,
            Zones = zones,
            Lines = outline,
            Steps = Outline.Steps(zones, _probe, settings, outline).GetEnumerator(),
            // Built around the viewer at the time, so it holds while they walk around it.
            Viewer = viewer,
            Range = look
        };
    }

    private void Finish(Job job)
    {
        Group g = job.Group;
        // BuiltAt is where the viewer stood when the build began, matching the range the outline
        // was probed for.
        g.BuiltAt = job.Viewer;
        g.BuiltTime = Time.time;
        bool small = Categories.Small(g.Cat);

        if (g.Go == null)
        {
            g.Go = new GameObject($"seer_{g.Cat}_{g.Id}");
            g.Go.transform.SetParent(Root().transform, false);
            g.Mesh = new Mesh { name = g.Go.name };
            // Marked dynamic because the mesh is refilled often.
            g.Mesh.MarkDynamic();
            g.Go.AddComponent<MeshFilter>().sharedMesh = g.Mesh;
            var r = g.Go.AddComponent<MeshRenderer>();
            r.sharedMaterial = Material();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        var st = new RibbonStyle
        {
            Colour = Shade(g),
            Width = small ? Cfg.LineWidth.Value * 0.45f : Cfg.LineWidth.Value,
            Curtain = small ? 0f : Cfg.CurtainHeight.Value,
            Glow = small ? Mathf.Min(0.20f, Cfg.InnerGlow.Value) : Cfg.InnerGlow.Value,
            // Each category sits at its own small height, so overlapping lines of different
            // categories do not fight over the same surface.
            Lift = 0.04f + 0.008f * Mathf.Min(Categories.Index(g.Cat), 20),
            Alpha = (g.Faint ? 0.45f : 1f) * Cfg.Brightness.Value
        };
        g.Vertices = RibbonMesh.Fill(g.Mesh, job.Lines, job.Zones, st, _probe, job.Viewer, job.Range);
        g.Stretches = job.Lines.Count;
    }

    private GameObject Root()
    {
        if (_root != null) return _root;
        _root = new GameObject("seer_lines");
        _root.transform.SetParent(transform, false);
        return _root;
    }

    /// A small subject must be seen close up, so its lines are not built out to the whole
    /// sight radius every time one is scanned. Everything else keeps the radius it is drawn to.
    private float ViewRangeOf(Group g) =>
        Categories.Small(g.Cat) ? Mathf.Min(Sight, Cfg.CropRange.Value) : Sight;

    private static Color Shade(Group g)
    {
        if (g.Tint is Color tint)
        {
            float light = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
            // Tints darker than 0.4 at their brightest channel are lifted toward white: 0.1 blends
            // 45% white, 0.39 blends 16%.
            return light < 0.4f ? Color.Lerp(tint, Color.white, 0.40f - light + 0.15f) : tint;
        }
        Color c = Cfg.ColourOf(g.Cat);
        // Several categories are several things sharing one family colour, and a distinct cast
        // per placeable type is the whole signal, so the colour cycles around the family hue.
        if (Categories.ShadedGroups(g.Cat) && g.Id != 0)
        {
            Color.RGBToHSV(c, out float h, out float s, out float v);
            // The hue shifts by (id mod 7 − 3) × 0.035, within ±0.105. Masking keeps the modulo
            // non-negative, and +1 then % 1 wraps the hue into [0, 1).
            return Color.HSVToRGB((h + ((g.Id & 0x7fffffff) % 7 - 3) * 0.035f + 1f) % 1f, s, v);
        }
        if (g.Cat != Category.Workshop) return c;
        // Station group ids are compared with stable hashes of piece names.
        if (g.Id == "$piece_forge".GetStableHashCode()) return Color.Lerp(c, new Color(1.0f, 0.45f, 0.12f), 0.5f);
        if (g.Id == "$piece_stonecutter".GetStableHashCode()) return Color.Lerp(c, Color.white, 0.5f);
        if (g.Id == "$piece_artisanstation".GetStableHashCode()) return Color.Lerp(c, new Color(0.75f, 0.55f, 0.30f), 0.55f);
        if (g.Id == "$piece_blackforge".GetStableHashCode()) return Color.Lerp(c, new Color(0.62f, 0.30f, 0.08f), 0.5f); // dark orange
        if (g.Id == "$piece_magetable".GetStableHashCode()) return Color.Lerp(c, new Color(1.0f, 0.96f, 0.55f), 0.55f); // pale yellow
        if (g.Id == "$piece_cauldron".GetStableHashCode()) return Color.Lerp(c, new Color(1.0f, 0.72f, 0.62f), 0.55f); // pale red
        if (g.Id == "$piece_preptable".GetStableHashCode()) return Color.Lerp(c, new Color(0.80f, 0.86f, 0.50f), 0.55f); // pale yellow-green
        if (g.Id == "$piece_meadcauldron".GetStableHashCode()) return Color.Lerp(c, new Color(0.90f, 0.55f, 0.30f), 0.55f); // pale orange
        return c;
    }

    private Material Material()
    {
        if (_mat != null) return _mat;
        // Falls back to a second built-in alpha-blended shader if the first is not found.
        Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        _mat = new Material(sh) { name = "seer_radius" };
        // Queue 3100 draws after the default transparent queue (3000).
        _mat.renderQueue = 3100;
        return _mat;
    }

    private void Visibility()
    {
        foreach (Group g in _groups.Values)
        {
            if (g.Go == null) continue;
            bool show = Mode < 0 || (int)g.Cat == Mode;
            if (g.Go.activeSelf != show) g.Go.SetActive(show);
        }
    }

    /// Removes every drawn region. Also clears the probe and the floor cache, so ground that
    /// has changed is not carried into the next time the lines are shown.
    private void HideAll()
    {
        _shown = false;
        // The job is dropped before its group's mesh is destroyed.
        _job = null;
        _probe.Clear();
        Sources.ClearFloors();
        foreach (Group g in _groups.Values)
        {
            if (g.Go != null) Destroy(g.Go);
            if (g.Mesh != null) Destroy(g.Mesh);
        }
        _groups.Clear();
    }

    public int GroupCount => _groups.Count;
    public int ProbeCount => _probe.Probes;

    /// Per category: regions, zones, stretches and vertices, for the watching line.
    public Dictionary<Category, (int g, int z, int p, int v)> Stats()
    {
        var map = new Dictionary<Category, (int, int, int, int)>();
        foreach (Group g in _groups.Values)
        {
            map.TryGetValue(g.Cat, out var s);
            map[g.Cat] = (s.Item1 + 1, s.Item2 + g.Zones.Count, s.Item3 + g.Stretches, s.Item4 + g.Vertices);
        }
        return map;
    }

    /// True once nothing is waiting to be built.
    public bool Settled
    {
        get
        {
            if (_job != null) return false;
            foreach (Group g in _groups.Values) if (g.Dirty) return false;
            // With no regions at all, the view is not reported as settled.
            return _groups.Count > 0;
        }
    }

    /// Every zone of a category as it stands, for the watching line, which measures each
    /// region's own zone instead of the whole colour.
    public List<Zone> ZonesOf(Category cat)
    {
        List<Zone> zones = new();
        foreach (Group g in _groups.Values)
            if (g.Cat == cat) zones.AddRange(g.Zones);
        return zones;
    }

    /// A row per category that applies at the player, in the category's own colour. Empty when
    /// nothing is near, so nothing shows and nothing is reworked.
    private List<(Category cat, Color colour, string text)> Standing(Player p)
    {
        var rows = new List<(Category, Color, string)>();
        Vector3 at = p.transform.position;
        V3 here = new V3(at.x, at.y, at.z);
        foreach (Category cat in Categories.All)
        {
            if (Mode >= 0 && (int)cat != Mode) continue;
            List<string> names = new();
            bool off = true;
            Color colour = Cfg.ColourOf(cat);
            foreach (Group g in _groups.Values)
            {
                if (g.Cat != cat) continue;
                for (int i = 0; i < g.Zones.Count; i++)
                {
                    if (!g.Zones[i].Contains(here)) continue;
                    // A ward reads as off only when every ward containing the player is faint.
                    if (!g.Faint) off = false;
                    string label = Lang.L(g.Labels[i]);
                    if (!names.Contains(label)) names.Add(label);
                    // The row takes the shade of the last containing group.
                    colour = Shade(g);
                }
            }
            if (names.Count == 0) continue;
            string text = Lang.CategoryName(cat);
            if (Categories.NamesInHud(cat))
                text += " (" + string.Join(", ", names) + ")";
            if (cat == Category.Ward)
            {
                if (off) text += " (" + Lang.T("seer_hud_off") + ")";
                else if (!PrivateArea.CheckAccess(at, 0f, false, false)) text += " (" + Lang.T("seer_hud_noaccess") + ")";
            }
            if (cat == Category.Comfort)
                text = Lang.T("seer_hud_comfort", SE_Rested.CalculateComfortLevel(p));
            rows.Add((cat, colour, text));
        }
        return rows;
    }

    /// What applies where the player stands, for checks that read a sentence rather than a
    /// panel. The rows the panel shows, as plain text in the same order.
    public string StandingText(Player p)
    {
        List<string> parts = new();
        foreach (var (_, _, text) in Standing(p)) parts.Add(text);
        // Rows are joined with a middle dot, in panel order.
        return string.Join(" · ", parts);
    }
}
