// The start: plays the game's part on the stand-ins and prints what the plug-in computes.
// Usage: [config folder] [glasses level 1-8] [language English|German] [-savedir <folder>]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SeerSpectacles.Core;
using SeerSpectacles.Gameplay;
using SeerSpectacles.Visual;
using UnityEngine;
using UnityEngine.UI;

namespace SeerSpectacles.Example;

/// <summary>
/// Checks the arguments, runs GameHost's steps in order, then drives the plug-in through key
/// presses, a config change, crafting and unequipping. It prints a section for each and returns 2
/// on bad arguments and 0 otherwise.
/// </summary>
public static class Program
{
    private static void Out(string s) => System.Console.WriteLine(s);

    public static int Main(string[] args)
    {
        var plain = new List<string>();
        // -savedir and the value after it are skipped, so cfg -savedir /tmp 3 leaves cfg and 3. A
        // trailing -savedir just ends the loop.
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "-savedir") i++; // the game's own option, read by the self test
            else plain.Add(args[i]);
        string folder = plain.Count > 0 ? plain[0] : "./config";
        string levelText = plain.Count > 1 ? plain[1] : "8";
        string language = plain.Count > 2 ? plain[2] : "English";
        // The level must parse as an integer from 1 to 8. The language must be exactly English or
        // German, letter case included.
        if (!int.TryParse(levelText, out int level) || level < 1 || level > 8 || (language != "English" && language != "German"))
        {
            System.Console.Error.WriteLine("usage: example [config folder] [glasses level 1-8] [English|German] [-savedir <folder>]");
            return 2;
        }

        GameHost.Content(language);
        GameHost.Load(folder);
        // With SEER_SELFTEST set to anything non-empty, the run stops after Load with no base and
        // no player. It returns 0 whether or not a quit came within 100000 frames.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SEER_SELFTEST")))
        {
            // Like the game at its start screen: frames go on until the self test quits.
            for (int n = 0; n < 100000 && !EngineHost.QuitRequested; n++) EngineHost.Step(0.1f);
            return 0;
        }
        GameHost.Base(level);
        var view = RadiusView.Instance;
        Out($"== radius view (settled after {GameHost.Settle()} frames)");
        PrintStats(view);
        Out($"sight: {view.Sight:0} m");
        Out("standing: " + StandingLine());

        Out("== cycle key " + Cfg.CycleKey.Value);
        // Three plain presses, one with Shift, then one more plain press, each printed with the
        // messages it raised.
        for (int i = 0; i < 3; i++) Press(false);
        Press(true);
        Press(false);
        Out("== extensions");
        foreach (var line in Extensions.Describe()) Out(line);

        Crafting();

