/*
 * Adds the spectacles' sight figures to the game's item tooltip. A Harmony postfix on the
 * six-argument GetTooltip overload passes the quality and crafting flag to Lines, which builds the
 * text from the per-level sight and station specs in Recipes.
 */
using HarmonyLib;
using UnityEngine;

namespace SeerSpectacles.Gameplay
{
    internal static class Tooltip
    {
        // The sight at this level and at every level, where this level is made when crafting, else
        // what the next level gives and where it is made.
        public static string Lines(int quality, bool crafting)
        {
            // Out-of-range qualities are pinned to the eight levels, so 0 reads as level 1 and 9
            // as level 8.
            int have = Mathf.Clamp(quality, 1, 8);
            var sb = new System.Text.StringBuilder();
            sb.Append("\n\n").Append(Lang.T("seer_tt_sight")).Append(": <color=orange>")
              .Append(Recipes.SightFor(have).ToString("0")).Append(" m</color>");
            sb.Append("\n").Append(Lang.T("seer_tt_levels")).Append(": ");
            for (int l = 1; l <= 8; l++)
            {
                if (l > 1) sb.Append(" · ");
                string m = Recipes.SightFor(l).ToString("0");
                // Only the current level is bold and orange, marking it within the row of all
                // eight.
                sb.Append(l == have ? "<color=orange><b>" + m + "</b></color>" : m);
            }
            sb.Append(" m");
            var spec = Recipes.SpecFor(have);
            if (crafting)
            {
                sb.Append("\n").Append(Lang.T("seer_tt_made", have,
                    Recipes.StationName(spec), spec.StationLevel));
                // With no local player there is no station, and the warning below is skipped.
                var station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
                var make = Recipes.StationOf(spec);
                // The warning appears only at a station whose name differs from the one that makes
                // this level.
                if (station != null && make != null && station.m_name != make.m_name)
                    sb.Append("\n<color=orange>").Append(Lang.T("seer_tt_elsewhere",
                        Recipes.StationName(spec), spec.StationLevel)).Append("</color>");
            }
            else if (have < 8)
            {
                // Only below level 8, since no higher level exists to point to.
                var next = Recipes.SpecFor(have + 1);
                sb.Append("\n").Append(Lang.T("seer_tt_next", Recipes.SightFor(have + 1).ToString("0"),
                    Recipes.StationName(next), next.StationLevel));
            }
            sb.Append("\n<color=#B0B0B0>").Append(Lang.T("seer_tt_key", Cfg.CycleKey.Value)).Append("</color>");
            return sb.ToString();
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class SightLines
        {
            private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, ref string __result)
            {
                // Tooltips of other items are returned unchanged.
                if (!SpectacleItem.Is(item)) return;
                __result += Lines(qualityLevel, crafting);
            }
        }
    }
}
