using System;
using System.Collections.Generic;
using System.Globalization;

namespace SeerSpectacles.Core
{
    /// <summary>One material of a level: an item's prefab name and how many.</summary>
    public struct LevelCost
    {
        public string Item;
        public int Amount;

        public LevelCost(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    /// <summary>Where one level of the glasses is made, and from what.</summary>
    public sealed class LevelSpec
    {
        public int Level;               // 1..8
        public string Station;          // prefab name of the crafting station
        public int StationLevel;
        public List<LevelCost> Costs = new List<LevelCost>();
    }

    /// <summary>
    /// The eight levels as the config writes them, 'Station level | Item:amount, Item:amount',
    /// and how far each level sees.
    /// </summary>
    public static class LevelTable
    {
        /// <summary>Most materials the crafting panel shows at once.</summary>
        public const int MaxCosts = 4;

        /// <summary>
        /// One per level, each from its biome's materials: Meadows, Black Forest, Swamp,
        /// Mountains, Plains, Mistlands, Ashlands, Deep North.
        /// </summary>
        public static readonly string[] Defaults =
        {
            "Workbench 1 | Wood:10, Resin:5, LeatherScraps:4, DeerHide:2",
            "Workbench 2 | Bronze:2, GreydwarfEye:6, TrollHide:2",
            "Forge 2 | Iron:4, Bloodbag:3, Ooze:4",
            "Forge 3 | Silver:4, Crystal:2, WolfPelt:3, FreezeGland:3",
            "Forge 4 | BlackMetal:4, LinenThread:6, LoxPelt:2, Needle:4",
            "Galdr 1 | Carapace:6, Mandible:2, Eitr:4",
            "Blackforge 2 | FlametalNew:4, AskHide:3, CharredBone:5, MorgenSinew:2",
            "Blackforge 3 | FlametalNew:6, CelestialFeather:2, MooseHide:3",
        };

        /// <summary>Metres each level sees, as Cfg's SightPerLevel has them by default.</summary>
        public static readonly float[] DefaultSight = { 50f, 60f, 75f, 90f, 105f, 120f, 140f, 160f };

        static readonly string[,] StationWords =
        {
            { "workbench", "piece_workbench" },
            { "forge", "forge" },
            { "stonecutter", "piece_stonecutter" },
            { "artisan", "piece_artisanstation" },
            { "cauldron", "piece_cauldron" },
            { "galdr", "piece_magetable" },
            { "blackforge", "blackforge" },
        };

        /// <summary>
        /// Example: 'Forge 2 | Iron:4, Ooze:4' is made at the forge of level 2 or more from 4 iron
        /// and 4 ooze. Empty entries between commas are skipped.
        /// </summary>
        public static bool TryParse(string text, int level, out LevelSpec spec, out string error)
        {
            spec = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "the entry is empty";
                return false;
            }
            int bar = text.IndexOf('|');
            if (bar < 0 || text.IndexOf('|', bar + 1) >= 0)
            {
                error = "it needs one '|' between the station and the materials";
                return false;
            }

            string[] station = text.Substring(0, bar).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (station.Length != 2)
            {
                error = "before '|' it needs a station and its level, like 'Forge 2'";
                return false;
            }
            int stationLevel;
            if (!int.TryParse(station[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stationLevel) || stationLevel < 1)
            {
                error = "station level '" + station[1] + "' is not a whole number of at least 1";
                return false;
            }

            LevelSpec s = new LevelSpec();
            s.Level = level;
            s.Station = StationPrefab(station[0]);
            s.StationLevel = stationLevel;
            foreach (string part in text.Substring(bar + 1).Split(','))
            {
                string entry = part.Trim();
                if (entry.Length == 0)
                    continue;
                int colon = entry.IndexOf(':');
                if (colon < 0)
                {
                    error = "material '" + entry + "' needs the form Item:amount";
                    return false;
                }
                string item = entry.Substring(0, colon).Trim();
                string count = entry.Substring(colon + 1).Trim();
                if (item.Length == 0 || item.IndexOfAny(new[] { ' ', '\t' }) >= 0)
                {
                    error = "material '" + entry + "' has no item name, or one with a space";
                    return false;
                }
                int amount;
                if (!int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) || amount < 1)
                {
                    error = "amount '" + count + "' of " + item + " is not a whole number of at least 1";
                    return false;
                }
                s.Costs.Add(new LevelCost(item, amount));
            }
            if (s.Costs.Count == 0)
            {
                error = "it names no material";
                return false;
            }
            if (s.Costs.Count > MaxCosts)
            {
                error = "it names " + s.Costs.Count + " materials; at most " + MaxCosts + " fit the crafting panel";
                return false;
            }
            spec = s;
            return true;
        }

        /// <summary>
        /// A station word in any case gives its prefab; any other word is taken as a prefab name.
        /// </summary>
        public static string StationPrefab(string word)
        {
            for (int i = 0; i < StationWords.GetLength(0); i++)
                if (string.Equals(word, StationWords[i, 0], StringComparison.OrdinalIgnoreCase))
                    return StationWords[i, 1];
            return word;
        }

        /// <summary>
        /// Eight sights from comma-separated numbers in the invariant culture. An entry missing or
        /// not a number takes that level's default, and no level sees less than the one before:
        /// '50, x, 40' gives 50, 60 (the default), 60 (raised to the level before), then 90 and
        /// on; '80, 70' gives 80, 80, then 80 for the default 75, then 90 and on.
        /// </summary>
        public static float[] ParseSight(string text)
        {
            float[] sights = (float[])DefaultSight.Clone();
            string[] parts = text != null ? text.Split(',') : new string[0];
            for (int i = 0; i < sights.Length; i++)
            {
                float v;
                if (i < parts.Length
                    && float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                    && !float.IsNaN(v) && !float.IsInfinity(v))
                    sights[i] = v;
                if (i > 0 && sights[i] < sights[i - 1])
                    sights[i] = sights[i - 1];
            }
            return sights;
        }

        /// <summary>The sight of a quality, clamped to 1..8: 0 sees as level 1, 9 as level 8.</summary>
        public static float SightFor(float[] sights, int quality)
        {
            if (sights == null || sights.Length == 0)
                sights = DefaultSight;
            int q = Math.Max(1, Math.Min(8, quality));
            return sights[Math.Min(q, sights.Length) - 1];
        }
    }
}
