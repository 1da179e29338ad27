/*
 * Builds one glasses recipe in ObjectDB whose resource list holds every level's costs at once,
 * each tagged with its level, then patches the game's amount, station and crafting checks so each
 * upgrade sees only its own level's costs and station. Apply runs after ObjectDB.Awake and again,
 * one frame later, whenever a level or sight entry changes or config is synchronized. Parse fills
 * Specs and Sight from config, falling back to per-level defaults. StationOf resolves and caches
 * station prefabs by name. LevelOf and Amounts are rebuilt by each Apply and read by the GetAmount
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using SeerSpectacles.Core;
using UnityEngine;
using UnityEngine.UI;

namespace SeerSpectacles.Gameplay
{
    /// <summary>
    /// One recipe for the glasses whose eight quality levels each have their own materials and crafting
    /// station, read from the config. Amounts and station checks are patched so that each upgrade asks for
    /// its own level's items at its own level's station.
    /// </summary>
    public static class Recipes
    {
        /// <summary>
        /// Level (1..8) of each requirement Apply created; requirements not in here are left to the
        /// game's own GetAmount.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> LevelOf = new Dictionary<Piece.Requirement, int>();

        /// <summary>
        /// Indexed by level minus one; an entry stays null until Parse fills it, which SpecFor
        /// triggers when needed.
        /// </summary>
        public static readonly LevelSpec[] Specs = new LevelSpec[8];
        public static float[] Sight { get; private set; } = LevelTable.ParseSight("50, 60, 75, 90, 105, 120, 140, 160");
        public static Recipe Ours { get; private set; }
        /// <summary>
        /// Station components keyed by the prefab name in a spec; a missing entry or one whose
        /// object is gone is looked up again.
        /// </summary>
        private static readonly Dictionary<string, CraftingStation> Stations = new Dictionary<string, CraftingStation>();
        /// <summary>
        /// Full configured amount per requirement, since m_amount itself only carries it for level
        /// 1.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> Amounts = new Dictionary<Piece.Requirement, int>();

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class AddToObjectDB
        {
            /// <summary>
            /// Runs after other Harmony postfixes on ObjectDB.Awake.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix() => Apply();
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        private static class AmountPerLevel
        {
            private static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // Requirements of other recipes fall through to the original method.
                if (!LevelOf.TryGetValue(__instance, out var level)) return true;
                // A cost counts only at its own level: a level-3 cost of 10 returns 10 for
                // qualityLevel 3 and 0 for 2 or 4.
                __result = qualityLevel == level && Amounts.TryGetValue(__instance, out var amt) ? amt : 0;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RequiredCraftingStation))]
        private static class StationPerLevel
        {
            private static bool Prefix(Player __instance, Recipe recipe, int qualityLevel, bool checkLevel, ref bool __result)
            {
                // Other recipes keep the game's own station check.
                if (recipe == null || recipe != Ours) return true;
                var cur = __instance.m_currentStation;
                // On an upgrader any station works; the recipe itself keeps us to the right station.
                if (cur != null && cur.m_upgrader) { __result = true; return false; }
                // With no station in use, nothing of this recipe can be made.
                if (cur == null) { __result = false; return false; }
                // Without a level check at quality 1 or below, standing at any level's station is
                // enough, matched by m_name.
                if (!checkLevel && qualityLevel <= 1) { __result = Specs.Any(s => s != null && StationOf(s) != null && StationOf(s).m_name == cur.m_name); return false; }
                var spec = SpecFor(qualityLevel);
                var st = StationOf(spec);
                // Otherwise the station must be this level's by m_name and, when checkLevel is
                // set, its GetLevel(true) must reach the spec's StationLevel.
                __result = st != null && st.m_name == cur.m_name && (!checkLevel || cur.GetLevel(true) >= spec.StationLevel);
                return false;
            }
        }

        /// <summary>
        /// Stops crafting this recipe unless the current station allows the upgrade being crafted, checked
        /// with the same function that decides the required level.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        private static class NeverAtTheWrongStation
        {
            private static bool Prefix(InventoryGui __instance, Player player)
            {
                if (Ours == null || __instance.m_craftRecipe != Ours) return true;
                // The level being crafted is the upgraded item's quality plus one, or 1 for a
                // fresh craft.
                if (StationAllows(player, QualityOf(__instance.m_craftUpgradeItem))) return true;
                // A timer of -1 and a false return mean the original DoCrafting does not run this
                // time.
                __instance.m_craftTimer = -1f;
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
        private static class CraftOnlyAtFirstStation
        {
            private static void Prefix()
            {
                if (Ours == null) return;
                var here = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
                var st = StationOf(SpecFor(1));
                // New glasses can be crafted only at level 1's station; anywhere else the recipe
                // is upgrade-only.
                Ours.m_noCraftOnlyUpgrade = here == null || st == null || here.m_name != st.m_name;
            }
        }

        /// <summary>
        /// The station row shows the station level the selected item's next level needs. When the current
        /// station does not allow that upgrade, the level blinks red (if the station is the wrong one, or the
        /// global key is off) and the craft button is disabled.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        private static class ShownStationLevel
        {
            private static void Postfix(InventoryGui __instance, Player player)
            {
                try
                {
                    // Only acts for our recipe while the station-level icon exists.
                    if (Ours == null || __instance.m_selectedRecipe.Recipe != Ours || __instance.m_minStationLevelIcon == null) return;
                    if (!__instance.m_minStationLevelIcon.gameObject.activeSelf) return;

                    var it = __instance.m_selectedRecipe.ItemData;
                    // The next level is shown: an item at quality 2 shows level 3's station level,
                    // and no selected item means level 1.
                    var quality = it == null ? 1 : it.m_quality + 1;
                    var spec = SpecFor(quality);
                    var station = StationOf(spec);
                    var here = player != null ? player.GetCurrentCraftingStation() : null;
                    // Replaces the text the game wrote with this level's station level.
                    __instance.m_minStationLevelText.text = spec.StationLevel.ToString();

                    // Uses StationAllows, the same check that gates DoCrafting, so the display and
                    // the craft agree.
                    bool levelOk = StationAllows(player, quality); // also false at a station that isn't this upgrade's
                    bool globalKey = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap);
                    // Sin(Time.time * 10) is positive half the time, so the text turns red for
                    // about 0.31 s of every 0.63 s.
                    bool blink = !levelOk && ((here == null || station == null || here.m_name != station.m_name) || !globalKey)
                        && Mathf.Sin(Time.time * 10f) > 0f;
                    __instance.m_minStationLevelText.color = blink ? Color.red : __instance.m_minStationLevelBasecolor;
                    // Disables the button when the current station cannot make this upgrade.
                    if (!levelOk && __instance.m_craftButton != null) __instance.m_craftButton.interactable = false;
                }
                catch (Exception e) { SeerSpectaclesPlugin.Log.LogWarning("Station level display: " + e.Message); }
            }
        }

        /// <summary>
        /// Set while an ApplyAtEndOfFrame coroutine is queued, so more changes in the same frame
        /// queue nothing further.
        /// </summary>
        private static bool _pending;

        /// <summary>The level spec (1..8) whose items a staged recipe of this current quality asks for.</summary>
        public static LevelSpec SpecFor(int quality)
        {
            // Out-of-range qualities clamp: 0 uses level 1, 9 or more uses level 8.
            var index = Mathf.Clamp(quality, 1, 8) - 1;
            // Reading any null entry reparses all eight levels and Sight.
            if (Specs[index] == null) Parse();
            return Specs[index];
        }
        public static float SightFor(int quality) => LevelTable.SightFor(Sight, quality);

        public static CraftingStation StationOf(LevelSpec s)
        {
            if (s == null || string.IsNullOrEmpty(s.Station)) return null;
            // Cached hit; a destroyed component compares equal to null in Unity and is resolved
            // again.
            if (Stations.TryGetValue(s.Station, out var st) && st != null) return st;
            // Looks in the live ZNetScene first, then in Jotunn's PrefabManager.
            var prefab = (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(s.Station) : null)
                         ?? PrefabManager.Instance.GetPrefab(s.Station);
            st = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            // Only successful lookups are cached, so a station that appears later is still found.
            if (st != null) Stations[s.Station] = st;
            return st;
        }
        /// <summary>
        /// Localized station name, else the raw configured name, or "?" for a null spec.
        /// </summary>
        public static string StationName(LevelSpec s) => StationOf(s) is CraftingStation st ? Lang.L(st.m_name) : (s?.Station ?? "?");

        private static void Parse()
        {
            for (var i = 0; i < 8; i++)
            {
                // A missing config entry uses the level's default text.
                var text = Cfg.Levels[i] != null ? Cfg.Levels[i].Value : LevelTable.Defaults[i];
                if (!LevelTable.TryParse(text, i + 1, out var spec, out var err))
                {
                    SeerSpectaclesPlugin.Log.LogWarning($"Level{i + 1} '{text}': {err}; using the default '{LevelTable.Defaults[i]}'.");
                    // Bad text is logged and replaced by the default, whose own parse result is
                    // taken unchecked.
                    LevelTable.TryParse(LevelTable.Defaults[i], i + 1, out spec, out _);
                }
                Specs[i] = spec;
            }
            Sight = LevelTable.ParseSight(Cfg.Sight != null ? Cfg.Sight.Value : "50, 60, 75, 90, 105, 120, 140, 160");
        }

        /// <summary>Rebuild the chain from the current config: all eight in one recipe, each crafting at its own station.</summary>
        public static void Apply()
        {
            var db = ObjectDB.instance;
            // Does nothing until ObjectDB holds items.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            try
            {
                Parse();
                var glasses = db.GetItemPrefab(SpectacleItem.PrefabName);
                if (glasses == null) return;
                for (var i = 0; i < Specs.Length; i++)
                {
                    // A level is replaced by its default when its station is not found or none of
                    // its materials exist; one with only some missing materials is kept and those
                    // are skipped below.
                    var stationOk = StationOf(Specs[i]) != null;
                    var itemsOk = Specs[i].Costs.Exists(c => db.GetItemPrefab(c.Item) != null);
                    if (stationOk && itemsOk) continue;
                    SeerSpectaclesPlugin.Log.LogWarning($"Level{i + 1}: {(stationOk ? "none of its materials exist" : "no crafting station '" + Specs[i].Station + "'")}; using the default '{LevelTable.Defaults[i]}'.");
                    LevelTable.TryParse(LevelTable.Defaults[i], i + 1, out var fallback, out _);
                    Specs[i] = fallback;
                }

                // Both maps are cleared so GetAmount recognizes only the requirements built now.
                LevelOf.Clear(); Amounts.Clear();
                var reqs = new List<Piece.Requirement>();
                foreach (var spec in Specs)
                    foreach (var c in spec.Costs)
                    {
                        var item = db.GetItemPrefab(c.Item);
                        // An unknown material is logged and left out; the rest of its level stays.
                        if (item == null) { SeerSpectaclesPlugin.Log.LogWarning($"Level{spec.Level}: no item '{c.Item}'."); continue; }
                        // staged at the existing item's current level; the upgrade GUI and Player read those amounts via GetAmount
                        var r = new Piece.Requirement
                        {
                            m_resItem = item.GetComponent<ItemDrop>(),
                            m_amount = spec.Level == 1 ? c.Amount : 0,
                            m_amountPerLevel = 0, // nothing else should scale with an old item's level
                            m_recover = false
                        };
                        // Each requirement is registered with its level and its full amount.
                        reqs.Add(r); LevelOf[r] = spec.Level; Amounts[r] = c.Amount;
                    }

                var recipe = Ours;
                // Reuses our recipe while db.m_recipes still holds it, otherwise creates, names
                // and registers a new one.
                if (recipe == null || !db.m_recipes.Contains(recipe)) { recipe = ScriptableObject.CreateInstance<Recipe>(); recipe.name = "Recipe_RadiusGlasses"; db.m_recipes.Add(recipe); }
                recipe.m_item = glasses.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                // The recipe's own station and minimum level are level 1's; higher levels rely on
                // the station patches.
                recipe.m_craftingStation = StationOf(Specs[0]);
                recipe.m_repairStation = null;
                recipe.m_minStationLevel = Specs[0].StationLevel;
                // The array holds all eight levels' requirements, in level order.
                recipe.m_resources = reqs.ToArray();
                Ours = recipe;
            }
            catch (Exception e) { SeerSpectaclesPlugin.Log.LogError("Could not set up the recipe: " + e); }
        }

        // ---------------------------------------------------------------- config wiring

        internal static void HookConfig()
        {
            // Each level entry, the sight entry and config synchronization all lead to a batched
            // Apply.
            foreach (var e in Cfg.Levels) e.SettingChanged += (s, a) => ApplySoon();
            Cfg.Sight.SettingChanged += (s, a) => ApplySoon();
            SynchronizationManager.OnConfigurationSynchronized += (s, a) => ApplySoon();
        }

        /// <summary>Batch several edits into one apply on the next frame.</summary>
        private static void ApplySoon()
        {
            // With no plugin instance to run a coroutine, applies at once.
            if (SeerSpectaclesPlugin.Instance == null) { Apply(); return; }
            if (_pending) return;
            _pending = true;
            SeerSpectaclesPlugin.Instance.StartCoroutine(ApplyAtEndOfFrame());
        }

        private static System.Collections.IEnumerator ApplyAtEndOfFrame()
        {
            // Waiting one frame lets several SettingChanged events collapse into one Apply.
            yield return null;
            // Cleared before Apply, so a change raised during Apply queues a fresh run.
            _pending = false;
            Apply();
        }

        public static bool StationAllows(Player p, int quality)
        {
            if (p == null || Ours == null) return false;
            var st = p.GetCurrentCraftingStation();
            // Upgrader stations never pass here, unlike in StationPerLevel.
            if (st == null || st.m_upgrader) return false;
            var spec = SpecFor(quality);
            var need = StationOf(spec);
            // Needs this level's station by m_name with GetLevel(true) at least the spec's
            // StationLevel; an unresolved station fails.
            return need != null && need.m_name == st.m_name && st.GetLevel(true) >= spec.StationLevel;
        }

        /// <summary>
        /// Upgrading a quality-4 item yields 5; no item yields 1.
        /// </summary>
        private static int QualityOf(ItemDrop.ItemData upgrading) => upgrading != null ? upgrading.m_quality + 1 : 1;
    }
}
