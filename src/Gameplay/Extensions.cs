/*
 * Shows radii that other mods' types carry, by reading them through reflection with parsed
 * expressions. Prepare runs once, on the first call to Present, Describe or Collect, and builds
 * rules from the known mods and the config; Add parses each rule's expressions and files it by
 * where its objects come from. Collect evaluates each scan rule's list, then Attachments matches
 * the behaviours on nearby pieces and characters to rules or to the SeerRadius convention through
 * On, which caches the matches per object. Read evaluates one rule against one component and adds
 * a Found through Sources.Add. Failures count against a rule, and Fail turns it off for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using SeerSpectacles.Core;
using UnityEngine;

namespace SeerSpectacles.Gameplay;

/// Lets other mods put radii of their own in the pictures, without needing this mod as a
/// dependency. A known mod lists the types and the fields that are the radius; the player
/// may add more rules in the config. Every rule gets a category, which the filter can show
/// or hide.
///
/// A type with a member called SeerRadius is read by convention; SeerCenter, SeerActive,
/// SeerGroup, SeerFaint, SeerTint, SeerArc, SeerLabel, SeerCategory, SeerTitle, SeerColour
/// (or SeerColor) and SeerShape go with it.
internal static class Extensions
{
    /// <summary>
    /// The member name looked for on types, and also the radius expression that convention rules
    /// evaluate.
    /// </summary>
    public const string Convention = "SeerRadius";

    /// <summary>
    /// One parsed rule. Dead stops every later read, Errors counts failures that were not fatal,
    /// and Drawn counts the zones added, which Describe reports.
    /// </summary>
    private sealed class Rule
    {
        public string Mod;
        public RuleSpec Spec;
        public Type Type;
        /// <summary>
        /// List is set only for Scan rules. The optional expressions stay null when the spec leaves
        /// them blank.
        /// </summary>
        public Expr List, Radius, Center, Active, Group, Faint, Tint, Arc;
        /// <summary>
        /// Only ConventionOf sets these. When any of them is set, Read builds the category for each
        /// object instead of using Cat.
        /// </summary>
        public Expr CategoryExpr, ShapeExpr, TitleExpr, ColourExpr;
        public Template Label;
        public Category Cat;
        public bool Dead;
        public int Errors;
        public int Drawn;
    }

    /// <summary>
    /// Rules holds every added rule, and PieceRules and CharacterRules are its subsets by source.
    /// ConventionRules also stores null for types without SeerRadius, so each type is checked only
    /// once.
    /// </summary>
    private static readonly List<Rule> Rules = [];
    private static readonly List<Rule> PieceRules = [];
    private static readonly List<Rule> CharacterRules = [];
    private static readonly Dictionary<Type, Rule> ConventionRules = [];
    /// <summary>
    /// Assembly names of known mods that had at least one rule added.
    /// </summary>
    private static readonly HashSet<string> FoundMods = [];
    private static readonly Host TheHost = new();
    private static bool _ready;
    /// <summary>
    /// Time after which destroyed hosts are dropped from Attached.
    /// </summary>
    private static float _pruneAt;
    /// <summary>
    /// Errors goes up before the check, so the eighth failure that is not fatal turns a rule off.
    /// </summary>
    private const int MaxErrors = 8;

    /// Whether a named mod is loaded and at least one of its rules was read.
    public static bool Present(string assembly)
    {
        Prepare();
        return FoundMods.Contains(assembly);
    }

    /// What each rule does, one line per rule.
    public static IEnumerable<string> Describe()
    {
        Prepare();
        foreach (var r in Rules)
            yield return $"{r.Mod}: {r.Type?.Name} → {Categories.Key(r.Cat)}{(r.Dead ? " (off)" : "")}, drawn {r.Drawn}";
        foreach (var r in ConventionRules.Values)
            if (r is not null)
                yield return $"{r.Mod}: {r.Type?.Name} → (convention){(r.Dead ? " (off)" : "")}, drawn {r.Drawn}";
    }

    /// Reads what there is to read, once, on first use. The mods in memory are looked at
    /// then, not at start, because they may load after this one.
    private static void Prepare()
    {
        // The flag is set before the config check. If extensions are off at the first call, no
        // rules are read for the rest of the session.
        if (_ready) return;
        _ready = true;
        if (!Cfg.Extensions.Value) return;

        // The dictionary is keyed case-insensitively, so a later assembly with the same name
        // replaces an earlier one. Assemblies whose name cannot be read are skipped.
        var asms = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            try { asms[a.GetName().Name] = a; } catch { }

        foreach (var mod in KnownMods.All)
        {
            if (!asms.TryGetValue(mod.Assembly, out var asm)) continue;
            var ok = 0;
            foreach (var w in mod.Rules)
            {
                if (!RuleSpec.TryParse(w, out var spec, out var err))
                { SeerSpectaclesPlugin.Log.LogWarning($"{mod.Name}: rule not read ({err}): {w}"); continue; }
                if (string.IsNullOrEmpty(spec.Assembly)) spec.Assembly = mod.Assembly;
                // The rule's own assembly is used when it is loaded; otherwise the mod's assembly
                // is used, even when the rule names a different one.
                if (Add(mod.Name, spec, asms.TryGetValue(spec.Assembly, out var own) ? own : asm)) ok++;
            }
            if (ok > 0) FoundMods.Add(mod.Assembly);
            SeerSpectaclesPlugin.Log.LogInfo($"{mod.Name} found: {ok} of {mod.Rules.Length} kinds of radius are read.");
        }

        foreach (var entry in Cfg.ExtraRules)
        {
            var text = entry.Value;
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (!RuleSpec.TryParse(text, out var spec, out var err))
            { SeerSpectaclesPlugin.Log.LogWarning($"Config {entry.Definition.Key}: not read ({err})."); continue; }
            Assembly asm = null;
            // A config rule that names no assembly is looked up across all assemblies by the host.
            // One whose named assembly is not loaded is skipped.
            if (!string.IsNullOrEmpty(spec.Assembly) && !asms.TryGetValue(spec.Assembly, out asm))
            { SeerSpectaclesPlugin.Log.LogInfo($"Config {entry.Definition.Key}: assembly {spec.Assembly} is not loaded; rule waits."); continue; }
            Add($"Config {entry.Definition.Key}", spec, asm);
        }
    }

    /// <summary>
    /// Finds the type, parses every expression and files the rule. A FormatException from any parse
    /// drops the whole rule.
    /// </summary>
    private static bool Add(string mod, RuleSpec spec, Assembly asm)
    {
        var t = asm is not null ? SafeType(asm, spec.Type) : TheHost.FindType(spec.Type);
        if (t is null)
        { SeerSpectaclesPlugin.Log.LogWarning($"{mod}: type {spec.Type} not found; that radius is not shown."); return false; }

        Rule r = new () { Mod = mod, Spec = spec, Type = t };
        try
        {
            if (spec.Source == RuleSource.Scan)
                r.List = Expr.Parse(spec.ListText.Contains("::") ? spec.ListText : $"{t.FullName}::{spec.ListText}");
            r.Radius = Expr.Parse(spec.Radius);
            r.Center = Opt(spec.Center);
            r.Active = Opt(spec.Active);
            r.Group = Opt(spec.Group);
            r.Faint = Opt(spec.Faint);
            r.Tint = Opt(spec.Tint);
            r.Arc = Opt(spec.Arc);
            r.Label = string.IsNullOrEmpty(spec.Label) ? null : Template.Parse(spec.Label);
        }
        catch (FormatException ex)
        { SeerSpectaclesPlugin.Log.LogWarning($"{mod}: rule for {t.Name} not read: {ex.Message}"); return false; }

        r.Cat = Categories.Named(spec.Category, spec.Title, spec.Colour);
        Rules.Add(r);
        // Scan rules stay only in Rules; Collect finds them there by their source.
        if (spec.Source == RuleSource.Pieces) PieceRules.Add(r);
        if (spec.Source == RuleSource.Characters) CharacterRules.Add(r);
        return true;
    }

    private static Expr Opt(string s) => string.IsNullOrWhiteSpace(s) ? null : Expr.Parse(s);

    /// <summary>
    /// Returns null both when the type is absent and when the lookup throws.
    /// </summary>
    private static Type SafeType(Assembly a, string name)
    {
        try { return a.GetType(name, false); }
        catch { return null; }
    }

    /// A type outside the game's and Unity's own assemblies that has a member called
    /// SeerRadius is read as asking for that radius to be shown. The check is by name only.
    private static Rule ConventionOf(Type t)
    {
        if (ConventionRules.TryGetValue(t, out var known)) return known;
        Rule result = null;
        var mod = t.Assembly.GetName().Name;
        // The name prefixes are compared ordinally, so the check is case-sensitive.
        if (!mod.StartsWith("assembly_", StringComparison.Ordinal)
            && !mod.StartsWith("Unity", StringComparison.Ordinal)
            && Has(t, Convention))
        {
            result = new()
            {
                Mod = mod,
                Type = t,
                Spec = new RuleSpec { Type = t.FullName, Radius = Convention, Text = "(convention)" },
                Radius = Expr.Parse(Convention),
                Center = Has(t, "SeerCenter") ? Expr.Parse("SeerCenter") : null,
                Active = Has(t, "SeerActive") ? Expr.Parse("SeerActive") : null,
                Group = Has(t, "SeerGroup") ? Expr.Parse("SeerGroup") : null,
                Faint = Has(t, "SeerFaint") ? Expr.Parse("SeerFaint") : null,
                Tint = Has(t, "SeerTint") ? Expr.Parse("SeerTint") : null,
                Arc = Has(t, "SeerArc") ? Expr.Parse("SeerArc") : null,
                Label = Has(t, "SeerLabel") ? Template.Parse("{SeerLabel}") : null,
                CategoryExpr = Has(t, "SeerCategory") ? Expr.Parse("SeerCategory") : null,
                TitleExpr = Has(t, "SeerTitle") ? Expr.Parse("SeerTitle") : null,
                ColourExpr = Has(t, "SeerColour") ? Expr.Parse("SeerColour") : Has(t, "SeerColor") ? Expr.Parse("SeerColor") : null,
                ShapeExpr = Has(t, "SeerShape") ? Expr.Parse("SeerShape") : null,
            };
            // A fixed category is named after the type only when no member chooses one for each
            // object. Otherwise Cat stays null and Read names it.
            if (result.CategoryExpr is null && result.TitleExpr is null && result.ColourExpr is null && result.ShapeExpr is null)
                result.Cat = Categories.Named(t.Name);
            SeerSpectaclesPlugin.Log.LogInfo($"{mod}: {t.Name} shows its radius to the spectacles (SeerRadius).");
        }
        // A null result is stored too, so types without the member are not checked again.
        ConventionRules[t] = result;
        return result;
    }

    /// <summary>
    /// Walks from the type up through its base types and stops before MonoBehaviour, so members
    /// declared on MonoBehaviour and its bases never match. A method counts only if it takes no
    /// parameters.
    /// </summary>
    private static bool Has(Type t, string name)
    {
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                               | BindingFlags.Static | BindingFlags.DeclaredOnly;
        for (var cur = t; cur is not null && cur != typeof(MonoBehaviour); cur = cur.BaseType)
        {
            if (cur.GetField(name, all) is not null) return true;
            if (cur.GetProperty(name, all) is not null) return true;
            foreach (var m in cur.GetMethods(all))
                if (m.Name == name && m.GetParameters().Length == 0) return true;
        }
        return false;
    }

    static readonly List<Found> PieceFinds = [];
    /// <summary>
    /// Starting far in the past makes the first call scan at once.
    /// </summary>
    static float _pieceScanAt = -999f;
    static Vector3 _pieceScanFrom;

    // Reading every nearby piece by reflection every frame costs too much, so the pieces
    // are read again every two seconds, or at once when the viewer has moved four metres.

    private static readonly List<(Component Host, Rule R)> None = [];

    /// The rules that apply to the behaviours on one piece or character, found once;
    /// destroyed objects are dropped every thirty seconds.
    static readonly Dictionary<Component, List<(Component Host, Rule R)>> Attached = [];

    /// <summary>
    /// Order of work: scan rules, then pieces and characters, then pruning of destroyed hosts.
    /// </summary>
    public static void Collect(Vector3 viewer, float sight, List<Found> into)
    {
        Prepare();
        if (!Cfg.Extensions.Value) return;

        foreach (var r in Rules)
        {
            if (r.Dead || r.Spec.Source != RuleSource.Scan || !Cfg.Shows(r.Cat)) continue;
            object list;
            // The list is evaluated with no object, so it must reach static data. Any exception
            // here turns the rule off at once.
            try { list = r.List.Eval(null, TheHost); }
            catch (Exception ex) { Fail(r, ex, true); continue; }
            if (list is not System.Collections.IEnumerable seq) continue;
            try
            {
                // Elements that are not Components become null, and Read ignores them.
                foreach (var o in seq) Read(r, o as Component, viewer, sight, into);
            }
            catch (InvalidOperationException) { } // changed under the expression
        }

        Attachments(viewer, sight, into);

        if (Time.time > _pruneAt)
        {
            _pruneAt = Time.time + 30f;
            var gone = new List<Component>();
            foreach (var c in Attached.Keys)
            {
                // Unity's equality reports destroyed objects as null. They are gathered first,
                // because a dictionary cannot be changed while it is being enumerated.
                if (c == null) gone.Add(c);
            }
            foreach (var c in gone)
            {
                Attached.Remove(c);
            }
        }
    }

    /// Pieces and characters, where the number is a field on a behaviour that is part of
    /// the object rather than chosen by which list it is in.
    private static void Attachments(Vector3 viewer, float sight, List<Found> into)
    {
        var conv = Cfg.Convention.Value;
        if (conv || PieceRules.Count > 0)
        {
            // The distance is measured on the ground plane, from where the last scan was taken.
            if (Time.time - _pieceScanAt >= Sources.PieceScanSeconds || Utils.DistanceXZ(viewer, _pieceScanFrom) >= 4f)
            {
                _pieceScanAt = Time.time;
                _pieceScanFrom = viewer;
                PieceFinds.Clear();
                // Distances are compared squared to avoid a square root: with a sight of 40,
                // pieces out to 100 m are read (10000 squared).
                var near = sight + 60f;
                foreach (var p in Piece.s_allPieces)
                {
                    if (p == null) continue;
                    var q = p.transform.position;
                    var dx = q.x - viewer.x; var dz = q.z - viewer.z;
                    if (dx * dx + dz * dz > near * near) continue;
                    foreach (var (host, r) in On(p, PieceRules, conv))
                        Read(r, host, viewer, sight, PieceFinds);
                }
            }
            // Between scans the same finds are added again, so piece zones keep the values read at
            // the last scan.
            into.AddRange(PieceFinds);
        }
        if (conv || CharacterRules.Count > 0)
        {
            // Characters are not cached; they are read on every call.
            foreach (var ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsDead() || Utils.DistanceXZ(ch.transform.position, viewer) > sight + 60f) continue;
                foreach (var (host, r) in On(ch, CharacterRules, conv))
                    Read(r, host, viewer, sight, into);
            }
        }
    }

    /// <summary>
    /// The matches for a host are worked out once and then reused. Later changes to the convention
    /// setting or to the rules do not reach hosts already cached.
    /// </summary>
    private static List<(Component Host, Rule R)> On(Component host, List<Rule> rules, bool convention)
    {
        if (Attached.TryGetValue(host, out var cached)) return cached;
        cached = null;
        foreach (var m in host.GetComponents<MonoBehaviour>())
        {
            if (m == null) continue;
            var t = m.GetType();
            foreach (var r in rules)
            {
                // IsAssignableFrom lets subclasses match, and one behaviour can get an entry from
                // several rules.
                if (r.Type.IsAssignableFrom(t))
                    (cached ??= new List<(Component, Rule)>()).Add((m, r));
            }
            if (convention && ConventionOf(t) is { } byConvention)
                (cached ??= new List<(Component, Rule)>()).Add((m, byConvention));
        }
        cached ??= None;
        Attached[host] = cached;
        return cached;
    }

    private static void Read(Rule r, Component c, Vector3 viewer, float sight, List<Found> into)
    {
        if (r.Dead || c == null) return;
        try
        {
            // Inactive behaviours, objects whose network view is not valid, and objects whose
            // Active expression is false are skipped.
            if (c is Behaviour b && !b.isActiveAndEnabled) return;
            if (c.GetComponentInParent<ZNetView>() is { } net && !net.IsValid()) return;
            if (r.Active is not null && !Expr.ToBool(r.Active.Eval(c, TheHost))) return;

            if (!Expr.TryNumber(r.Radius.Eval(c, TheHost), out var v)) return;
            var radius = (float)v;
            // Values below 0.1, above 2000, NaN or not numeric draw nothing.
            if (radius < 0.1f || float.IsNaN(radius) || radius > 2000f) return;

            var at = c.transform.position;
            // The centre is replaced only when the expression yields a Vector3.
            if (r.Center is not null && r.Center.Eval(c, TheHost) is Vector3 centre)
                at = centre;
            // Compares the distance to the nearest edge: a centre 50 m away with radius 20 gives
            // 30, which is drawn when sight is 40.
            if (Utils.DistanceXZ(at, viewer) - radius >= sight) return;

            var cat = r.Cat;
            var shape = r.Spec.Shape;
            if (r.CategoryExpr != null || r.ShapeExpr != null || r.TitleExpr != null || r.ColourExpr != null)
            {
                var name = r.CategoryExpr?.Eval(c, TheHost) as string;
                if (string.IsNullOrWhiteSpace(name)) name = r.Type.Name;
                var title = r.TitleExpr?.Eval(c, TheHost) as string;
                var colour = ColourText(r.ColourExpr?.Eval(c, TheHost));
                cat = Categories.Named(name, title, colour);
                if (r.ShapeExpr != null)
                {
                    var sh = r.ShapeExpr.Eval(c, TheHost);
                    // "Ball" or "Sphere" in any case, or true, gives Ball. Anything else, null
                    // included, gives Column.
                    shape = sh is string s && (s.Equals("Ball", StringComparison.OrdinalIgnoreCase) || s.Equals("Sphere", StringComparison.OrdinalIgnoreCase)) || sh is bool ball && ball
                        ? ZoneShape.Ball : ZoneShape.Column;
                }
            }
            if (!Cfg.Shows(cat)) return;

            var group = 0;
            if (r.Group is not null)
            {
                var g = r.Group.Eval(c, TheHost);
                // Equal group values give the same number through their formatted text; a null
                // value gives 0.
                group = g is null ? 0 : Expr.Format(g).GetStableHashCode();
            }

            var label = r.Label?.Eval(c, TheHost);
            if (string.IsNullOrWhiteSpace(label)) label = NameOf(c);

            var faint = r.Faint is not null && Expr.ToBool(r.Faint.Eval(c, TheHost));
            Color? tint = null;
            if (r.Tint is not null && TryColour(r.Tint.Eval(c, TheHost), out var col))
                tint = col;

            var half = 0f; var facing = 0f;
            // The arc is used only when it is strictly between 0 and 180. Facing is the angle of
            // the forward direction in radians, measured from +z toward +x.
            if (r.Arc is not null && Expr.TryNumber(r.Arc.Eval(c, TheHost), out var arc) && arc > 0 && arc < 180)
            {
                half = (float)arc;
                facing = Mathf.Atan2(c.transform.forward.x, c.transform.forward.z);
            }

            Sources.Add(into, cat, group, at, radius, shape, label, faint, half, facing, tint);
            r.Drawn++;
        }
        catch (Exception ex) { Fail(r, ex is TargetInvocationException ti && ti.InnerException is not null ? ti.InnerException : ex, ex is MissingMemberException); }
    }

    /// <summary>
    /// A fatal failure turns the rule off immediately. Other failures do so only once Errors
    /// reaches MaxErrors.
    /// </summary>
    private static void Fail(Rule r, Exception e, bool fatal)
    {
        r.Errors++;
        if (!fatal && r.Errors < MaxErrors) return;
        r.Dead = true;
        SeerSpectaclesPlugin.Log.LogWarning($"{r.Mod}: radius of {r.Type?.Name} cannot be read ({e.GetType().Name}: {e.Message}); it is not shown any more.");
    }

    /// <summary>
    /// Prefers the name of the Piece above the component, then the name of the Character, then the
    /// prefab name.
    /// </summary>
    private static string NameOf(Component c)
    {
        if (c.GetComponentInParent<Piece>() is { } p) return p.m_name;
        if (c.GetComponentInParent<Character>() is { } ch) return ch.m_name;
        return Utils.GetPrefabName(c.gameObject);
    }

    /// <summary>
    /// Strings pass through unchanged. Colours become six hex digits without a leading '#'.
    /// </summary>
    private static string ColourText(object o)
    {
        if (o is null) return null;
        if (o is string s) return s;
        return TryColour(o, out var c) ? ColorUtility.ToHtmlStringRGB(c) : null;
    }

    /// <summary>
    /// Accepts Color, Color32 or hex text that Categories can parse; hex gets full alpha.
    /// </summary>
    private static bool TryColour(object o, out Color c)
    {
        c = Color.white;
        switch (o)
        {
            case Color col: c = col; return true;
            case Color32 c32: c = c32; return true;
            case string s when Categories.TryParseHex(s, out var red, out var green, out var blue):
                c = new Color(red, green, blue, 1f);
                return true;
            default: return false;
        }
    }

    /// One host for every expression: it finds types by name, remembering what it found,
    /// and answers the zdo calls with values from the object's ZDO.
    sealed class Host : IExprHost
    {
        /// <summary>
        /// Misses are cached as null, so a type that is absent is searched for only once.
        /// </summary>
        private readonly Dictionary<string, Type> _types = [];

        public Type FindType(string fullName)
        {
            if (_types.TryGetValue(fullName, out var t)) return t;
            t = null;
            // The first assembly that holds the type, in AppDomain order, wins.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = SafeType(a, fullName);
                if (t is not null) break;
            }
            _types[fullName] = t;
            return t;
        }

        /// <summary>
        /// Handles only names that start with "zdo", with a string key first and an optional
        /// fallback second. With no valid ZDO it still answers with the fallback, so
        /// zdoFloat("range", 5) gives 5; zdoString gives null.
        /// </summary>
        public bool Call(string name, object self, object[] args, out object result)
        {
            result = null;
            if (!name.StartsWith("zdo", StringComparison.Ordinal)) return false;
            if (args.Length < 1 || args[0] is not string key) return false;
            var c = self as Component;
            var net = c?.GetComponentInParent<ZNetView>();
            var zdo = net is not null && net.IsValid() ? net.GetZDO() : null;
            var fallback = args.Length > 1 ? args[1] : null;
            var d = Expr.TryNumber(fallback, out var n) ? n : 0;
            switch (name)
            {
                case "zdoString": result = zdo?.GetString(key, fallback as string ?? ""); return true;
                case "zdoFloat": result = zdo?.GetFloat(key, (float)d) ?? (float)d; return true;
                case "zdoInt": result = zdo?.GetInt(key, (int)d) ?? (int)d; return true;
                case "zdoLong": result = zdo?.GetLong(key, (long)d) ?? (long)d; return true;
                case "zdoBool": result = zdo?.GetBool(key, d != 0) ?? d != 0; return true;
                case "zdoVec3":
                    var at = c is null ? Vector3.zero : c.transform.position;
                    result = zdo?.GetVec3(key, at) ?? at; return true;
            }
            // Names starting with "zdo" that match no case are left to other handlers.
            return false;
        }
    }
}
