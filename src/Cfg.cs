/*
 * Binds the mod's BepInEx configuration entries and keeps them in static fields and tables for the
 * rest of the mod to read. Bind creates four sections in order: the glasses levels and sight per
 * level (marked admin-only), one show and one colour entry per category, the client drawing
 * options, and the settings and rule slots for other mods. Bind must run first, because it stores
 * the file that BindCategory binds into, and later categories are bound through the
 * Categories.Added event. ColourOf and Shows read the entries back with fallbacks for missing or
 * bad values.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using SeerSpectacles.Core;
using UnityEngine;

namespace SeerSpectacles
{
    /// <summary>
    /// The configuration.
    /// </summary>
    public static class Cfg
    {
        /// <summary>
        /// Comma separated sight in metres per level, kept as text for other code to parse.
        /// </summary>
        public static ConfigEntry<string> Sight;
        public static ConfigEntry<KeyCode> CycleKey;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<float> LineWidth;
        public static ConfigEntry<float> CurtainHeight;
        public static ConfigEntry<float> InnerGlow;
        public static ConfigEntry<float> Brightness;
        public static ConfigEntry<float> CropRange;
        public static ConfigEntry<bool> Extensions;
        public static ConfigEntry<bool> Convention;

        /// <summary>
        /// One recipe entry per glasses level, index 0 for level 1; Bind fills all eight from
        /// LevelTable.Defaults, so that table must hold at least eight values.
        /// </summary>
        public static readonly ConfigEntry<string>[] Levels = new ConfigEntry<string>[8];

        /// <summary>
        /// Filled by BindCategory; a key being present also marks that category as already bound.
        /// </summary>
        public static readonly Dictionary<Category, ConfigEntry<bool>> Show =
            new Dictionary<Category, ConfigEntry<bool>>();

        /// <summary>
        /// Hex colour per category, bound alongside its Show entry.
        /// </summary>
        public static readonly Dictionary<Category, ConfigEntry<string>> Colour =
            new Dictionary<Category, ConfigEntry<string>>();

        /// <summary>
        /// Holds exactly RuleSlots entries after Bind, Rule1 at index 0.
        /// </summary>
        public static readonly List<ConfigEntry<string>> ExtraRules = new List<ConfigEntry<string>>();

        public static void Bind(ConfigFile c)
        {
            // One attributes instance is shared by every admin-only entry below.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // Index i names the biome of level i + 1, so it needs eight names to match the loop.
            string[] biomes =
            {
                "Meadows", "Black Forest", "Swamp", "Mountains",
                "Plains", "Mistlands", "Ashlands", "Deep North",
            };
            for (int i = 0; i < 8; i++)
            {
                // Level 1 is made and higher levels are upgraded, e.g. i = 3 gives "Level 4
                // (Mountains): where it is upgraded".
                string how = i == 0 ? "made" : "upgraded";
                Levels[i] = c.Bind("1 - Glasses", "Level" + (i + 1), LevelTable.Defaults[i],
                    new ConfigDescription(
                        "Level " + (i + 1) + " (" + biomes[i] + "): where it is " + how +
                        " and from what, as 'Station level | Item:amount, Item:amount'. " +
                        "Stations: Workbench, Forge, Stonecutter, Artisan, Cauldron, Galdr, Blackforge or a prefab name. " +
                        "Up to four materials fit the crafting panel at once.",
                        null, admin));
            }

            // The default lists eight values, one for each level.
            Sight = c.Bind("1 - Glasses", "SightPerLevel", "50, 60, 75, 90, 105, 120, 140, 160",
                new ConfigDescription(
                    "How far the glasses show radii at each level, in metres, comma separated from level 1. " +
                    "A level never sees less than the one before.",
                    null, admin));

            // Stored before the loop because BindCategory does nothing while _file is null.
            _file = c;
            // Categories that exist now are bound here; the subscription below picks up the rest.
            foreach (Category cat in Categories.All)
                BindCategory(cat);
            // Categories added later are bound as they are added.
            Categories.Added += BindCategory;

            // The client section carries no admin attributes, so each player sets these for
            // themselves.
            CycleKey = c.Bind("3 - Client", "CycleKey", KeyCode.H,
                "While you wear the glasses: this key shows one category after the other, then all again. " +
                "With Shift it puts the lines away and back.");
            ShowHud = c.Bind("3 - Client", "ShowStandingLine", true,
                "Show at the top of the screen which radii cover the spot you stand on.");
            // The range limits what the configuration accepts, 0.04 to 0.6 m.
            LineWidth = c.Bind("3 - Client", "LineWidth", 0.2f,
                new ConfigDescription("Width of the line on the ground, in metres.",
                    new AcceptableValueRange<float>(0.04f, 0.6f)));
            CurtainHeight = c.Bind("3 - Client", "CurtainHeight", 0.8f,
                new ConfigDescription("Height of the fading light wall above the line, in metres; 0 draws only the line.",
                    new AcceptableValueRange<float>(0f, 4f)));
            InnerGlow = c.Bind("3 - Client", "InnerGlow", 1.4f,
                new ConfigDescription(
                    "Width of the soft glow on the ground inside the line (it shows which side is covered), " +
                    "in metres; 0 turns it off.",
                    new AcceptableValueRange<float>(0f, 4f)));
            Brightness = c.Bind("3 - Client", "Brightness", 1.0f,
                new ConfigDescription("How strong the lines are drawn: 0.5 is half as bright.",
                    new AcceptableValueRange<float>(0.2f, 1.5f)));
            CropRange = c.Bind("3 - Client", "CropRange", 20f,
                new ConfigDescription("Growing plants are drawn only this close to you (a field has hundreds), in metres.",
                    new AcceptableValueRange<float>(5f, 60f)));

            // ReadOtherMods switches all reading of other mods' radii; Convention switches only
            // the SeerRadius search.
            Extensions = c.Bind("4 - Other mods", "ReadOtherMods", true,
                "Show the radii of other mods: Feeding Troughs, Thrallhold, Holmgang (Battle Arena), " +
                "Animal Leash, Monster Leash, Hourglass, any mod following the SeerRadius convention, and the rules below. " +
                "None of them is needed; each counts only when it is installed.");
            Convention = c.Bind("4 - Other mods", "SeerRadiusConvention", true,
                "Look for components on pieces and creatures that have a member named SeerRadius " +
                "(any mod can add one without depending on this mod; see README).");
            // Runs from 1 to RuleSlots inclusive, so ten entries named Rule1 to Rule10, all empty
            // by default; only Rule1 carries the full syntax text.
            for (int i = 1; i <= RuleSlots; i++)
            {
                ExtraRules.Add(c.Bind("4 - Other mods", "Rule" + i, "",
                    i == 1
                        ? "A radius of another mod, read by reflection, as 'Key=Value; Key=Value'. " +
                          "Example: 'Assembly=MyMod; Type=MyMod.Kennel; List=All; Radius=Range; Category=Kennel; Colour=FF8800'. " +
                          "Keys: Type, Assembly, List (static member, or 'pieces'/'characters'), Radius, Center, Active, " +
                          "Group, Label, Shape (Column/Ball), Category, Title, Colour, Tint, Arc, Faint. " +
                          "Read when the game starts."
                        : "Another rule like Rule1."));
            }
        }

        /// <summary>Number of rule entries for radii of other mods.</summary>
        public const int RuleSlots = 10;

        /// <summary>
        /// Config file saved by Bind so categories added later can still be bound into it.
        /// </summary>
        private static ConfigFile _file;

        /// <summary>Bind the configuration entries of one radius: its sight and its colour.</summary>
        private static void BindCategory(Category cat)
        {
            // Skips when Bind has not run yet, and skips a category bound before, so an event
            // firing twice or a category seen both in All and in Added does not bind twice.
            if (_file == null || Show.ContainsKey(cat))
                return;
            // The key forms both entry names, "Show" + key and "Colour" + key.
            string key = Categories.Key(cat);
            // Another mod's radii get their own section; the standing ones are sorted by subject.
            string section = Categories.IsCustom(cat) ? "4 - Other mods" : "2 - Categories";
            // Every category is drawn by default.
            Show[cat] = _file.Bind(section, "Show" + key, true, "Draw the " + Describe(cat) + ".");
            Colour[cat] = _file.Bind(section, "Colour" + key, Categories.DefaultHex(cat),
                "Colour of the " + Describe(cat) + ", as hex RRGGBB.");
        }

        /// <summary>
        /// English description for the configuration text; fixed categories have fixed wording,
        /// others fall back on their custom title or the enum name.
        /// </summary>
        private static string Describe(Category c)
        {
            switch (c)
            {
                case Category.Workshop: return "build range of crafting stations (grows with their extensions)";
                case Category.Ward: return "area of wards";
                case Category.Base: return "player base, where no monsters spawn";
                case Category.Warmth: return "warmth of fires (no freezing, beds can be used)";
                case Category.Comfort: return "10 m around comfort pieces, where they count for resting";
                case Category.Turret: return "range of ballistas";
                case Category.Shield: return "dome of shield generators";
                case Category.Mistfree: return "mist-free circle of wisp torches";
                case Category.Breeding: return "range in which tamed animals count their own kind before they stop breeding";
                case Category.Crops: return "room growing plants need";
                case Category.Feeding: return "reach of feeding stations (Feeding Troughs mod)";
                case Category.Settlement: return "settlement round each banner (Thrallhold mod)";
                case Category.WorkArea: return "working radius of work posts (Thrallhold mod)";
                case Category.Guard: return "circle guarded by guard posts (Thrallhold mod)";
                case Category.TownPlace: return "places of a thrall town (Thrallhold mod)";
                case Category.ArenaRoom: return "calm rooms of camp banners and chambers, in the team's colour (Holmgang mod)";
                case Category.ArenaField: return "fighting field of Holmgang desks (Holmgang mod)";
                case Category.Tether: return "reach of animals tied fast (Animal Leash / Monster Leash mods)";
                case Category.Hourglass: return "reach in which an hourglass reads a station (Hourglass mod)";
            }
            // Custom categories are named by title; an unknown value gets its enum name.
            CustomCategory cc = Categories.CustomOf(c);
            return cc == null ? c.ToString() : "radius '" + cc.Title + "' of another mod";
        }

        /// <summary>Colour of a category, from its hex entry, falling back on the default.</summary>
        public static Color ColourOf(Category cat)
        {
            // Without an entry the default hex is parsed; if the entry holds text that does not
            // parse, such as "red", the default is parsed instead.
            ConfigEntry<string> entry;
            float r, g, b;
            if (!Categories.TryParseHex(Colour.TryGetValue(cat, out entry) ? entry.Value : Categories.DefaultHex(cat), out r, out g, out b))
                Categories.TryParseHex(Categories.DefaultHex(cat), out r, out g, out b);
            // Alpha is always 1.
            return new Color(r, g, b, 1f);
        }

        /// <summary>
        /// A category without an entry, for example one not bound yet, counts as shown.
        /// </summary>
        public static bool Shows(Category cat)
        {
            ConfigEntry<bool> entry;
            return !Show.TryGetValue(cat, out entry) || entry.Value;
        }
    }
}
