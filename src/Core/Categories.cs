/*
 * Keeps the ordered list of categories in use and the registry of custom ones, and derives each
 * category's colour, localization token and display flags. Built-in values are in the list from
 * the start. Mod values enter it when Named or Use meets them. Any other name gets the next value
 * from FirstCustom upward through Named, which records it in Custom and then calls Use. Use keeps
 * the list ordered by value and raises Added for each newly inserted value. Custom colours come
 * from a beacon's hex text or else from HueFor, which depends only on the key text.
 */
using System;
using System.Collections.Generic;

namespace SeerSpectacles.Core
{
    /// <summary>
    /// One record per distinct custom key; only Named creates them, and CustomOf finds them by Id.
    /// </summary>
    public sealed class CustomCategory
    {
        public Category Id;      // FirstCustom + its position of discovery
        public string Key;       // RuleSpec.KeyOf of the name
        public string Title;     // what a visible list says
        public string Hex;       // colour the beacon brings, else derived from the key
    }

    public static class Categories
    {
        /// <summary>
        /// IsCustom treats every value from here up as custom; Named hands them out as 64, 65, 66
        /// and so on, capped at 255.
        /// </summary>
        public const int FirstCustom = 64;

        /// <summary>
        /// Present in InUse from the start, so Named returns these without calling Use.
        /// </summary>
        public static readonly Category[] Builtin = {
            Category.Workshop, Category.Ward, Category.Base, Category.Warmth, Category.Comfort,
            Category.Turret, Category.Shield, Category.Mistfree, Category.Breeding, Category.Crops };
        /// <summary>
        /// Unlike Builtin, these join InUse only once Named or Use meets them.
        /// </summary>
        public static readonly Category[] OfMods = {
            Category.Feeding, Category.Settlement, Category.WorkArea, Category.Guard,
            Category.TownPlace, Category.ArenaRoom, Category.ArenaField, Category.Tether,
            Category.Hourglass };

        /// <summary>
        /// Seeded with Builtin in its listed order; Use inserts each further value before the first
        /// entry that is not smaller than it.
        /// </summary>
        static readonly List<Category> InUse = new List<Category>(Builtin);
        static readonly Dictionary<Category, CustomCategory> Custom = new Dictionary<Category, CustomCategory>();

        /// <summary>
        /// Raised once for each value that Use newly inserts, never for a repeat.
        /// </summary>
        public static event Action<Category> Added;

        /// <summary>Categories in use, in order of value: custom last.</summary>
        public static IReadOnlyList<Category> All
        {
            // The live list, not a copy: later Use calls change what a caller already holds.
            get { return InUse; }
        }

        public static void Use(Category c)
        {
            lock (InUse)
            {
                if (InUse.Contains(c))
                    return;
                // Example: with entries of values 3, 5 and 70, a value of 64 stops at 70 and goes
                // in at position 2; a value larger than every entry is appended.
                int i = 0;
                // Built-in values keep their place; an unknown value lands among the custom ones.
                while (i < InUse.Count && InUse[i] < c)
                    i++;
                InUse.Insert(i, c);
            }
            // Read into a local and raised only after the lock is released, so handlers do not run
            // while InUse is locked.
            Action<Category> a = Added;
            if (a != null)
                a(c);
        }

