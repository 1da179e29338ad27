/*
 * Keeps the player-facing texts as a table of tokens with English and German wording and hands
 * both languages to Jotunn's localization once, through Register. T looks a token up with the
 * game's "$" prefix and fills in placeholders, CategoryName picks a built-in token or a custom
 * category's title, and L translates text that may already be a token or plain words. Before the
 * game's Localization exists, T returns the bare token and L returns its input unchanged.
 */
using System;
using System.Collections.Generic;
using SeerSpectacles.Core;
using Jotunn.Entities;
using Jotunn.Managers;

namespace SeerSpectacles
{
    /// <summary>
    /// Texts the player sees, in English and German, registered with Jotunn.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Tokens are stored without "$"; T adds it. Placeholders such as {0} must match the
        /// arguments callers pass.
        /// </summary>
        private static readonly (string Token, string En, string De)[] Texts =
        {
            ("seer_item_spectacles", "Radius glasses",
                "Radiusbrille"),
            ("seer_item_spectacles_desc",
                "Two polished lenses in a frame tied with leather. Through them you see how far things reach: "
                + "the build range of a workbench, the circle of a ward, the warmth of a fire, the ground where no monster spawns. "
                + "Worn as a trinket.",
                "Zwei geschliffene Linsen in einem mit Leder gebundenen Gestell. Durch sie siehst du, wie weit die Dinge reichen: "
                + "den Bauradius der Werkbank, den Kreis der Schutzrune, die Wärme des Feuers, den Boden, auf dem kein Monster erscheint. "
                + "Wird als Schmuckstück getragen."),

            ("seer_tt_sight", "Sight", "Sichtweite"),
            ("seer_tt_levels", "Levels", "Stufen"),
            ("seer_tt_made", "Level {0} at {1}, level {2}", "Stufe {0} an: {1}, Stufe {2}"),
            ("seer_tt_next", "Next: {0} m at {1}, level {2}", "Nächste: {0} m an: {1}, Stufe {2}"),
            ("seer_tt_elsewhere", "This level is made at {0} (level {1}), not here.",
                "Diese Stufe entsteht an: {0} (Stufe {1}), nicht hier."),
            ("seer_tt_key", "[{0}] one category after the other · Shift+[{0}] lines away",
                "[{0}] eine Art nach der anderen · Umschalt+[{0}] Linien weg"),

            ("seer_hud_here", "Here", "Hier"),
            ("seer_hud_nothing", "outside every radius", "außerhalb aller Radien"),
            ("seer_hud_off", "off", "aus"),
            ("seer_hud_noaccess", "no access", "kein Zugang"),
            ("seer_hud_comfort", "Comfort {0}", "Komfort {0}"),
            ("seer_mode_all", "Radius glasses: all radii", "Radiusbrille: alle Radien"),
            ("seer_mode_one", "Radius glasses: {0}", "Radiusbrille: {0}"),
            ("seer_mode_off", "Radius glasses: lines put away", "Radiusbrille: Linien weggelegt"),
            ("seer_mode_on", "Radius glasses: lines back", "Radiusbrille: Linien wieder da"),

            ("seer_cat_workshop", "Workshop", "Werkstatt"),
            ("seer_cat_ward", "Ward", "Schutzrune"),
            ("seer_cat_base", "Base, no spawns", "Basis, kein Spawn"),
            ("seer_cat_warmth", "Warmth", "Wärme"),
            ("seer_cat_comfort", "Comfort", "Komfort"),
            ("seer_cat_turret", "Ballista", "Balliste"),
            ("seer_cat_shield", "Shield", "Schild"),
            ("seer_cat_mistfree", "No mist", "Nebelfrei"),
            ("seer_cat_breeding", "Breeding", "Zucht"),
            ("seer_cat_crops", "Plants", "Pflanzen"),
            ("seer_cat_feeding", "Feeding station", "Futterstelle"),
            ("seer_cat_settlement", "Settlement", "Siedlung"),
            ("seer_cat_workarea", "Work area", "Arbeitsbereich"),
            ("seer_cat_guard", "Guarded", "Bewacht"),
            ("seer_cat_townplace", "Town place", "Stadtort"),
            ("seer_cat_arenaroom", "Camp room", "Lagerraum"),
            ("seer_cat_arenafield", "Holmgang field", "Holmgang-Feld"),
            ("seer_cat_tether", "Tether reach", "Leinenreichweite"),
            ("seer_cat_hourglass", "Hourglass reach", "Sanduhr-Reichweite"),
        };

        public static void Register()
        {
            // Jotunn's localization object for this mod, which receives both translation tables.
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            var english = new Dictionary<string, string>();
            var german = new Dictionary<string, string>();
            // Tokens become dictionary keys, so a repeated token would keep its last text.
            foreach ((string token, string en, string de) in Texts)
            {
                english[token] = en;
                german[token] = de;
            }
            // AddTranslation takes the language by ref, so the name has to sit in a local
            // variable.
            string lang = "English"; loc.AddTranslation(ref lang, english);
            lang = "German"; loc.AddTranslation(ref lang, german);
        }

        /// <summary>Translation of a token, with optional constants inserted.</summary>
        public static string T(string token, params object[] args)
        {
            // Before the game creates its Localization, the bare token is returned untranslated.
            string s = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            // Without arguments the text is returned as is, so braces in it are left alone.
            if (args == null || args.Length == 0)
                return s;
            // When the text asks for more placeholders than were given, e.g. "seer_tt_made" with
            // two arguments, the unformatted text is returned instead of throwing.
            try { return string.Format(s, args); }
            catch (FormatException) { return s; }
        }

        /// <summary>Name of a category, translated.</summary>
        public static string CategoryName(Category c)
        {
            // Token gives null for categories without a built-in text, such as custom ones.
            string t = Categories.Token(c);
            if (t != null)
                return T(t);
            CustomCategory custom = Categories.CustomOf(c);
            // The custom title goes through L, so a "$token" title is translated and plain words
            // pass through.
            return custom == null ? c.ToString() : L(custom.Title);
        }

        /// <summary>
        /// Show text: a word from the translations, or the words themselves when they are already readable.
        /// </summary>
        public static string L(string token)
        {
            // Unlike T, no "$" is added, so the caller decides whether the text is a token; null
            // becomes an empty string.
            return Localization.instance != null && !string.IsNullOrEmpty(token) ? Localization.instance.Localize(token) : token ?? "";
        }
    }
}
