/*
 * BepInEx entry point of the mod, which Jotunn must load first and which every player in a game
 * must have at a matching minor version. Awake runs the setup in a fixed order: configuration,
 * texts, item, recipe hooks, the radius view, Harmony patches and the self test. OnDestroy removes
 * the patches again.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using SeerSpectacles.Dev;
using SeerSpectacles.Gameplay;
using SeerSpectacles.Visual;
using UnityEngine;

namespace SeerSpectacles
{
    /// <summary>Glasses that show how far things reach: bases, wards, warmth, no-spawn.</summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.Minor)]
    public class SeerSpectaclesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only this mod's patches.
        /// </summary>
        public const string PluginGuid = "zap.radiusglasses";
        public const string PluginName = "Radius Glasses";
        public const string PluginVersion = "1.0.0";

        public static SeerSpectaclesPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        /// <summary>Path of a file shipped next to the DLL.</summary>
        public static string AssetPath(string fileName)
        {
            // Before Awake sets PluginDir, this gives a relative "Assets" path.
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            // The configuration is bound first, before any other setup step runs.
            Cfg.Bind(Config);
            Lang.Register();
            SpectacleItem.Init();
            Recipes.HookConfig();
            RadiusView.Ensure(gameObject);
            _harmony = new Harmony(PluginGuid);
            // Applies every Harmony patch class found in this assembly.
            _harmony.PatchAll(typeof(SeerSpectaclesPlugin).Assembly);
            SelfTest.TryStart(gameObject);
        }

        private void OnDestroy()
        {
            // The null check covers the case where Awake stopped before creating the Harmony
            // instance.
            _harmony?.UnpatchSelf();
        }
    }
}