        // A name matching a built-in or mod category returns that one. Any other key is put on
        // file once and every later beacon with that key shares it; its colour comes from the
        // beacon or else from the key, not from whichever beacon came first.
        public static Category Named(string name, string title = null, string hex = null)
        {
            // All matching below is on this key and ignores case, against enum names and stored
            // custom keys alike.
            string key = RuleSpec.KeyOf(name);
            foreach (Category c in Builtin)
                if (string.Equals(c.ToString(), key, StringComparison.OrdinalIgnoreCase))
                    return c;
            foreach (Category c in OfMods)
                if (string.Equals(c.ToString(), key, StringComparison.OrdinalIgnoreCase))
                {
                    Use(c);
                    return c;
                }
            // Lookup and insertion share this lock, so two beacons bringing one new key get one
            // entry; Use, and so Added, runs while this lock is held.
            lock (Custom)
            {
                foreach (CustomCategory e in Custom.Values)
                    if (string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
                        return e.Id;
                // Values follow the number of entries: the first new key gets 64, the second 65.
                // Once 192 entries exist, the next value would be 256; it is capped at 255, finds
                // 255 taken below and shares it without being stored.
                int value = FirstCustom + Custom.Count;
                if (value > 255)
                    value = 255;       // 192 distinct mod categories in one world: improbable, not impossible
                CustomCategory entry = new CustomCategory();
                entry.Id = (Category)value;
                entry.Key = key;
                // Title and Hex are set only here, when a key is first stored; later calls with
                // the same key return before reaching this.
                entry.Title = string.IsNullOrWhiteSpace(title) ? name.Trim() : title.Trim();
                float r, g, b;
                // A missing or invalid hex falls back to the key's derived hue; a valid one is
                // stored without its '#', keeping all 8 digits if it had them.
                entry.Hex = TryParseHex(hex, out r, out g, out b) ? hex.Trim().TrimStart('#') : HueFor(key);
                if (Custom.ContainsKey(entry.Id))             // the clamped value is already taken: share it
                    return entry.Id;
                Custom[entry.Id] = entry;
                Use(entry.Id);
                return entry.Id;
            }
        }

        public static bool IsCustom(Category c)
        {
            // Any value from 64 to 255 counts, whether or not Named registered it.
            return (byte)c >= FirstCustom;
        }

        public static CustomCategory CustomOf(Category c)
        {
            CustomCategory e;
            return Custom.TryGetValue(c, out e) ? e : null;
        }

        public static string Key(Category c)
        {
            CustomCategory e = CustomOf(c);
            // A non-custom value, or a custom value never registered, falls back to its enum name.
            return e != null ? e.Key : c.ToString();
        }

        public static int Index(Category c)
        {
            int i = InUse.IndexOf(c);
            // A category not in use sorts after every one that is.
            return i >= 0 ? i : InUse.Count;
        }

        public static string DefaultHex(Category c)
        {
            switch (c)
            {
                case Category.Workshop:   return "FFB938";
                case Category.Ward:       return "4F9DFF";
                case Category.Base:       return "45F07A";
                case Category.Warmth:     return "FF5A26";
                case Category.Comfort:    return "C77DFF";
                case Category.Turret:     return "FF2E3C";
                case Category.Shield:     return "2EF2F2";
                case Category.Mistfree:   return "EEF2FF";
                case Category.Breeding:   return "FF7DC0";
                case Category.Crops:      return "D7FF3A";
                case Category.Feeding:    return "D9A05B";
                case Category.Settlement: return "FFD9A8";
                case Category.WorkArea:   return "9D8CFF";
                case Category.Guard:      return "7CFFCB";
                case Category.TownPlace:  return "FF9A7A";
                case Category.ArenaRoom:  return "FF6B8A";
                case Category.ArenaField: return "8FD3FF";
                case Category.Tether:     return "FFF27A";
                case Category.Hourglass:  return "E8C878";
                default:
                    CustomCategory e = CustomOf(c);
                    // Registered custom categories use their stored hex; any other unknown value
                    // is white.
                    return e != null ? e.Hex : "FFFFFF";
            }
        }

        public static string Token(Category c)
        {
            // Custom categories have no localization token.
            return IsCustom(c) ? null : "seer_cat_" + c.ToString().ToLowerInvariant();
        }

        public static bool Moving(Category c)
        {
            return c == Category.Breeding || c == Category.Shield;
        }

        public static bool Small(Category c)
        {
            return c == Category.Crops;
        }

        public static bool NamesInHud(Category c)
        {
            switch (c)
            {
                case Category.Workshop:
                case Category.Breeding:
                case Category.Feeding:
                case Category.Settlement:
                case Category.WorkArea:
                case Category.TownPlace:
                case Category.ArenaRoom:
                case Category.ArenaField:
                case Category.Tether:
                    return true;
            }
            // Every value from FirstCustom up returns true here, registered or not.
            return IsCustom(c);
        }

        public static bool ShadedGroups(Category c)
        {
            return c == Category.TownPlace || c == Category.WorkArea;
        }

        // Counted per character, never from the salted string hash: two players must agree.
        public static string HueFor(string key)
        {
            // Example for key "a": 17 * 31 + 97 = 624; unchecked lets longer keys wrap instead of
            // throwing.
            int h = 17;
            string s = key ?? "";
            for (int i = 0; i < s.Length; i++)
                h = unchecked(h * 31 + s[i]);
            float r, g, b;
            // Masking the sign bit keeps the remainder from 0 to 359: for "a", 624 % 360 = 264,
            // hue 264/360, which HsvToRgb at saturation 0.55 turns into r 0.67, g 0.45, b 1.
            HsvToRgb(((h & 0x7fffffff) % 360) / 360f, 0.55f, 1f, out r, out g, out b);
            // Each channel is truncated, not rounded: 0.67 * 255 = 170.85 becomes AA, so key "a"
            // gives "AA72FF".
            return ((int)(r * 255)).ToString("X2") + ((int)(g * 255)).ToString("X2") + ((int)(b * 255)).ToString("X2");
        }

        public static void HsvToRgb(float h, float s, float v, out float r, out float g, out float b)
        {
            // Wraps any hue, negative ones included, into 0 to 1 and scales it to six sectors:
            // -0.25 becomes 0.75, then 4.5, sector 4.
            h = (h % 1f + 1f) % 1f * 6f;
            int i = (int)h;
            // f is the position inside the sector; p, q and t are the low, falling and rising
            // channel levels that each sector arranges.
            float f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i)
            {
                case 0: r = v; g = t; b = p; break;
                case 1: r = q; g = v; b = p; break;
                case 2: r = p; g = v; b = t; break;
                case 3: r = p; g = q; b = v; break;
                case 4: r = t; g = p; b = v; break;
                // Sector 5 lands here, along with any value outside 0 to 4.
                default: r = v; g = p; b = q; break;
            }
        }

        public static bool TryParseHex(string s, out float r, out float g, out float b)
        {
            // On failure the outputs stay white.
            r = g = b = 1f;
            if (string.IsNullOrEmpty(s))
                return false;
            s = s.Trim().TrimStart('#');
            // An 8-digit value is accepted, but only its first six digits are read below.
            if (s.Length != 6 && s.Length != 8)
                return false;
            int rr, gg, bb;
            if (!int.TryParse(s.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out rr)) return false;
            if (!int.TryParse(s.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out gg)) return false;
            if (!int.TryParse(s.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out bb)) return false;
            r = rr / 255f; g = gg / 255f; b = bb / 255f;
            return true;
        }
    }
}
