/*
 * Runs a scripted test of the spectacles inside the running game. TryStart checks for the
 * SEER_SELFTEST folder and a -savedir argument, puts the test rule into the loaded config and adds
 * this component, whose Start launches the Run coroutine. Run waits for the menu and the item
 * database, then, when the WORLD switch is set, enters a scratch world and either writes prefab
 * data (Research) or runs Scenarios. Scenarios chains every test step through Safe, so a step that
 * throws counts one failure and the next step still runs. The steps share the player, the base
 * origin, the worn pair and the dictionary of placed objects, so later steps depend on BuildBase,
 * BuildMods and Wear having run first. Each Check adds a PASS or FAIL line and rewrites
 * report.txt, screenshots are saved beside it, and Run ends by writing the totals and quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SeerSpectacles.Core;
using SeerSpectacles.Gameplay;
using SeerSpectacles.Visual;
using UnityEngine;

namespace SeerSpectacles.Dev
{
    // An in-game self test. Started with SEER_SELFTEST=<folder>, it loads a scratch world,
    // builds a base of vanilla pieces (and those of other installed mods), wears the
    // spectacles, checks what the radius view draws, the recipe levels and the crafting
    // panel, takes screenshots into the folder, writes report.txt there and quits.
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Set only by TryStart, and only after both the folder and a usable -savedir were found;
        /// nothing in this class sets it back to false.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// The folder named by SEER_SELFTEST; report.txt and every screenshot are written here.
        /// </summary>
        private string _out;
        /// <summary>
        /// Report lines in the order they happen; OnLog appends logged errors to the same list, so
        /// errors appear between the checks they followed.
        /// </summary>
        private readonly List<string> _report = new List<string>();

        /// <summary>
        /// The player's position six seconds after spawning; Scenarios searches for flat meadow
        /// starting from here.
        /// </summary>
        private Vector3 _spawn;
        /// <summary>
        /// Ground point that every Spawn offset is added to; Scenarios sets it before anything is
        /// built, and the mods' spot is a fixed offset from it.
        /// </summary>
        private Vector3 _base;
        /// <summary>
        /// Set in Scenarios; Spawn reads its player ID as the creator of each piece, so nothing may
        /// be spawned before Scenarios has set it.
        /// </summary>
        private Player _me;
        /// <summary>
        /// The worn pair added by Wear; SightChecks, RecipeChecks, Shots and CraftPanel read or
        /// change its quality directly, so each of them throws if Wear did not add it.
        /// </summary>
        private ItemDrop.ItemData _pair;
        /// <summary>
        /// Totals for the final RESULT line; Check raises one of them per call, and Safe adds a
        /// failure for each step that throws.
        /// </summary>
        private int _pass;
        private int _fail;

        // An extra rule put into the rule list for this run. Everything it needs is in
        // the base game.
        internal const string TestRule =
            "Assembly=assembly_valheim; Type=Container; List=pieces; Active=m_name == '$piece_chestwood'; " +
            "Radius=3; Category=ChestReach; Title=Chest reach; Colour=88CCFF";

        /// <summary>
        /// Item prefab names that Research looks up one by one, writing the item's display token or
        /// MISSING for each.
        /// </summary>
        private static readonly string[] CandidateItems =
        {
            "Wood", "Resin", "LeatherScraps", "DeerHide", "Bronze", "GreydwarfEye", "TrollHide", "Iron",
            "Bloodbag", "Ooze", "Chain", "Crystal", "Silver", "WolfPelt", "FreezeGland", "BlackMetal",
            "LinenThread", "LoxPelt", "Needle", "Carapace", "Mandible", "Eitr", "FlametalNew", "AskHide",
            "CharredBone", "MorgenSinew", "Amber", "AmberPearl", "Feathers", "Guck", "Root", "WitheredBone",
            "ScaleHide", "Sap", "BlackCore", "CelestialFeather", "Bilebag", "Wishbone", "FineWood", "RoundLog",
            "Copper", "Tin", "Flint", "BoneFragments", "Coal", "Obsidian", "JuteRed", "JuteBlue",
            "SharpeningStone", "GemstoneBlue"
        };

        // Call once at startup.
        public static void TryStart(GameObject host)
        {
            // An unset or empty variable leaves the game untouched: no component, no config
            // change, Active stays false.
            var folder = Environment.GetEnvironmentVariable("SEER_SELFTEST");
            if (string.IsNullOrEmpty(folder))
                return;

            // Keep running while the window is not in focus.
            Application.runInBackground = true;

            // The test makes its own profile and world; they go under the folder given on
            // the launch line as -savedir <scratch folder>, never into the player's saves.
            var args = Environment.GetCommandLineArgs();
            // Stops one short of the end so args[i + 1] always exists; a trailing -savedir with no
            // value is ignored. If -savedir appears more than once, each folder is created and the
            // last one becomes the save path.
            var savedirOk = false;
            for (var i = 0; i < args.Length - 1; i++)
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1]))
                {
                    Directory.CreateDirectory(args[i + 1]);
                    // Must happen before EnterWorld saves the profile and the world, because those
                    // saves go to whatever save path is set at that moment.
                    Utils.SetSaveDataPath(args[i + 1]);
                    savedirOk = true;
                }
            // Without a scratch folder the test would write its profile and world among the
            // player's saves, so it refuses to start and logs why.
            if (!savedirOk)
            {
                SeerSpectaclesPlugin.Log.LogError(
                    "Self test needs -savedir <scratch folder>; not starting it.");
                return;
            }

            Active = true;

            // The test rule goes into the loaded config without the file being saved.
            Cfg.ExtraRules[0].ConfigFile.SaveOnConfigSet = false;
            // Overwrites the first extra-rule slot for this run only; the rule makes wooden chests
            // a drawn category, which ModChecks looks for under the name ChestReach.
            Cfg.ExtraRules[0].Value = TestRule;

            // The component lives on the host object, and Unity calls its Start once it is active,
            // which begins the run.
            var t = host.AddComponent<SelfTest>();
            t._out = folder;
        }

        // Switches per run:
        //   SEER_SELFTEST_WORLD=1    enter a scratch world and run the tests in it
        //   SEER_SELFTEST_RESEARCH=1 only write what the game's prefabs carry into the report
        //   SEER_SELFTEST_RULER=1    put measuring beads beside the head in the face shots
        private static bool Flag(string name)
            => (Environment.GetEnvironmentVariable("SEER_SELFTEST_" + name) ?? "") == "1";

        /// <summary>
        /// The folder is created first so every later Flush and screenshot has somewhere to go.
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(_out);
            // Hooked before Run starts, so errors logged while the game is still loading reach the
            // report as well.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Keeps only Error and Exception entries, each with its stack trace; warnings and ordinary
        /// log lines are dropped.
        /// </summary>
        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Exception || type == LogType.Error)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        /// <summary>
        /// Sequence: wait for the game, optionally play in a world, then write totals and quit.
        /// Quitting happens even when the world never loaded, so an unattended run always ends.
        /// </summary>
        private IEnumerator Run()
        {
            // Give the game time to finish starting.
            var timeout = Time.realtimeSinceStartup + 600f;
            // Waits at most 600 s of real time; on timeout it goes on anyway, and a missing
            // FejdStartup is then reported by EnterWorld.
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
                yield return null;
            // Extra real-time pause after both singletons exist; real time is used throughout so
            // the waits are not affected by the game's time scale.
            yield return new WaitForSecondsRealtime(4f);

            // Everything afterwards needs a world: a player, a terrain and pieces to
            // stand things on. Nothing before this touches one.
            if (Flag("WORLD"))
            {
                // EnterWorld runs under Safe; if it throws or the player never spawns, the world
                // tests are skipped and only the totals are written.
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null)
                {
                    // RESEARCH replaces the scenarios entirely: a research run places nothing and
                    // checks nothing.
                    if (Flag("RESEARCH"))
                        yield return StartCoroutine(Safe(Research()));
                    else
                        yield return StartCoroutine(Safe(Scenarios()));
                }
            }

            // Totals line last, so a report that has no RESULT line came from a run that ended
            // early.
            _report.Add($"RESULT pass {_pass} fail {_fail}");
            Flush();
            // Unhooked before quitting so shutdown messages do not reach the list after the final
            // write.
            Application.logMessageReceived -= OnLog;
            // A short real-time pause between the final write and the quit.
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Rewrites the whole file from the list each time, so the file on disk always holds
        /// everything gathered so far.
        /// </summary>
        private void Flush()
        {
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        // Runs one step; an exception in it is written into the report as a failure and
        // ends only that step.
        private IEnumerator Safe(IEnumerator inner)
        {
            // C# forbids yield return inside a try that has a catch, so the inner enumerator is
            // stepped by hand: MoveNext and Current sit inside the try, and the yield comes after
            // it.
            while (true)
            {
                object current = null;
                bool more;
                try
                {
                    // Only exceptions thrown during the inner enumerator's own MoveNext are caught
                    // here; whatever it yields (a wait, a Coroutine or a nested enumerator) is
                    // passed on to Unity unchanged.
                    more = inner.MoveNext();
                    if (more)
                        current = inner.Current;
                }
                catch (Exception e)
                {
                    // The exception text, with its stack, goes into the report, and the step
                    // counts one failure no matter how many checks it had already passed.
                    _report.Add("step failed: " + e);
                    _fail++;
                    more = false;
                }
                // Ends this wrapper both when the inner step finishes normally and when it threw,
                // so the caller goes on to its next step either way.
                if (!more)
                    yield break;
                yield return current;
            }
        }

        // ------------------------------------------------------------ entering a world

        // Same route the menu takes: hand FejdStartup a profile and a world, start it as
        // the server and let the game do the loading screen and spawn point itself.
        // Writes into the scratch save folder.
        private IEnumerator EnterWorld()
        {
            // The menu object is the one that starts a world from the main menu; without it no
            // world can be entered.
            var fejd = FejdStartup.instance;
            if (fejd == null)
            {
                _report.Add("world: no FejdStartup");
                yield break;
            }

            // Profile stored with the legacy file source, inside the scratch save path set in
            // TryStart.
            var prof = new PlayerProfile("seertester", FileHelpers.FileSource.Legacy);
            prof.SetName("Seer");
            // Cleared before the save, so the profile is written with this flag already off.
            prof.m_firstSpawn = false;
            prof.Save();
            // Selects the profile just saved by its file name, so the saved file name and this
            // argument must match.
            Game.SetProfile("seertester", FileHelpers.FileSource.Legacy);

            // The seed name is fixed, so every run generates its world from the same seed.
            var world = new World("SeerTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Legacy };
            // The world metadata is written before the server starts, so the world exists on disk
            // when loading begins.
            world.SaveWorldFWLData(DateTime.Now);

            fejd.m_world = world;
            fejd.m_startingWorld = true;
            // Starts a local server for this world and resets the host before the scene switch.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();

            // Hands loading over to the game; the loop below only watches for the result.
            fejd.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

            // Up to 300 s for a local player, a network scene and the end of any teleport; the
            // last condition stops the spawn point from being taken while the player is still
            // being placed.
            var timeout = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null ||
                    Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
                yield return null;
            // Only the missing player is reported; if the loop ended by timeout with the player
            // present, the run continues.
            if (Player.m_localPlayer == null)
            {
                _report.Add("world: player never spawned");
                yield break;
            }
            // Six more seconds before reading the position, so the recorded spawn point is where
            // the player ended up after the load.
            yield return new WaitForSecondsRealtime(6f);
            _spawn = Player.m_localPlayer.transform.position;
            _report.Add("world: spawned at " + _spawn);
        }

        // Three shots of the worn spectacles: head-on, from the right side and from
        // a three-quarter view. With the ruler on, beads beside the head give a scale.
        private IEnumerator FaceShots(Transform head, string front, string side, bool ruler)
        {
            // Faces the player straight ahead with level pitch, so the head joint's axes used for
            // the camera positions below are upright.
            _me.SetLookDir(_me.transform.forward, 0f);
            _me.m_lookPitch = 0f;
            _me.UpdateEyeRotation();
            yield return null;

            var beads = new List<GameObject>();
            if (ruler)
            {
                // Eleven beads from z 0.04 to 0.24 in steps of 0.02 in the head joint's local
                // space, alternating red and blue; TransformPoint and parenting apply the joint's
                // own scale, so these are joint units, not metres.
                for (var i = 0; i <= 10; i++)
                    beads.Add(Bead(head, new Vector3(0.07f, 0, 0.04f + i * 0.02f), i % 2 == 0 ? Color.red : Color.blue));
                // Nine beads from y -0.08 to 0.08 at depth 0.20, alternating green and yellow,
                // giving a vertical scale to match the horizontal one.
                for (var j = 0; j <= 8; j++)
                    beads.Add(Bead(head, new Vector3(0.07f, -0.08f + j * 0.02f, 0.20f), j % 2 == 0 ? Color.green : Color.yellow));
                Note("ruler: red/blue beads at z 0.04..0.24 (red at 0.04, 0.08, ...), green/yellow at y -0.08..0.08 (green at -0.08, -0.04, ...), all at x 0.07");
            }

            // Every camera aims at a point 0.1 joint units in front of the head joint rather than
            // at the joint itself.
            var target = head.TransformPoint(new Vector3(0, 0, 0.1f));

            // Head-on, from straight ahead.
            var front1 = head.TransformPoint(new Vector3(0, 0.02f, 0.75f));
            // Camera 0.75 units ahead of the joint and 0.02 above it, looking back at the target;
            // the view of the player is not switched off here, which Shots does before calling.
            yield return MainShot(front, new Pose(front1, Quaternion.LookRotation(target - front1)), 30, false);

            // Level, from the right side of the head.
            var side1 = head.TransformPoint(new Vector3(0.70f, 0.02f, 0.10f));
            // Camera 0.70 units to the joint's right, level with the front shot, giving a profile
            // view.
            yield return MainShot(side, new Pose(side1, Quaternion.LookRotation(target - side1)), 30, false);

            // In front, a little to the right and raised.
            var three = target + _me.transform.forward * 0.62f + _me.transform.right * 0.38f
                        + Vector3.up * 0.08f;
            // Offsets here are in world metres along the player's axes, unlike the joint-space
            // offsets above: 0.62 m forward, 0.38 m right, 0.08 m up from the target.
            yield return MainShot(front + "_three", new Pose(three, Quaternion.LookRotation(target - three)), 30, false);

            // Beads are removed only after all three shots, so each shot shows the same ruler.
            foreach (var bead in beads)
                Destroy(bead);
        }

        // A small coloured ball fixed to the head, for measuring distance in a screenshot.
        // Its collider comes off so nothing trips over it.
        private static GameObject Bead(Transform head, Vector3 local, Color c)
        {
            // Unity's built-in sphere comes with a collider; it is removed straight away.
            var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(g.GetComponent<Collider>());
            // Parented without keeping world position, so localPosition is read in the head
            // joint's space and the bead moves with the head.
            g.transform.SetParent(head, false);
            g.transform.localPosition = local;
            // 0.008 times the joint's scale, small enough not to hide the spectacles.
            g.transform.localScale = Vector3.one * 0.008f;
            // Reading material gives the renderer its own copy, so each bead keeps its own colour.
            g.GetComponent<Renderer>().material.color = c;
            return g;
        }

        // -------------------------------------------------------------- base scenarios

        // The spot set for the other mods' pieces, apart from the vanilla base.
        private Vector3 Mods => _base + new Vector3(58, 0, -52);

        /// <summary>
        /// Matches the simple assembly name exactly among the assemblies loaded in this process, so
        /// a different name gives false.
        /// </summary>
        private static bool Loaded(string assembly)
            => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == assembly);

        // One of everything each present mod does, so the mode cycle has a real answer
        // to every category and the radii can be compared against what the mods state.
        private IEnumerator BuildMods()
        {
            // Spawn adds _base back, so c is the mods' spot as an offset: (58, 0, -52). For
            // example the work post at c + (12, 0, 6) ends up at _base + (70, 0, -46).
            var c = Mods - _base;
            // A 62 m clearance around a point 8 m north of the spot covers everything placed
            // below, from z -18 to +40 relative to it.
            ClearArea(Mods + new Vector3(0, 0, 8), 62);
            yield return new WaitForSecondsRealtime(0.5f);

            // Each mod's pieces are placed only when its assembly is loaded; otherwise Spawn would
            // just note a missing prefab.
            if (Loaded("Thrallhold"))
            {
                // Zdo runs the setter only if the spawned object has a network view with a ZDO; a
                // missing prefab gives null and nothing is written.
                Zdo(Spawn("th_banner", "TH_banner", c), z =>
                {
                    z.Set("th_sname", "Seerholm");
                });
                Spawn("th_work", "TH_workpost", c + new Vector3(12, 0, 6));
                Spawn("th_guard", "TH_guardpost", c + new Vector3(-12, 0, 8));
                // Two town places, each with its own kind and radius.
                Zdo(Spawn("th_kitchen", "TH_locmarker", c + new Vector3(5, 0, -12)), z =>
                {
                    // Kind and radius values are written straight into the ZDO under the mod's
                    // keys; ModChecks expects two town-place groups from these two markers.
                    z.Set("th_loc_kind", 7);
                    z.Set("th_loc_radius", 6f);
                });
                Zdo(Spawn("th_leisure", "TH_locmarker", c + new Vector3(-7, 0, -10)), z =>
                {
                    z.Set("th_loc_kind", 1);
                    z.Set("th_loc_radius", 8f);
                });
            }

            // Both banners get room radius 4 and differ only by colour value; ModChecks expects
            // two arena-room groups from them.
            if (Loaded("BattleArena"))
            {
                Spawn("ba_desk", "ba_desk", c + new Vector3(0, 0, 30));
                Zdo(Spawn("ba_red", "ba_banner", c + new Vector3(-8, 0, 36)), z =>
                {
                    z.Set("ba_color", 0);
                    z.Set("ba_room_radius", 4f);
                });
                Zdo(Spawn("ba_blue", "ba_banner", c + new Vector3(8, 0, 36)), z =>
                {
                    z.Set("ba_color", 1);
                    z.Set("ba_room_radius", 4f);
                });
                // ModChecks looks for exactly one shield zone of 16 m, so this value and the check
                // must change together.
                Zdo(Spawn("ba_dome", "ba_dome_core", c + new Vector3(0, 0, 40)), z => z.Set("ba_dome_radius", 16f));
            }

            // The tether needs both a pole and a tamed boar; the boar gets its state, kind and
            // anchor only when the pole spawned.
            if (Loaded("AnimalLeash"))
            {
                // Boar tied to a post: bronze chain (10 m) plus the animal's body radius.
                var pole = Spawn("al_pole", "wood_pole2", c + new Vector3(22, 0, -18));
                var boar = Spawn("al_boar", "Boar", c + new Vector3(24, 0, -16));
                if (boar != null)
                {
                    var t = boar.GetComponent<Tameable>();
                    if (t != null) t.Tame();
                }
                // Zdo tolerates a null boar, so a missing boar prefab writes nothing. The anchor
                // sits 0.6 m above the pole's base.
                if (pole != null) Zdo(boar, z =>
                {
                    z.Set("al_state", 5);
                    z.Set("al_kind", 1);
                    z.Set("al_anchor", pole.transform.position + Vector3.up * 0.6f);
                    z.Set("al_anchornrm", Vector3.right);
                });
            }

            if (Loaded("Hourglass"))
            {
                // A fire pit and an hourglass beside it.
                Spawn("hg_fire", "fire_pit", c + new Vector3(-22, 0, -18));
                Spawn("hg_glass", "piece_hourglass_wood", c + new Vector3(-20, 0, -18));
            }

            // A pole that carries the convention only, and a chest for a rule to find.
            var probe = Spawn("probe", "wood_pole2", c + new Vector3(24, 0, 16));
            // The probe component is added after spawning; ModChecks expects a category named
            // TestBeacon to be drawn from it.
            if (probe != null) probe.AddComponent<ConventionProbe>();
            // A wooden chest for the test rule put in by TryStart to find.
            Spawn("chest", "piece_chest_wood", c + new Vector3(-22, 0, 16));

            // Gives the view time to pick up the new objects before Wear and the later checks.
            yield return new WaitForSecondsRealtime(1.5f);
        }

        // Writes into the ZDO of an object the test placed itself.
        private static void Zdo(GameObject go, Action<ZDO> set)
        {
            // Checks the object, then its network view, then the view's ZDO; any missing link
            // makes the call do nothing.
            var v = go != null ? go.GetComponent<ZNetView>() : null;
            if (v != null && v.GetZDO() != null)
                set(v.GetZDO());
        }

        // An overview of the mods' spot, then one shot for each of their categories that
        // is drawn.
        private IEnumerator ModShots()
        {
            // Both this and ModChecks stop quietly without a view; ViewChecks is the step that
            // counts a missing view as a failure.
            var view = RadiusView.Instance;
            if (view == null) yield break;
            // The player stands near the mods' spot, so the view gathers objects around it.
            Stand(_me, Mods + new Vector3(1, 0, 1));
            yield return WaitSettled(15);
            // Overview from due north: Look with bearing 10 puts the camera about 49 m from the
            // target horizontally and 58 m up.
            yield return MainShot("15_other_mods", Look(Mods + new Vector3(0, 0, 8), 10, 50, 58), 55);

            foreach (var c in new[] { Category.Settlement, Category.WorkArea, Category.Guard,
                Category.TownPlace, Category.ArenaRoom, Category.ArenaField, Category.Tether,
                Category.Hourglass })
            {
                // Categories with nothing drawn are skipped, so missing mods produce no empty
                // shots.
                if (!view.Stats().ContainsKey(c)) continue;
                // Shows only this category; one frame follows so the change can take effect before
                // the shot.
                view.SetMode((byte)c);
                yield return null;
                // Framing per category: close on the hourglass, mid-range on the arena and tether,
                // the whole spot for the rest. The file name uses the lower-case category name,
                // such as 16_only_tether.
                var pose = c == Category.Hourglass
                    ? Look(Mods + new Vector3(-21, 0, -18), 20, 9, 6)
                    : c == Category.ArenaRoom || c == Category.ArenaField
                    ? Look(Mods + new Vector3(0, 0, 34), 10, 30, 34)
                    : c == Category.Tether ? Look(Mods + new Vector3(22, 0, -18), 20, 22, 22)
                    : Look(Mods + new Vector3(0, 0, 0), 10, 48, 50);
                yield return MainShot("16_only_" + c.ToString().ToLowerInvariant(), pose, 50);
            }
            // -1 is the value the mode cycle in ModChecks starts from and stops on, so this leaves
            // the single-category mode.
            view.SetMode(-1);
        }

        // What the view makes of the other mods' pieces placed by BuildMods, plus the
        // convention probe and the config rule.
        private IEnumerator ModChecks()
        {
            // Runs after ModShots-independent waiting: the player is moved to the spot and the
            // view is given up to 20 s to settle before Stats is read.
            var view = RadiusView.Instance;
            if (view == null) yield break;
            Stand(_me, Mods + new Vector3(1, 0, 1));
            yield return WaitSettled(20);

            // Writes what the extension registry reports, so the report shows which mods were
            // read.
            foreach (var line in Extensions.Describe())
                Note("ext " + line);
            // Stats is read once here; the standing-text checks further down use fresh calls
            // instead.
            var stats = view.Stats();

            void Drawn(Category c, string what, int groups = 1)
            {
                // A missing entry leaves s at all zeros, so ok is false and the message shows 0
                // groups. Passing needs at least one vertex and at least the given number of
                // groups.
                var ok = stats.TryGetValue(c, out (int g, int z, int p, int v) s) && s.v > 0 && s.g >= groups;
                Check(ok, $"{what}: {Categories.Key(c)} drawn ({s.g} groups, {s.z} zones)");
            }

            // Passes when the troughs mod is both present and read, or both absent; reading it
            // without it being installed also fails.
            Check(Extensions.Present("FeedingTroughs") == Loaded("FeedingTroughs"),
                "Feeding Troughs read exactly when installed");

            if (Loaded("Thrallhold"))
            {
                Drawn(Category.Settlement, "Thrallhold settlement banner");
                Drawn(Category.WorkArea, "Thrallhold work post");
                Drawn(Category.Guard, "Thrallhold guard post");
                Drawn(Category.TownPlace, "Thrallhold town places (kitchen, leisure)", 2);
                // Exactly one settlement zone with radius 40 within 0.01 m; the message prints 0
                // when there is no zone.
                var settlement = view.ZonesOf(Category.Settlement);
                Check(settlement.Count == 1 && Mathf.Abs(settlement[0].Radius - 40f) < 0.01f,
                    $"settlement radius {(settlement.Count > 0 ? settlement[0].Radius : 0)} (must be 40)");
                var guard = view.ZonesOf(Category.Guard);
                Check(guard.Count == 1 && Mathf.Abs(guard[0].Radius - 15f) < 0.01f,
                    $"guard radius {(guard.Count > 0 ? guard[0].Radius : 0)} (default 15)");
            }
            else
                Note("Thrallhold not loaded");

            if (Loaded("BattleArena"))
            {
                Drawn(Category.ArenaRoom, "Holmgang camp banners in two team colours", 2);
                Drawn(Category.ArenaField, "Holmgang field");
                // The dome core is picked out of all shield zones by radius 16, so the base's own
                // shield generator does not count.
                var dome = view.ZonesOf(Category.Shield).Where(z => Mathf.Abs(z.Radius - 16f) < 0.01f).ToList();
                Check(dome.Count == 1, $"Holmgang dome core drawn as a shield of 16 m ({dome.Count})");
            }
            else
                Note("Battle Arena not loaded");

            if (Loaded("AnimalLeash"))
            {
                Drawn(Category.Tether, "Animal Leash: boar tied to a post");
                var tether = view.ZonesOf(Category.Tether);
                // The pole comes from _built because BuildMods stored it under al_pole; only the
                // horizontal distance between pole and tether centre is compared, within 0.5 m.
                var pole = _built.TryGetValue("al_pole", out var pg) ? pg : null;
                Check(tether.Count == 1 && pole != null
                      && Utils.DistanceXZ(new Vector3(tether[0].Center.X, 0, tether[0].Center.Z), pole.transform.position) < 0.5f,
                    $"tether centred on the post, radius {(tether.Count > 0 ? tether[0].Radius : 0):0.0} (bronze chain 10 m + body)");
            }
            else
                Note("Animal Leash not loaded");

            if (Loaded("Hourglass"))
            {
                Drawn(Category.Hourglass, "Hourglass reach");
                // The hourglass reach must be one Ball zone whose centre is over 0.5 m above the
                // ground at the glass's spot, c + (-20, 0, -18).
                var glass = view.ZonesOf(Category.Hourglass);
                // The centre must sit over half a metre above the ground under the glass.
                Check(glass.Count == 1 && glass[0].Shape == ZoneShape.Ball && glass[0].Center.Y > Ground(Mods + new Vector3(-20, 0, -18)).y + 0.5f,
                    $"hourglass reach is a ball round the glass (y {(glass.Count > 0 ? glass[0].Center.Y : 0):0.00})");
            }
            else
                Note("Hourglass not loaded");

            // Looks the category up by name; the checks below expect its title and colour to come
            // from the probe's convention.
            var beacon = Categories.Named("TestBeacon", null, null);
            Drawn(beacon, "convention member SeerRadius on a pole");
            Check(Lang.CategoryName(beacon) == "Test beacon" && Categories.DefaultHex(beacon) == "FF8800",
                "convention title and colour (" + Lang.CategoryName(beacon) + ", " + Categories.DefaultHex(beacon) + ")");
            var chests = Categories.Named("ChestReach", null, null);
            Drawn(chests, "config rule (wooden chests)");
            // Every category added at run time, whether from the probe or from a config rule, must
            // have its own show switch in the config.
            Check(Cfg.Show.ContainsKey(chests) && Cfg.Show.ContainsKey(beacon), "new categories got a config switch");

            // One metre north of the leisure marker placed at c + (-7, 0, -10), inside its 8 m
            // radius and inside the settlement.
            Stand(_me, Mods + new Vector3(-7, 0, -9));
            yield return new WaitForSecondsRealtime(1.2f);
            // Read after a 1.2 s pause so the standing text reflects the new position.
            var at = StandingPlain();
            Note("standing at the leisure place: " + at);
            if (Loaded("Thrallhold"))
                Check(at.Contains(Lang.CategoryName(Category.Settlement)) && at.Contains("Seerholm")
                      && at.Contains(Lang.CategoryName(Category.TownPlace)),
                    "HUD names the settlement (Seerholm) and the town place");

            // Exactly on the red banner, inside its 4 m room.
            Stand(_me, Mods + new Vector3(-8, 0, 36));
            yield return new WaitForSecondsRealtime(1.2f);
            at = StandingPlain();
            Note("standing in the red camp: " + at);
            if (Loaded("BattleArena"))
                Check(at.Contains(Lang.CategoryName(Category.ArenaRoom)), "HUD names the camp room");

            // Walks the mode cycle from -1 until it returns a negative value, collecting each
            // category it passes.
            var mode = -1;
            var steps = 0;
            var seen = new HashSet<int>();
            do
            {
                mode = view.NextMode(mode);
                if (mode >= 0) seen.Add(mode);
                steps++;
            } while (mode >= 0 && steps < 64);
            // The mods' categories count only if the cycle reaches them; the settlement is
            // required only when its mod is loaded.
            Check(seen.Contains((byte)beacon) && seen.Contains((byte)chests)
                  && (!Loaded("Thrallhold") || seen.Contains((byte)Category.Settlement)),
                $"cycling shows the mods' categories ({seen.Count} in sight)");
        }

        // ------------------------------------------------------------------ research

        // Writes what the game's prefabs carry into the report, for reading only: nothing
        // is placed. Crafting stations, station extensions, wards, effect areas, turrets,
        // shield generators, demisters, comfort, procreation, plants, beehives and loose
        // circle projectors; then the trinkets and their recipes, a list of materials, the
        // chest and utility recipes, the head joints of the player and the named layers.
        private IEnumerator Research()
        {
            // Prefabs from both lists, with nulls dropped and only the first prefab of each name
            // kept, sorted by name so repeated runs give reports in the same order.
            var scene = ZNetScene.instance;
            var prefabs = scene.m_prefabs.Concat(scene.m_namedPrefabs.Values)
                .Where(p => p != null)
                .GroupBy(p => p.name)
                .Select(g => g.First())
                .OrderBy(p => p.name)
                .ToList();
            // The count after removing duplicates, not the sum of both lists.
            _report.Add("research: prefabs " + prefabs.Count);

            foreach (var go in prefabs)
            {
                var piece = go.GetComponent<Piece>();
                // "-" stands in the report lines for prefabs without a Piece.
                var pname = piece != null ? piece.m_name : "-";

                var station = go.GetComponent<CraftingStation>();
                if (station != null)
                {
                    // The station's marker radius and segment count come from the circle projector
                    // on its area marker, if it has one.
                    var cp = station.m_areaMarker != null ? station.m_areaMarker.GetComponent<CircleProjector>() : null;
                    _report.Add($"STATION {go.name} '{station.m_name}' piece '{pname}' rangeBuild {station.m_rangeBuild} extraPerLevel {station.m_extraRangePerLevel} discover {station.m_discoverRange} " +
                                $"marker {(cp != null ? cp.m_radius + "/" + cp.m_nrOfSegments + " mask " + LayerNames(cp.m_mask) : "none")} upgrader {station.m_upgrader} basic {station.m_showBasicRecipies}");
                }

                var ext = go.GetComponent<StationExtension>();
                if (ext != null)
                    _report.Add($"EXTENSION {go.name} '{pname}' for {ext.m_craftingStation?.name} maxDist {ext.m_maxStationDistance} stack {ext.m_stack}");

                var ward = go.GetComponent<PrivateArea>();
                if (ward != null)
                    _report.Add($"WARD {go.name} '{pname}' radius {ward.m_radius} marker {(ward.m_areaMarker != null ? ward.m_areaMarker.m_radius.ToString() : "none")}");

                // Effect areas are searched in inactive children too, and each is written with its
                // collider shape and its offset from the prefab root.
                foreach (var ea in go.GetComponentsInChildren<EffectArea>(true))
                {
                    var col = ea.GetComponent<Collider>();
                    // Sphere colliders are written with radius, world scale and centre; other
                    // colliders with their type and bounds size.
                    var shape = col is SphereCollider sc
                        ? $"sphere r {sc.radius} scale {ea.transform.lossyScale.x:0.##} center {sc.center}"
                        : col != null ? col.GetType().Name + " " + col.bounds.size : "none";
                    _report.Add($"EFFECT {go.name} '{pname}' child '{ea.name}' type {ea.m_type} {shape} local {ea.transform.position - go.transform.position}");
                }

                var turret = go.GetComponent<Turret>();
                if (turret != null)
                    _report.Add($"TURRET {go.name} '{pname}' view {turret.m_viewDistance}");

                var shield = go.GetComponent<ShieldGenerator>();
                if (shield != null)
                    _report.Add($"SHIELD {go.name} '{pname}' min {shield.m_minShieldRadius} max {shield.m_maxShieldRadius}");

                // Demisters are searched in children; each line shows the end range and shape of
                // the force field on the same object.
                foreach (var dm in go.GetComponentsInChildren<Demister>(true))
                {
                    var ff = dm.GetComponent<ParticleSystemForceField>();
                    _report.Add("DEMISTER " + go.name + " '" + pname + "' child '" + dm.name + "' end " +
                                (ff != null ? ff.endRange.ToString() : "-") + " shape " +
                                (ff != null ? ff.shape.ToString() : "-"));
                }

                // Only pieces that give comfort, with their comfort group.
                if (piece != null && piece.m_comfort > 0)
                    _report.Add($"COMFORT {go.name} '{pname}' comfort {piece.m_comfort} group {piece.m_comfortGroup}");

                var proc = go.GetComponent<Procreation>();
                if (proc != null)
                    _report.Add($"PROCREATION {go.name} total {proc.m_totalCheckRange} partner {proc.m_partnerCheckRange} max {proc.m_maxCreatures} consume {go.GetComponent<MonsterAI>()?.m_consumeSearchRange}");

                var plant = go.GetComponent<Plant>();
                if (plant != null)
                    _report.Add($"PLANT {go.name} '{plant.m_name}' grow {plant.m_growRadius} cultivated {plant.m_needCultivatedGround} piece space {piece?.m_spaceRequirement}");

                var hive = go.GetComponent<Beehive>();
                if (hive != null)
                    _report.Add($"HIVE {go.name} cover {hive.m_maxCover}");

                // Loose projectors are written only for prefabs that are neither stations nor
                // wards, whose markers are already in their own lines.
                foreach (var proj in go.GetComponentsInChildren<CircleProjector>(true))
                    if (station == null && ward == null)
                        _report.Add($"PROJECTOR {go.name} '{pname}' child '{proj.name}' r {proj.m_radius}");
            }

            foreach (var item in ObjectDB.instance.m_items)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // Only trinket items are written; anything without an ItemDrop is skipped.
                if (drop == null || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trinket) continue;
                var sh = drop.m_itemData.m_shared;
                // Takes the first recipe that makes this item; "none" in the line means no recipe
                // makes it.
                var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item == drop);
                var kids = new List<string>();
                // Direct children only, which shows the attach points a trinket model carries.
                foreach (Transform child in item.transform)
                    kids.Add(child.name);
                _report.Add($"TRINKET {item.name} '{sh.m_name}' maxAdr {sh.m_maxAdrenaline} fullSE {sh.m_fullAdrenalineSE?.name} equipSE {sh.m_equipStatusEffect?.name} q {sh.m_maxQuality} dur {sh.m_useDurability} " +
                            $"weight {sh.m_weight} kids [{string.Join(",", kids)}] recipe " +
                            (recipe == null ? "none"
                                : recipe.m_craftingStation?.name + " " + recipe.m_minStationLevel + " " +
                                  string.Join(",", recipe.m_resources.Select(q => q.m_resItem?.name + ":" + q.m_amount + "+" + q.m_amountPerLevel))));
            }

            foreach (var name in CandidateItems)
            {
                var p = ObjectDB.instance.GetItemPrefab(name);
                // GetComponent is called without a null check, so a name that has a prefab but no
                // ItemDrop would throw and end the research step.
                _report.Add("ITEM " + name + ": " + (p == null ? "MISSING" : p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }

            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (r?.m_item == null) continue;
                var type = r.m_item.m_itemData.m_shared.m_itemType;
                // Only chest and utility items; each resource is written as name:amount+perLevel,
                // with a U suffix when the resource is marked as an upgrader resource.
                if (type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Utility) continue;
                _report.Add($"RECIPE {r.m_item.name} at {r.m_craftingStation?.name} {r.m_minStationLevel} q {r.m_item.m_itemData.m_shared.m_maxQuality} :: " +
                            string.Join(",", r.m_resources.Select(q => q.m_resItem?.name + ":" + q.m_amount + "+" + q.m_amountPerLevel + (q.m_upgraderResource ? "U" : ""))));
            }

            var me = Player.m_localPlayer;
            // Each joint is written in the player's local space, so the numbers do not depend on
            // where the player stands.
            foreach (var joint in new[] { "Head", "Helmet_attach", "Hair_attach", "Beard_attach", "Eye" })
            {
                var t = Utils.FindChild(me.transform, joint);
                if (t == null)
                    _report.Add("JOINT " + joint + ": none");
                else
                    _report.Add($"JOINT {joint}: local-to-player {me.transform.InverseTransformPoint(t.position)} fwd {me.transform.InverseTransformDirection(t.forward)} up {me.transform.InverseTransformDirection(t.up)} scale {t.lossyScale}");
            }
            // The eye point in the same local space, for comparison with the joints above.
            _report.Add($"EYE m_eye {me.transform.InverseTransformPoint(me.m_eye.position)}");
            // Lists only named layers: an unnamed layer gives "i=", which the filter drops.
            _report.Add("LAYERS " + string.Join(", ", Enumerable.Range(0, 32)
                .Select(i => i + "=" + LayerMask.LayerToName(i))
                .Where(s => !s.EndsWith("="))));
            // Research has no yield before its end, so everything here runs within a single step
            // and is written at once.
            Flush();
            yield break;
        }

        /// <summary>
        /// Names the layers in a mask in rising order; shift binds tighter than bitwise AND, so
        /// each test reads m.value &amp; (1 &lt;&lt; i). A mask of 0b101 gives the names of layers
        /// 0 and 2 joined by "+".
        /// </summary>
        private static string LayerNames(LayerMask m)
        {
            var names = new List<string>();
            for (var i = 0; i < 32; i++)
                if ((m.value & 1 << i) != 0)
                    names.Add(LayerMask.LayerToName(i));
            return string.Join("+", names);
        }

        // ------------------------------------------------------------------ scenarios

        // The whole run in the world: a flat meadow cleared for the base, then every step.
        private IEnumerator Scenarios()
        {
            // God and ghost mode are on for the whole run, and the time of day is held at a fixed
            // debug value so shots are lit the same way each time.
            _me = Player.m_localPlayer;
            _me.m_godMode = true;
            _me.m_ghostMode = true;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.38f;

            // The base sits 30 m east of the first flat meadow found, at ground height there.
            _base = FlatSpot(_spawn) + new Vector3(30, 0, 0);
            _base.y = ZoneSystem.instance.GetGroundHeight(_base);
            Note("base at " + _base);
            // The player is moved first so the world loads the zones around the base.
            Stand(_me, _base + new Vector3(5, 0, 8));

            // Waits up to 20 s for the base's zone to load, then 4 s more; the ground heights used
            // by Spawn need the zone.
            var until = Time.realtimeSinceStartup + 20f;
            while (Time.realtimeSinceStartup < until && !ZoneSystem.instance.IsZoneLoaded(_base))
                yield return null;
            yield return new WaitForSecondsRealtime(4f);
            // Clears 140 m around a point 5 m east and 8 m north of the base, which covers every
            // base piece down to the far ward 100 m east.
            ClearArea(_base + new Vector3(5, 0, 8), 140);
            yield return new WaitForSecondsRealtime(1f);

            // Order matters: BuildBase fills _built for ViewChecks, RecipeChecks and CraftPanel;
            // BuildMods places what ModChecks and ModShots read; Wear sets the pair every later
            // step changes. RecipeChecks adds the extension that CraftPanel relies on for station
            // level 2.
            yield return StartCoroutine(Safe(ItemChecks()));
            yield return StartCoroutine(Safe(BuildBase()));
            yield return StartCoroutine(Safe(BuildMods()));
            yield return StartCoroutine(Safe(Wear()));
            yield return StartCoroutine(Safe(ViewChecks()));
            yield return StartCoroutine(Safe(SightChecks()));
            yield return StartCoroutine(Safe(RecipeChecks()));
            yield return StartCoroutine(Safe(Shots()));
            yield return StartCoroutine(Safe(DropAndPickUp()));
            yield return StartCoroutine(Safe(CraftPanel()));
            yield return StartCoroutine(Safe(ModChecks()));
            yield return StartCoroutine(Safe(ModShots()));
        }

        // The item and its recipe as the game has them.
        private IEnumerator ItemChecks()
        {
            // Checks the registered prefab and its shared data as ObjectDB holds them, before
            // anything is placed.
            var prefab = ObjectDB.instance.GetItemPrefab("RadiusGlasses");
            Check(prefab != null, "spectacles item registered");
            var shared = prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            Check(shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket,
                $"spectacles go in the trinket slot (type {shared?.m_itemType})");
            Check(shared != null && shared.m_maxQuality == 8,
                $"max quality {shared?.m_maxQuality} (must be 8)");
            Check(shared != null && shared.m_maxAdrenaline == 0 && shared.m_fullAdrenalineSE == null,
                "no adrenaline, no effect");
            // Looks for the named child directly under the prefab root only.
            Check(prefab != null && prefab.transform.Find("attach_Helmet_attach") != null
                  && prefab.transform.Find("attach_skin") == null,
                "worn model on the head joint, vanilla trinket model gone");
            // Only the first icon is checked, and only that it is not null.
            Check(shared != null && shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null,
                "icon rendered");

            // Checks both that the recipe exists and that this exact object sits in ObjectDB's
            // list.
            Check(Recipes.Ours != null && ObjectDB.instance.m_recipes.Contains(Recipes.Ours),
                "recipe in ObjectDB");
            Note("recipe requirements: " + (Recipes.Ours == null ? "-"
                : string.Join(", ", Recipes.Ours.m_resources.Select(r => r.m_resItem?.name + ":" + r.m_amount))));
            yield break;
        }

        // ------------------------------------------------------------ world building

        private readonly Dictionary<string, GameObject> _built = new Dictionary<string, GameObject>();

        /// <summary>
        /// Places a prefab at _base + offset on the ground, turned by yaw about the vertical axis.
        /// A missing prefab is noted and gives null. A null key means the object is not stored; a
        /// repeated key replaces the earlier entry.
        /// </summary>
        private GameObject Spawn(string key, string prefab, Vector3 offset, float yaw = 0)
        {
            var p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null) { Note("missing prefab " + prefab); return null; }
            var pos = _base + offset;
            // Only x and z of the offset count: the height always comes from the ground under the
            // point.
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            var go = UnityEngine.Object.Instantiate(p, pos, Quaternion.Euler(0, yaw, 0));
            var piece = go.GetComponent<Piece>();
            // The creator is set both on the piece and in its ZDO, and only when the piece has a
            // network view with a ZDO.
            if (piece != null && piece.m_nview != null && piece.m_nview.GetZDO() != null)
            {
                piece.m_creator = _me.GetPlayerID();
                piece.m_nview.GetZDO().Set(ZDOVars.s_creator, _me.GetPlayerID());
            }
            if (key != null) _built[key] = go;
            return go;
        }

        private IEnumerator BuildBase()
        {
            // Three workbenches and a forge, two wards (one far from the rest), warmth,
            // comfort, a ballista, a shield generator, a wisp torch and a trough.
            Spawn("wb1", "piece_workbench", new Vector3(0, 0, 0));
            // wb1 at the base origin and wb2 28 m east: 28 m is less than the 40 m two 20 m rings
            // span, so their rings overlap. wb3 is 44 m north, more than 40 m, so its ring stays
            // separate.
            Spawn("wb2", "piece_workbench", new Vector3(28, 0, 0), 90);
            Spawn("wb3", "piece_workbench", new Vector3(0, 0, 44));
            Spawn("forge", "forge", new Vector3(5, 0, -7));
            Spawn("ward", "guard_stone", new Vector3(14, 0, -18));
            // The far ward is about 87 m from the near one at (14, 0, -18); SightChecks expects
            // level 8 to reach both and level 1 only one.
            Spawn("wardfar", "guard_stone", new Vector3(100, 0, -6));   // far from every other ward
            Spawn("fire", "fire_pit", new Vector3(-12, 0, 9));
            Spawn("bed", "bed", new Vector3(-16, 0, -4));
            Spawn("chair1", "piece_chair", new Vector3(-7, 0, 16));
            Spawn("chair2", "piece_chair", new Vector3(-5, 0, 16));
            Spawn("ballista", "piece_turret", new Vector3(-24, 0, -22), 135);
            Spawn("shield", "piece_shieldgenerator", new Vector3(34, 0, 30));   // the generator
            Spawn("mist", "piece_groundtorch_mist", new Vector3(-26, 0, 30));   // wisp torch, mist clearer
            Spawn("trough", "piece_ft_boar_small", new Vector3(20, 0, 22));     // feeding troughs, if installed

            // A bed of carrots, six along and four across, 1 m apart, with one gap.
            for (var a = 0; a < 6; a++)
                for (var b = 0; b < 4; b++)
                {
                    // Twenty-four places, x 10 to 15 and z 9 to 12, minus the one at (13, 0, 11),
                    // give 23 saplings.
                    if (a == 3 && b == 2) continue;
                    Spawn(null, "sapling_carrot", new Vector3(10 + a, 0, 9 + b));
                }

            yield return new WaitForSecondsRealtime(1.5f);
            // After 1.5 s the shield generator and the wisp torch are filled with fuel through
            // their ZDOs.
            foreach (var key in new[] { "shield", "mist" })
            {
                var v = _built.TryGetValue(key, out var g) && g != null ? g.GetComponent<ZNetView>() : null;
                if (v == null || v.GetZDO() == null) continue;
                var sg = g.GetComponent<ShieldGenerator>();
                var fp = g.GetComponent<Fireplace>();
                // A shield generator takes its own maximum fuel, a fireplace its own, and anything
                // else 10.
                v.GetZDO().Set(ZDOVars.s_fuel, sg != null ? sg.m_maxFuel : (fp != null ? fp.m_maxFuel : 10f));
            }
            // Both wards are set up for the player by name and switched on, so the view has active
            // wards to count.
            foreach (var key in new[] { "ward", "wardfar" })
            {
                var pa = _built.TryGetValue(key, out var g) && g != null ? g.GetComponent<PrivateArea>() : null;
                if (pa == null) continue;
                pa.Setup(_me.GetPlayerName());
                pa.SetEnabled(true);
            }

            // Three tamed boar, so breeding has animals to draw around.
            for (var i = 0; i < 3; i++)
            {
                // Three boars at (17, 0, 14), (19.5, 0, 15) and (22, 0, 16), 2.5 m apart along x.
                var g = Spawn("boar" + i, "Boar", new Vector3(17 + i * 2.5f, 0, 14 + i));
                var t = g != null ? g.GetComponent<Tameable>() : null;
                if (t != null) t.Tame();
                var ai = g != null ? g.GetComponent<MonsterAI>() : null;
                // Each tamed boar is told to follow nobody, so it stays near where it was placed.
                if (ai != null) ai.SetFollowTarget(null);
            }

            yield return new WaitForSecondsRealtime(2f);
            // Lists only keys whose objects still exist, so a prefab that failed to spawn is
            // missing from this line.
            Note("built: " + string.Join(", ", _built.Where(kv => kv.Value != null).Select(kv => kv.Key)));
        }

        private IEnumerator Wear()
        {
            // Stands near the first workbench, so the view around the player includes the base.
            Stand(_me, _base + new Vector3(2, 0, 3));
            // Adds one pair at quality 8 with the player as crafter; the returned item is the one
            // equipped and changed by later steps.
            _pair = _me.GetInventory().AddItem("RadiusGlasses", 1, 8, 0, _me.GetPlayerID(), _me.GetPlayerName(), false, false);
            Check(_pair != null, "spectacles in the inventory");
            if (_pair == null) yield break;
            _me.EquipItem(_pair);
            yield return new WaitForSecondsRealtime(1f);
            // The pair must be the same item object the worn-slot lookup returns, not just an
            // equal one.
            Check(SpectacleItem.Worn(_me) == _pair, "worn in the trinket slot");
            // The model is looked for beneath the helmet attach joint, where ItemChecks expects
            // the worn model to hang.
            var head = Utils.FindChild(_me.transform, "Helmet_attach");
            var glasses = head != null ? Utils.FindChild(head, "seer_spectacles") : null;
            Check(glasses != null, "worn model hangs on the head");
            if (glasses != null)
                Note($"model at {_me.transform.InverseTransformPoint(glasses.position)} (player space), head joint {_me.transform.InverseTransformPoint(head.position)}");
            yield return WaitSettled(20);
        }

        /// <summary>
        /// Waits 0.8 s, then until the view reports settled, then 0.6 s. The timeout counts from
        /// the start, so WaitSettled(15) takes at most about 15.6 s; without a view it waits the
        /// whole time.
        /// </summary>
        private IEnumerator WaitSettled(float seconds)
        {
            var timeout = Time.realtimeSinceStartup + seconds;
            yield return new WaitForSecondsRealtime(0.8f);
            var v = RadiusView.Instance;
            while (Time.realtimeSinceStartup < timeout && (v == null || !v.Settled))
                yield return null;
            yield return new WaitForSecondsRealtime(0.6f);
        }

        // What the view drew, counted per kind.
        private IEnumerator ViewChecks()
        {
            // A missing view counts as one failure here, and the step ends before any zone checks.
            var view = RadiusView.Instance;
            Check(view != null, "radius view exists");
            if (view == null) yield break;
            Check(view.Settled, $"view settled ({view.GroupCount} groups, {view.ProbeCount} probes)");

            var stats = view.Stats();

            // Every category gets a Note line, even those with nothing drawn, which show all
            // zeros.
            foreach (var c in Categories.All)
            {
                stats.TryGetValue(c, out (int g, int z, int p, int v) s);
                Note($"{c}: groups {s.g} zones {s.z} stretches {s.p} vertices {s.v}");
            }

            // The base categories must each have at least one vertex drawn.
            foreach (var c in new[] { Category.Workshop, Category.Ward, Category.Base, Category.Warmth,
                                      Category.Comfort, Category.Turret, Category.Breeding, Category.Crops })
            {
                Check(stats.TryGetValue(c, out var s) && s.v > 0, $"{c} is drawn");
            }

            foreach (var c in new[] { Category.Shield, Category.Mistfree, Category.Feeding })
            {
                var have = stats.TryGetValue(c, out var s) && s.v > 0;
                // Feeding is only required when the troughs mod is read; otherwise its absence is
                // noted without a PASS or FAIL.
                if (c == Category.Feeding && !Extensions.Present("FeedingTroughs"))
                    Note("Feeding Troughs not loaded: no feeding category");
                else
                    Check(have, $"{c} is drawn");
            }

            // The wisp torch straight from the placed piece: what its demisters are set to.
            if (_built.TryGetValue("mist", out var mg) && mg != null)
                foreach (var dm in mg.GetComponentsInChildren<Demister>(true))
                {
                    var ff = dm.GetComponent<ParticleSystemForceField>();
                    Note($"wisp torch demister '{dm.name}': active {dm.gameObject.activeInHierarchy} " +
                         $"enabled {dm.enabled} listed {Demister.GetDemisters().Contains(dm)} " +
                         $"field {(ff == null ? "none" : ff.enabled + " end " + ff.endRange)} " +
                         $"fuel {mg.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ZDOVars.s_fuel, 0)} " +
                         $"piece {dm.GetComponentInParent<Piece>() != null}");
                }

            // The first workbench's base area: a ring of at least 20 m round it.
            var wb = _built["wb1"].transform.position;
            // Matches the base zone of the first workbench by horizontal centre within 0.5 m, and
            // accepts a radius of 19.5 m or more.
            var baseIsRing = view.ZonesOf(Category.Base).Any(z =>
                Mathf.Abs(z.Center.X - wb.x) < 0.5f && Mathf.Abs(z.Center.Z - wb.z) < 0.5f && z.Radius >= 19.5f);
            Check(baseIsRing, "workbench keeps spawns away within its 20 m (base area drawn)");

            // The ballista is a wedge, not a circle.
            var ballista = view.ZonesOf(Category.Turret);
            // The single turret zone must be a sector; the message prints its arc and range, or 0
            // when no zone exists.
            Check(ballista.Count == 1 && ballista[0].IsSector,
                $"ballista drawn as a wedge (arc ±{(ballista.Count > 0 ? ballista[0].Arc : 0):0}°, range {(ballista.Count > 0 ? ballista[0].Radius : 0):0} m)");

            // The wisp torch clears 24 m.
            var demist = view.ZonesOf(Category.Mistfree);
            // Exactly one demister zone of 24 m within 0.01 m.
            Check(demist.Count == 1 && Mathf.Abs(demist[0].Radius - 24f) < 0.01f,
                $"wisp torch clears {(demist.Count > 0 ? demist[0].Radius : 0):0} m of mist (must be 24)");

            var workshop = view.ZonesOf(Category.Workshop);
            // Four workshop zones but two groups: the three workbenches form one group, the forge
            // the other.
            Check(workshop.Count == 4,
                $"workshop zones {workshop.Count} (must be 4: three workbenches and a forge)");
            Check(stats.TryGetValue(Category.Workshop, out var wst) && wst.g == 2,
                $"workshop groups {wst.g} (must be 2: workbench, forge)");

            Note("standing: " + StandingPlain());
            var at = StandingPlain();
            // The standing line must name the workshop category and both station kinds, in the
            // player's language, after the colour tags are stripped.
            Check(at.Contains(Lang.T("seer_cat_workshop")) && at.Contains(Lang.L("$piece_workbench"))
                  && at.Contains(Lang.L("$piece_forge")), "standing line names workbench and forge");
            Check(at.Contains(Lang.T("seer_cat_base")), "standing line says base (no spawns)");

            // The three 20 m workbench rings merged into one outline: two open stretches
            // and one closed rim.
            var rings = workshop.Where(z => Mathf.Abs(z.Radius - 20f) < 0.01f
                                       && Vector3.Distance(new Vector3(z.Center.X, 0, z.Center.Z),
                                               new Vector3(_built["forge"].transform.position.x, 0,
                                                           _built["forge"].transform.position.z)) > 1f).ToList();
            // FlatAt returns the asked height, so the outline is built on level ground. With rings
            // at 0, 28 m east and 44 m north, the first two overlap and the third stands alone;
            // the check expects two open stretches and one closed rim from that.
            var lines = Outline.Build(rings, new FlatAt(), new OutlineSettings());
            var open = lines.Count(l => !l.Closed);
            var shut = lines.Count(l => l.Closed);
            Check(rings.Count == 3 && open == 2 && shut == 1,
                $"bench outline: {open} open stretches + {shut} closed rim (must be 2 + 1)");
        }

        // The mod's own standing line for where the player stands, without the colour
        // tags the HUD draws it with.
        private string StandingPlain()
            => Plain(RadiusView.Instance != null ? RadiusView.Instance.StandingText(_me) : "");

        /// <summary>
        /// Assumes the view exists; if it does not, the first line throws and Safe records a
        /// failure.
        /// </summary>
        private IEnumerator SightChecks()
        {
            var view = RadiusView.Instance;
            // Counted while the pair is still at level 8 from Wear.
            var n8 = view.ZonesOf(Category.Ward).Count();
            Check(n8 == 2, $"level 8 ({Recipes.SightFor(8)} m) sees both wards ({n8})");

            // Level 1 must drop the far ward and leave the near one, and the view's sight must
            // equal the level 1 distance.
            yield return StartCoroutine(SetLevel(1));
            var n1 = view.ZonesOf(Category.Ward).Count();
            Check(n1 == 1, $"level 1 ({Recipes.SightFor(1)} m) sees only the near ward ({n1})");
            Check(Mathf.Approximately(view.Sight, Recipes.SightFor(1)),
                $"view sight {view.Sight} at level 1");
            // Back to level 8, so the later steps start at the top level.
            yield return StartCoroutine(SetLevel(8));
        }

        /// <summary>
        /// Changes the quality of the worn item directly, with no crafting, then gives the view up
        /// to 15 s to settle on the new sight.
        /// </summary>
        private IEnumerator SetLevel(int q)
        {
            _pair.m_quality = q;
            yield return WaitSettled(15);
        }

        // The recipe level by level: what each level costs, which station makes it, what
        // the upgrade takes out of the inventory and what the tooltip says.
        private IEnumerator RecipeChecks()
        {
            var r = Recipes.Ours;
            if (r == null) yield break;

            // Sums the amount needed at level q over every requirement whose item prefab has the
            // given name; an item missing from the recipe gives 0.
            int Need(string item, int q)
                => r.m_resources.Where(x => x.m_resItem != null && x.m_resItem.name == item).Sum(x => x.GetAmount(q));

            Check(Need("DeerHide", 1) == 2 && Need("DeerHide", 2) == 0,
                $"deer hide: level 1 {Need("DeerHide", 1)}, level 2 {Need("DeerHide", 2)} (must be 2, 0)");
            Check(Need("TrollHide", 1) == 0 && Need("TrollHide", 2) == 2 && Need("TrollHide", 3) == 0,
                "troll hide only at level 2");
            Check(Need("Crystal", 4) == 2, $"crystal lenses at level 4: {Need("Crystal", 4)}");
            Check(Need("MooseHide", 8) == 3, $"moose hide at level 8: {Need("MooseHide", 8)}");
            // For each of the eight levels, the number of requirements with a positive amount must
            // match the spec's cost list and be at most four.
            for (var q = 1; q <= 8; q++)
            {
                var shown = r.m_resources.Count(x => x.GetAmount(q) > 0);
                Check(shown == Recipes.SpecFor(q).Costs.Count && shown <= 4,
                    $"level {q}: {shown} materials shown at {Recipes.SpecFor(q).Station} {Recipes.SpecFor(q).StationLevel}");
            }

            // Stands 1.2 m in front of the first workbench, so the station in use is the bench.
            var bench = _built["wb1"].GetComponent<CraftingStation>();
            var forge = _built["forge"].GetComponent<CraftingStation>();
            Stand(_me, bench.transform.position + bench.transform.forward * 1.2f);
            yield return null;

            // The station is set by hand; the checks expect a bare bench to make level 1 but
            // neither level 2 nor 3, while still listing the recipe.
            _me.SetCraftingStation(bench);
            Check(_me.RequiredCraftingStation(r, 1, true), "workbench makes level 1");
            Check(!_me.RequiredCraftingStation(r, 2, true),
                $"workbench level {bench.GetLevel(true)} does not make level 2 (must be False)");
            Check(!_me.RequiredCraftingStation(r, 3, true), "workbench never makes level 3 (must be False)");
            Check(_me.RequiredCraftingStation(r, 1, false), "listed at the workbench");

            // A chopping block beside the bench raises it to level 2.
            Spawn("ext", "piece_workbench_ext1", bench.transform.position - _base + new Vector3(-2.2f, 0, 0.5f));
            // The extension was placed at bench position minus _base plus (-2.2, 0, 0.5), since
            // Spawn adds _base back, so it lands 2.2 m west and 0.5 m north of the bench. Bench
            // level is polled every 0.3 s for up to 15 s.
            var until = Time.realtimeSinceStartup + 15f;
            while (Time.realtimeSinceStartup < until && bench.GetLevel(true) < 2)
                yield return new WaitForSecondsRealtime(0.3f);
            // The time printed is the seconds that passed: 15 minus the time still left.
            Note($"workbench level {bench.GetLevel(true)} after {15f - (until - Time.realtimeSinceStartup):0.0} s");
            _me.SetCraftingStation(bench);
            Check(bench.GetLevel(true) >= 2 && _me.RequiredCraftingStation(r, 2, true),
                $"workbench level {bench.GetLevel(true)} makes level 2");

            // Each level 2 cost is added with one to spare, plus five deer hides, so a deer hide
            // charge would show as a drop in the count.
            var inv = _me.GetInventory();
            foreach (var cost in Recipes.SpecFor(2).Costs)
                inv.AddItem(cost.Item, cost.Amount + 1, 1, 0, 0L, "", false, false);
            inv.AddItem("DeerHide", 5, 1, 0, 0L, "", false, false);
            // Counts are taken after adding and before consuming, so each difference comes only
            // from ConsumeResources.
            var deer = inv.CountItems("$item_deerhide", -1, true);
            var troll = inv.CountItems("$item_trollhide", -1, true);
            Check(_me.HaveRequirements(r, false, 2, 1), "have the requirements for level 2 at the workbench");
            // Takes the level 2 resources; the check then expects exactly two troll hides gone and
            // the deer hide count unchanged.
            _me.ConsumeResources(r.m_resources, 2, -1, 1);
            Check(inv.CountItems("$item_trollhide", -1, true) == troll - 2 && inv.CountItems("$item_deerhide", -1, true) == deer,
                $"level 2 takes 2 troll hides and no deer hide (troll {troll}->{inv.CountItems("$item_trollhide", -1, true)}, deer {deer}->{inv.CountItems("$item_deerhide", -1, true)})");
            // StationAllows is checked on its own: with the bench at level 2 it must allow level 2
            // and refuse levels 3 and 8.
            Check(Recipes.StationAllows(_me, 2) && !Recipes.StationAllows(_me, 3) && !Recipes.StationAllows(_me, 8),
                "station check without materials: workbench 2 allows level 2, not 3 or 8");

            // The forge may list the recipe but must not make level 2 or 3 at its current level.
            _me.SetCraftingStation(forge);
            Check(!_me.RequiredCraftingStation(r, 2, true), "forge does not make level 2 (must be False)");
            Check(_me.RequiredCraftingStation(r, 1, false), "listed at the forge too (to see the next level)");
            Check(!_me.RequiredCraftingStation(r, 3, true),
                $"forge level {forge.GetLevel(true)} does not make level 3 (needs forge 2; must be False)");
            // Clears the station so later steps do not inherit the forge.
            _me.SetCraftingStation(null);

            // Tooltip for quality 3 with tags and line breaks removed; it must show the level 3
            // sight as a whole number followed by " m", and the station name for level 4.
            var tip = Plain(ItemDrop.ItemData.GetTooltip(_pair, 3, false, Game.m_worldLevel, -1, false));
            Note("tooltip q3: " + tip);
            Check(tip.Contains(Recipes.SightFor(3).ToString("0") + " m")
                  && tip.Contains(Recipes.StationName(Recipes.SpecFor(4))),
                "tooltip: sight and where the next level is made");
        }

        // -------------------------------------------------------------------- shots
        private IEnumerator Shots()
        {
            // Moves the player next to the bench and waits up to 15 s so the first shots show a
            // settled view.
            var view = RadiusView.Instance;
            Stand(_me, _base + new Vector3(2, 0, 3));
            _me.SetLookDir(Vector3.forward);
            yield return WaitSettled(15);

            // This point is the target for the overview, mode, level 1 and night shots, so they
            // can be compared frame to frame.
            var mid = _base + new Vector3(4, 0, 8);   // south of the workbenches and the forge
            // Bearing 195 turns the forward axis to about (-0.26, 0, -0.97); times 34 m that puts
            // the camera about 8.8 m west and 32.8 m south of the target, 58 m up.
            yield return MainShot("01_overview", Look(mid, 195, 34, 58), 55);
            yield return MainShot("02_low", Look(_base + new Vector3(6, 0, 0), 160, 34, 9), 55);

            // Mode cycle, one category at a time, with the crops framed closer.
            foreach (var c in new[] { Category.Workshop, Category.Ward, Category.Base, Category.Warmth,
                                      Category.Comfort, Category.Turret, Category.Breeding, Category.Crops })
            {
                // One category at a time, with one frame for the change before the shot.
                view.SetMode((byte)c);
                yield return null;

                // Crops are framed from 9 m away and 7 m up over the middle of the carrot bed;
                // everything else from 62 m out and 46 m up.
                var pose = c == Category.Crops
                    ? Look(_base + new Vector3(12.5f, 0, 10.5f), 200, 9, 7)
                    : Look(mid, 200, 62, 46);
                yield return MainShot("03_only_" + c.ToString().ToLowerInvariant(), pose, 50);
            }
            // Back to the mode the cycle starts from before the player's own view is shot.
            view.SetMode(-1);

            // The player's own view with the HUD.
            Check(true, "mode shots taken");
            // The view is given up to 10 s to settle again after the player is moved back.
            Stand(_me, _base + new Vector3(2, 0, 3));
            yield return WaitSettled(10);
            // The player looks for 2.5 s at a point 10 m west, 20 m north and 1 m up from the base
            // before the shot.
            yield return HudShot("04_player_hud", _me, _base + new Vector3(-10, 1f, 20), 2.5f);
            Note("standing: " + StandingPlain());

            // The spectacles on the head, with the view switched off so nothing is drawn
            // across the face.
            var head = Utils.FindChild(_me.transform, "Helmet_attach");
            // The face shots are taken only when the helmet joint exists; otherwise the step goes
            // on to the level shots.
            if (head != null)
            {
                // The view is turned off for the face shots so nothing is drawn over the
                // spectacles.
                view.SetOff(true);
                yield return null;
                yield return FaceShots(head, "05_face", "06_face_side", Flag("RULER"));

                view.SetOff(false);
            }
            // A level 1 shot from the overview pose, then back to level 8.
            yield return StartCoroutine(SetLevel(1));
            yield return MainShot("07_level1", Look(mid, 195, 34, 58), 55);
            yield return StartCoroutine(SetLevel(8));
            // Night time for one shot; the morning value is restored afterwards, so later steps
            // run in the same light.
            EnvMan.instance.m_debugTime = 0.95f;
            yield return new WaitForSecondsRealtime(2f);
            yield return MainShot("08_night", Look(mid, 195, 34, 58), 55);
            EnvMan.instance.m_debugTime = 0.38f;
            yield return new WaitForSecondsRealtime(1f);
        }

        // Drops a pair and picks it up again.
        private IEnumerator DropAndPickUp()
        {
            // A second pair at quality 3 is added and dropped, so the worn level 8 pair stays
            // equipped.
            var inv = _me.GetInventory();
            var single = inv.AddItem("RadiusGlasses", 1, 3, 0, _me.GetPlayerID(), _me.GetPlayerName(), false, false);
            if (single == null) yield break;
            _me.DropItem(inv, single, 1);
            yield return new WaitForSecondsRealtime(1.5f);

            // Finds any spectacles item drop within 5 m of the player; the first one found is
            // taken, with no order by distance.
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => d != null && SpectacleItem.Is(d.m_itemData)
                                     && Vector3.Distance(d.transform.position, _me.transform.position) < 5f);
            Check(dropped != null, "dropped pair lies on the ground");
            if (dropped == null) yield break;
            var col = dropped.GetComponentInChildren<Collider>();
            // The collider found first among the drop's children must be on the layer named
            // "item".
            Check(col != null && col.gameObject.layer == LayerMask.NameToLayer("item"),
                $"its collider is on the item layer ({(col != null ? LayerMask.LayerToName(col.gameObject.layer) : "none")})");
            // Height above the ground and quality are noted, not checked.
            Note($"dropped pair at height {dropped.transform.position.y - ZoneSystem.instance.GetGroundHeight(dropped.transform.position):0.00} m above the ground, quality {dropped.m_itemData.m_quality}");

            // The count by display token includes the worn pair, so picking up the dropped one
            // must raise it by exactly one.
            var before = inv.CountItems("$seer_item_spectacles");
            _me.Pickup(dropped.gameObject, false, false);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(inv.CountItems("$seer_item_spectacles") == before + 1, "picked up again");
        }

        // --------------------------------------------------------- crafting panel shot

        // At the workbench with the pair at level 1 and the level-2 materials in hand: the
        // upgrade tab must list it, show station level 2 and let the button be pressed.
        private IEnumerator CraftPanel()
        {
            // Both the first workbench and the inventory screen must exist; otherwise the step
            // ends with no check at all.
            var bench = _built.TryGetValue("wb1", out var g) && g != null ? g.GetComponent<CraftingStation>() : null;
            if (bench == null || InventoryGui.instance == null) yield break;
            Stand(_me, bench.transform.position + bench.transform.forward * 1.2f);
            // Quality is set back to 1 so the upgrade tab offers level 2 for this pair.
            _pair.m_quality = 1;

            var inv = _me.GetInventory();
            // Exactly the level 2 amounts this time; the spare items left over from RecipeChecks
            // are also still in the inventory.
            foreach (var q in Recipes.SpecFor(2).Costs)
                inv.AddItem(q.Item, q.Amount, 1, 0, 0L, "", false, false);
            // One of each level 1 material, which is what lets the recipe become known.
            foreach (var q in Recipes.SpecFor(1).Costs)
                inv.AddItem(q.Item, 1, 1, 0, 0L, "", false, false);

            yield return null;
            // Known recipes are refreshed after a frame, so the new items count towards discovery.
            _me.UpdateKnownRecipesList();

            Check(_me.IsRecipeKnown("$seer_item_spectacles"),
                "recipe known after seeing wood, resin, leather scraps and deer hide");

            // The bench's roof requirement is turned off so the craft button does not depend on
            // cover over the bench.
            bench.m_craftRequireRoof = false;
            _me.SetCraftingStation(bench);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(0.8f);
            // Opens the inventory with the bench as station, then switches to the upgrade tab
            // after 0.8 s.
            InventoryGui.instance.OnTabUpgradePressed();
            yield return new WaitForSecondsRealtime(0.5f);

            // Index in the panel's recipe list, or -1 when the spectacles are not offered; -1
            // skips selecting and fails the button check too.
            var idx = InventoryGui.instance.m_availableRecipes.FindIndex(x => x.Recipe == Recipes.Ours);
            Check(idx >= 0,
                $"spectacles in the upgrade list at the workbench (index {idx} of {InventoryGui.instance.m_availableRecipes.Count})");
            if (idx >= 0)
                InventoryGui.instance.SetRecipe(idx, true);
            yield return new WaitForSecondsRealtime(0.8f);

            var level = InventoryGui.instance.m_minStationLevelText != null
                ? InventoryGui.instance.m_minStationLevelText.text : "-";
            // The station level text must read exactly "2", the level the extension added in
            // RecipeChecks.
            Check(level == "2", "panel shows station level " + level + " for level 2 (must be 2)");
            var canPress = idx >= 0 && InventoryGui.instance.m_craftButton.interactable;
            Check(canPress, "upgrade button can be pressed");

            // The capture waits for the end of the frame so the panel has been drawn.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, "09_upgrade_panel.png"));
            yield return new WaitForSecondsRealtime(0.5f);
            InventoryGui.instance.Hide();
            _me.SetCraftingStation(null);
        }

        // ------------------------------------------------------------------ helpers

        private void Check(bool ok, string what)
        {
            // Each call also rewrites report.txt through Flush, so results reach the disk as they
            // happen.
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS " : "FAIL ") + what);
            Flush();
        }

        private void Note(string s)
        {
            // Notes are indented by two spaces in the report, so they stand apart from PASS and
            // FAIL lines, and they also go to the plugin's log.
            _report.Add("  " + s);
            SeerSpectaclesPlugin.Log.LogInfo("[selftest] " + s);
        }

        private static void Stand(Player p, Vector3 at)
        {
            // The player is put 0.1 m above the ground at the target point; the given height is
            // ignored.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            // The rigidbody position is set too, so the physics step does not move the player
            // back, and the velocity is zeroed so the player does not keep drifting.
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
            p.m_maxAirAltitude = at.y;
        }

        private static Vector3 Ground(Vector3 at)
        {
            // Same x and z, with y replaced by the ground height there.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }

        private static void Remove(Component c)
        {
            if (c == null) return;
            var z = c.GetComponent<ZNetView>();
            if (z != null && z.IsValid()) z.Destroy();
        }

        private void ClearArea(Vector3 c, float r)
        {
            // Removes every networked object within the horizontal radius that is a tree, log,
            // destructible, rock, pickable, dropped item or untamed character; players, built
            // pieces and tamed animals stay.
            var n = 0;
            foreach (var v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (v == null || !v.IsValid() || v.GetComponent<Player>() != null) continue;
                if (Utils.DistanceXZ(v.transform.position, c) > r) continue;
                // The horizontal distance alone decides, so height differences never keep an
                // object out.
                if (v.GetComponent<TreeBase>() || v.GetComponent<TreeLog>() || v.GetComponent<Destructible>()
                    || v.GetComponent<MineRock>() || v.GetComponent<MineRock5>() || v.GetComponent<Pickable>()
                    || v.GetComponent<ItemDrop>() || (v.GetComponent<Character>() && !v.GetComponent<Character>().IsTamed()))
                {
                    v.Destroy();
                    n++;
                }
            }
            Note("cleared " + n + " objects");
        }

        // A dry, flat piece of meadow between 40 and 300 m from a point.
        private Vector3 FlatSpot(Vector3 from)
        {
            // Sea level from the zone system is the base for the dryness checks below.
            var sea = ZoneSystem.instance.m_waterLevel;
            // Rings from 40 to 296 m in 8 m steps, 33 rings, each tried at 24 points 15 degrees
            // apart, nearest ring first.
            for (float r = 40; r < 300; r += 8)
            {
                for (var k = 0; k < 24; k++)
                {
                    var a = k * Mathf.PI * 2 / 24;
                    var p = new Vector3(from.x + Mathf.Cos(a) * r, 0, from.z + Mathf.Sin(a) * r);
                    // Only meadows count; any other biome moves on to the next point.
                    if (WorldGenerator.instance.GetBiome(p) != Heightmap.Biome.Meadows) continue;
                    var g = ZoneSystem.instance.GetGroundHeight(p);
                    // The centre must be more than 2 m above sea level.
                    var ok = g > sea + 2f;
                    // Twelve directions 30 degrees apart at 6, 12 and 18 m, 36 samples; the loop
                    // stops as soon as one sample fails.
                    for (var j = 0; j < 12 && ok; j++)
                    {
                        var aa = j * Mathf.PI / 6;
                        foreach (var d in new[] { 6f, 12f, 18f })
                        {
                            var q = ZoneSystem.instance.GetGroundHeight(p + new Vector3(Mathf.Cos(aa), 0, Mathf.Sin(aa)) * d);
                            // Each sample must be more than 1.5 m above sea level and within 1.6 m
                            // of the centre's height.
                            ok &= q > sea + 1.5f && Mathf.Abs(q - g) < 1.6f;
                        }
                    }
                    if (ok) return new Vector3(p.x, g, p.z);
                }
            }
            Note("no flat spot found");
            // If no point passes, a point 40 m east of the start is returned, at the start's
            // height.
            return from + new Vector3(40, 0, 0);
        }

        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // Bearing is a turn about the vertical axis from north; the camera sits dist metres
            // out that way and height metres up, looking at the target. Bearing 10 with 50 m out
            // puts it about 49 m north and 9 m east.
            var at = target + (Quaternion.Euler(0, bearing, 0) * Vector3.forward) * dist + Vector3.up * height;
            return new Pose(at, Quaternion.LookRotation(target - at));
        }

        private IEnumerator MainShot(string name, Pose pose, float fov = 45, bool hud = false)
        {
            // Takes a still from a free camera at the given pose and field of view, with the HUD
            // hidden unless asked for, then puts everything back.
            var cam = Utils.GetMainCamera();
            var gameCam = GameCamera.instance;
            if (cam == null) { Note("mainshot: no camera"); yield break; }

            // Free camera: none of the game's own handling runs over it.
            if (gameCam != null) gameCam.enabled = false;
            // The HUD is hidden by default; it is shown again after the shot, whatever its state
            // was before.
            if (Hud.instance != null) Hud.instance.m_userHidden = !hud;
            cam.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var oldFov = cam.fieldOfView;
            cam.fieldOfView = fov;

            // Two frames, so the new pose and field of view are in use, then the end of frame so
            // the image shows a finished frame.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;

            // The field of view is restored and the game camera handed back only after two more
            // frames, once the screenshot has been taken.
            cam.fieldOfView = oldFov;
            if (gameCam != null) gameCam.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        // The player's own view, turned towards a point for a while, then shot.
        private IEnumerator HudShot(string name, Player p, Vector3 lookAt, float seconds = 1.2f)
        {
            // Each frame the player is aimed again from the current camera, or from the eye when
            // there is no camera, so the view settles on the point.
            var until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until)
            {
                var cam = Utils.GetMainCamera();
                var from = cam != null ? cam.transform.position : p.m_eye.position;
                var want = (lookAt - from).normalized;
                p.SetLookDir(want);
                // Pitch comes from the vertical part of the direction: a direction with y = -0.5
                // gives asin(-0.5) = -30 degrees, negated to 30.
                p.m_lookPitch = -Mathf.Asin(want.y) * Mathf.Rad2Deg;
                p.UpdateEyeRotation();
                yield return null;
            }
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Turns a string into one report line: null becomes the word null and each newline becomes
        /// "|".
        /// </summary>
        private static string Flat(string s) => s == null ? "null" : s.Replace('\n', '|');

        /// <summary>
        /// After flattening, removes everything between angle brackets, so
        /// "&lt;color=red&gt;Base&lt;/color&gt;" reads "Base".
        /// </summary>
        private static string Plain(string s)
            => s == null ? "null" : System.Text.RegularExpressions.Regex.Replace(Flat(s), "<[^>]+>", "");

        private static T Newest<T>(Vector3 near, float r, Func<T, bool> where, HashSet<T> before)
            where T : Component
            => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(x => x != null && !before.Contains(x) && Vector3.Distance(x.transform.position, near) < r && where(x))
                .OrderBy(x => Vector3.Distance(x.transform.position, near))
                .FirstOrDefault();

        // Ground that is level at whatever height is asked about.
        private sealed class FlatAt : IGround
        {
            /// <summary>
            /// Always answers with the height it was given, so every query sees level ground.
            /// </summary>
            public float HeightAt(float x, float z, float refY) => refY;
        }
    }
}