        Out("== Level2 set in the config manager");
        // Levels[1] is the Level2 entry. One frame is stepped so the new value takes effect before
        // the recipe is read.
        string saved = Cfg.Levels[1].Value;
        Cfg.Levels[1].Value = "Forge 1 | Iron:3, Bronze:1";
        EngineHost.Step();
        Out("level 2: " + Materials(Recipe(), 2));
        Cfg.Levels[1].Value = saved; // set back, so the next run starts from the file as it was
        Out("== glasses taken off");
        // The pair leaves the trinket slot and one frame is stepped, so the last stats and group
        // count show the view with the glasses off.
        GameHost.Me.UnequipItem(GameHost.Me.m_trinketItem);
        EngineHost.Step();
        PrintStats(view);
        Out($"drawn groups: {view.GroupCount}; standing line: {StandingLine()}");
        UnityEngine.Application.Quit();
        return 0;
    }

    private static void PrintStats(RadiusView view)
    {
        // Rows follow the order of Categories.Index, not the order in which Stats returns them.
        foreach (var (cat, s) in view.Stats().OrderBy(kv => Categories.Index(kv.Key)))
            Out($"{Lang.CategoryName(cat),-18} groups {s.g}, zones {s.z}, stretches {s.p}, vertices {s.v}, drawn in #{DrawnColour(view, cat)}");
    }

    // The colour of the first vertex of the category's first ribbon mesh, as the renderer gets it.
    private static string DrawnColour(RadiusView view, Category cat)
    {
        // Only children of seer_lines named seer_ plus the category plus an underscore are
        // checked. The first with any vertex colour decides; six dashes mean none was found.
        foreach (Transform t in view.transform.Find("seer_lines"))
            if (t.name.StartsWith($"seer_{cat}_") && t.GetComponent<MeshFilter>().sharedMesh.colors is { Length: > 0 } c)
                return ColorUtility.ToHtmlStringRGB(c[0]);
        return "------";
    }

    private static string StandingLine()
    {
        var hud = Hud.instance.m_rootObject.transform.Find("seer_standing_line");
        var text = hud != null && hud.gameObject.activeSelf ? hud.GetComponent<Text>().text : "(hidden)";
        // Tags are stripped, so <b>Ward</b> prints as Ward. A missing or switched-off line prints
        // as (hidden).
        return Regex.Replace(text, "<[^>]+>", "");
    }

    private static void Press(bool shift)
    {
        var hud = MessageHud.instance.m_shown;
        // Counting the shown messages first lets only those raised by this press be printed.
        int before = hud.Count;
        if (shift) ZInput.Press(KeyCode.LeftShift, Cfg.CycleKey.Value);
        else ZInput.Press(Cfg.CycleKey.Value);
        // Enough frames for the view's next scan, which also renews the standing line.
        for (int i = 0; i < 12; i++) EngineHost.Step();
        Out($"{(shift ? "Shift+" : "")}{Cfg.CycleKey.Value}: {string.Join(" / ", hud.Skip(before))} | {StandingLine()}");
    }

    /// <summary>
    /// First throws if no recipe makes RadiusGlasses.
    /// </summary>
    private static Recipe Recipe() =>
        ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "RadiusGlasses");

    /// <summary>
    /// Lists name:amount for every resource needed at that quality, such as Iron:3, and leaves out
    /// zero amounts.
    /// </summary>
    private static string Materials(Recipe recipe, int quality) => string.Join(", ",
        recipe.m_resources.Where(r => r.GetAmount(quality) > 0).Select(r => $"{r.m_resItem.name}:{r.GetAmount(quality)}"));

    /// <summary>
    /// Quality shows only above 1, so a level-2 pair prints with q2 before its stack while a plain
    /// material prints just name and stack.
    /// </summary>
    private static string Carried(Player me) => string.Join(", ",
        me.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab.name}{(i.m_quality > 1 ? " q" + i.m_quality : "")}:{i.m_stack}"));

    private static void Crafting()
    {
        var recipe = Recipe();
        var me = GameHost.Me;
        var gui = InventoryGui.instance;
        Out("== recipe");
        for (int q = 1; q <= 8; q++) Out($"level {q}: {Materials(recipe, q)}");
        foreach (var key in new[] { "bench_a", "forge" })
        {
            var station = GameHost.Placed[key].GetComponent<CraftingStation>();
            me.SetCraftingStation(station);
            // For qualities 1 to 3, prints the station check with the flag true as yes or no, and
            // with it false as listed or not listed.
            var makes = Enumerable.Range(1, 3).Select(q =>
                $"L{q} {(me.RequiredCraftingStation(recipe, q, true) ? "yes" : "no")}/{(me.RequiredCraftingStation(recipe, q, false) ? "listed" : "not listed")}");
            gui.Show(null);
            // A new pair counts as offered when an entry for this recipe carries no item; upgrade
            // entries carry the item they upgrade.
            bool fresh = gui.m_availableRecipes.Any(p => p.Recipe == recipe && p.ItemData == null);
            Out($"{Lang.L(station.m_name)} level {station.GetLevel()}: {string.Join(", ", makes)}; new pair: {(fresh ? "yes" : "no")}");
        }

        Out("== upgrade a level-1 pair");
        var inv = me.GetInventory();
        // Inventory and trinket slot are emptied first. Then a level-1 pair and exactly one set of
        // level-2 materials are added. The forge tries the upgrade first and the workbench second,
        // with whatever is left.
        inv.GetAllItems().Clear();
        me.m_trinketItem = null;
        var pair = inv.AddItem("RadiusGlasses", 1, 1, 0, me.GetPlayerID(), me.GetPlayerName());
        foreach (var r in recipe.m_resources.Where(r => r.GetAmount(2) > 0))
            inv.AddItem(r.m_resItem.name, r.GetAmount(2), 1, 0, 0, "");
        foreach (var key in new[] { "forge", "bench_a" })
        {
            var station = GameHost.Placed[key].GetComponent<CraftingStation>();
            me.SetCraftingStation(station);
            gui.Show(null);
            gui.OnTabUpgradePressed();
            // Selects the upgrade row holding this pair; SetRecipe gets -1 if there is none.
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(p => p.ItemData == pair), false);
            Out($"at {Lang.L(station.m_name)}: before q{pair.m_quality} [{Carried(me)}]; panel station level {gui.m_minStationLevelText.text}, button {(gui.m_craftButton.interactable ? "on" : "off")}");
            // Recipe and item are set directly before DoCrafting, so the craft does not depend on
            // which row the panel selected.
            gui.m_craftRecipe = recipe;
            gui.m_craftUpgradeItem = pair;
            gui.DoCrafting(me);
            Out($"   after q{pair.m_quality} [{Carried(me)}]");
        }
        Out("== tooltip while crafting");
        // The same tooltip twice, first with the crafting flag true and then false, tags stripped
        // as in StandingLine.
        Out(Regex.Replace(ItemDrop.ItemData.GetTooltip(pair, pair.m_quality, true, 0f), "<[^>]+>", ""));
        Out("== tooltip");
        Out(Regex.Replace(ItemDrop.ItemData.GetTooltip(pair, pair.m_quality, false, 0f), "<[^>]+>", ""));
        // The upgraded pair is worn again at the end.
        me.EquipItem(pair);
    }
}
