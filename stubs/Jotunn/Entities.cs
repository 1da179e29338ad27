// Stand-in for the Jotunn modding library's entities, network-compatibility attribute and the
// configuration manager's entry attributes (Jotunn.dll): a cloned item, translations for the game's
// Localization, and marker types that only hold their values.
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    /// <summary>An item cloned from a vanilla prefab under a new name; ItemPrefab stays null when the base is not found.</summary>
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            var basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null) { Main.Log.LogError($"CustomItem {name}: no prefab {basePrefabName} to clone."); return; }
            ItemPrefab = PrefabManager.Clone(basePrefab, name);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomLocalization
    {
        /// <summary>Hands the texts (keys without "$") to the game's Localization under that language.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            var loc = Localization.instance;
            string chosen = loc.GetSelectedLanguage();
            // The game adds words to its chosen language, so it is pointed at this one for the while.
            loc.SetLanguage(language);
            foreach (var kv in localization) loc.AddWord(kv.Key, kv.Value);
            loc.SetLanguage(chosen);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
            Level = level;
            Strictness = strictness;
        }
    }
}

/// <summary>Hints for the in-game configuration manager; only held.</summary>
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
