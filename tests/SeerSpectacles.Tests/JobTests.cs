// One test per job of the plug-in, played on the loaded game the way its users run it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using SeerSpectacles.Core;
using SeerSpectacles.Dev;
using SeerSpectacles.Example;
using SeerSpectacles.Gameplay;
using SeerSpectacles.Visual;
using UnityEngine;
using Xunit;

namespace SeerSpectacles.Tests;

[Collection("game")]
public class JobTests
{
    /// <summary>
    /// Found in the game's own recipe list rather than through the plug-in, so this checks what was
    /// actually registered.
    /// </summary>
    private static Recipe Ours => ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == "RadiusGlasses");

    [Fact]
    public void Job1_LoadSetsUpEveryPart()
    {
        Assert.Same(GameHost.Plugin, SeerSpectaclesPlugin.Instance);
        Assert.Same(GameHost.Plugin.gameObject, RadiusView.Instance.gameObject);
        Assert.Equal("Radius glasses", Localization.instance.Localize("$seer_item_spectacles"));
        Assert.NotNull(Ours);
        // Methods patched under the plug-in's GUID, found through Harmony's owner records; exactly
        // seven are expected.
        var ours = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(SeerSpectaclesPlugin.PluginGuid));
        Assert.Equal(7, ours.Count());
        // A normal load must not start the self test.
        Assert.False(SelfTest.Active);
    }

    [Fact]
    public void Job2_ConfigFileReadBackClampedAndGrown()
    {
        Assert.Equal(KeyCode.K, Cfg.CycleKey.Value);
        Assert.Equal(0.6f, Cfg.LineWidth.Value);
        // The written file must hold every key, including the last level and the last rule, and
        // keep its sections in order, with ShowWorkshop under the Categories heading and the
        // ChestReach colour under Other mods.
        string text = File.ReadAllText(World.CfgFile);
        foreach (var key in new[] { "Level8 =", "SightPerLevel =", "ShowCrops =", "ColourWorkshop =", "ShowStandingLine =",
                     "CurtainHeight =", "InnerGlow =", "Brightness =", "CropRange =", "ReadOtherMods =", "SeerRadiusConvention =", "Rule10 =" })
            Assert.Contains(key, text);
        int other = text.IndexOf("[4 - Other mods]", StringComparison.Ordinal);
        Assert.True(text.IndexOf("[2 - Categories]", StringComparison.Ordinal) < text.IndexOf("ShowWorkshop", StringComparison.Ordinal));
        Assert.True(other < text.IndexOf("ColourChestReach = 88CCFF", StringComparison.Ordinal));
    }

    [Fact]
    public void Job3_GlassesItemClonedAndRegistered()
    {
        var prefab = ObjectDB.instance.GetItemPrefab("RadiusGlasses");
        Assert.Same(prefab, ZNetScene.instance.GetPrefab("RadiusGlasses"));
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("$seer_item_spectacles", 8, ItemDrop.ItemData.ItemType.Trinket), (shared.m_name, shared.m_maxQuality, shared.m_itemType));
        Assert.Single(shared.m_icons);
        // The dropped item collides only through the box on the attach child, which is on the item
        // layer; passing true to GetComponentsInChildren also counts inactive children, so the
        // hidden worn model may carry no collider.
        var attach = prefab.transform.Find("attach");
        Assert.Equal(LayerMask.NameToLayer("item"), attach.gameObject.layer);
        Assert.Same(attach.GetComponent<BoxCollider>(), Assert.Single(prefab.GetComponentsInChildren<Collider>(true)));
        Assert.Null(prefab.transform.Find("attach_skin"));
        // The model worn on the head is present on the prefab but inactive.
        var worn = prefab.transform.Find("attach_Helmet_attach");
        Assert.False(worn.gameObject.activeSelf);
        Assert.True(worn.childCount > 0);
    }

    [Fact]
    public void Job4_UpgradeOnlyAtItsOwnStation()
    {
        var me = GameHost.Me;
        var gui = InventoryGui.instance;
        var inv = me.GetInventory();
        var pair = inv.AddItem("RadiusGlasses", 1, 1, 0, me.GetPlayerID(), "");
        // Adds the level-2 materials, Bronze 2, GreydwarfEye 6 and TrollHide 2, ten items in all.
        foreach (var c in Recipes.Specs[1].Costs) inv.AddItem(c.Item, c.Amount, 1, 0, 0, "");
        // Counts by the game's item names, $item_ followed by the lower-case prefab name.
        int Carried() => Recipes.Specs[1].Costs.Sum(c => inv.CountItems("$item_" + c.Item.ToLowerInvariant()));
        string Craft(string at)
        {
            me.SetCraftingStation(World.Station(at));
            gui.Show(null);
            gui.OnTabUpgradePressed();
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(p => p.ItemData == pair), false);
            // The panel is read before crafting; DoCrafting then runs with the recipe and item set
            // directly, as if the button had been pressed whatever its state.
            string panel = gui.m_minStationLevelText.text + (gui.m_craftButton.interactable ? " on" : " off");
            gui.m_craftRecipe = Ours;
            gui.m_craftUpgradeItem = pair;
            gui.DoCrafting(me);
            return panel + " q" + pair.m_quality;
        }
        try
        {
            // At the forge the panel asks for station level 2 with the button off, and the craft
            // does nothing, so quality stays 1 and all ten materials remain; at bench_a the
            // upgrade goes through and uses them all.
            Assert.Equal(("2 off q1", 10), (Craft("forge"), Carried()));
            Assert.Equal(("2 on q2", 0), (Craft("bench_a"), Carried()));
        }
        finally
        {
            inv.GetAllItems().Remove(pair);
            gui.Hide();
            me.SetCraftingStation(null);
        }
    }

    [Fact]
    public void Job5_TooltipTellsSightAndWhere()
    {
        // The worn pair is at quality 3 in the shared game, so its sight is the third default, 75
        // m.
        var pair = GameHost.Me.m_trinketItem;
        GameHost.Me.SetCraftingStation(World.Station("bench_a"));
        try
        {
            string tip = World.Plain(ItemDrop.ItemData.GetTooltip(pair, 3, false, 0f));
            Assert.Contains("Sight: 75 m\nLevels: 50 · 60 · 75 · 90 · 105 · 120 · 140 · 160 m\nNext: 90 m at Forge, level 3\n[K] one category", tip);
            string crafting = World.Plain(ItemDrop.ItemData.GetTooltip(pair, 3, true, 0f));
            // With crafting set, the tip names the station and level that make quality 3 and says
            // it is not the one in use.
            Assert.Contains("Level 3 at Forge, level 2\nThis level is made at Forge (level 2), not here.", crafting);
        }
        finally { GameHost.Me.SetCraftingStation(null); }
    }

    [Fact]
    public void Job6_RadiusViewDrawsEveryKindWhileWorn()
    {
        var view = RadiusView.Instance;
        var stats = view.Stats();
        foreach (var c in Categories.Builtin)
            Assert.True(stats.TryGetValue(c, out var s) && s.p > 0 && s.v > 0, c + " not drawn");
        Assert.Equal(2, stats[Category.Workshop].g);  // workbenches and forge
        Assert.Equal((1, 3, 4), (stats[Category.Breeding].g, stats[Category.Breeding].z, stats[Category.Breeding].p));
        Assert.Equal(75f, view.Sight);
        var lines = view.transform.Find("seer_lines").gameObject;
        // With time stopped the lines are hidden, and with time running they come back, each
        // checked after one step.
        Time.timeScale = 0f;
        EngineHost.Step();
        bool whilePaused = lines.activeSelf;
        Time.timeScale = 1f;
        EngineHost.Step();
        Assert.Equal((false, true), (whilePaused, lines.activeSelf));
        var me = GameHost.Me;
        var pair = me.m_trinketItem;
        try
        {
            // Taking the glasses off clears every group and the standing line; wearing them at
            // quality 8 gives the last sight entry, 160 m.
            me.UnequipItem(pair);
            EngineHost.Step();
            Assert.Equal(0, view.GroupCount);
            Assert.Null(World.Standing());
            pair.m_quality = 8;
            me.EquipItem(pair);
            EngineHost.Step();
            Assert.Equal(160f, view.Sight);  // sight grows with the level
        }
        finally
        {
            // Puts the pair back at quality 3 and worn so later tests see the same game; the equal
            // count afterwards shows that every kind is drawn again.
            pair.m_quality = 3;
            me.EquipItem(pair);
            GameHost.Settle();
        }
        Assert.Equal(stats.Count, view.Stats().Count);
    }

    [Fact]
    public void Job7_CycleKeyStepsThroughPresentKinds()
    {
        var view = RadiusView.Instance;
        var shown = MessageHud.instance.m_shown;
        // One message for each present category in Index order, then all radii as the last step of
        // the cycle.
        var expect = view.Stats().Keys.OrderBy(Categories.Index).Select(Lang.CategoryName).Append("all radii")
            .Select(n => "Radius glasses: " + n).ToList();
        Assert.True(expect.Count > 10);
        int before = shown.Count;
        var lines = view.transform.Find("seer_lines");
        for (int i = 0; i < expect.Count; i++)
        {
            ZInput.Press(Cfg.CycleKey.Value);
            EngineHost.Step();
            // After the first press only the Workshop lines are active.
            if (i == 0)
                for (int k = 0; k < lines.childCount; k++)
                    Assert.Equal(lines.GetChild(k).name.StartsWith("seer_Workshop_"), lines.GetChild(k).gameObject.activeSelf);
        }
        Assert.Equal(expect, shown.Skip(before));
        // The full cycle ends in mode −1, the all-radii step.
        Assert.Equal(-1, view.Mode);
        // Shift with the key hides the whole line set, and the key alone brings it back, each with
        // its own message.
        ZInput.Press(KeyCode.LeftShift, Cfg.CycleKey.Value);
        EngineHost.Step();
        Assert.False(lines.gameObject.activeSelf);
        ZInput.Press(Cfg.CycleKey.Value);
        EngineHost.Step();
        Assert.True(lines.gameObject.activeSelf);
        Assert.Equal(new[] { "Radius glasses: lines put away", "Radius glasses: lines back" }, shown.Skip(before + expect.Count));
    }

    [Fact]
    public void Job8_StandingLineNamesWhatCoversThePlayer()
    {
        World.Frames(12);
        Assert.Equal("Here: ● Workshop (Workbench, Forge)  ·  ● Ward (no access)  ·  ● Base, no spawns  ·  ● Comfort 3  ·  ● Settlement (Eastholm)",
            World.Standing());
        // Turning ShowHud off removes the line within the frames run, and turning it back on in
        // finally restores it, which is checked at the end.
        Cfg.ShowHud.Value = false;
        try
        {
            World.Frames(12);
            Assert.Null(World.Standing());
        }
        finally { Cfg.ShowHud.Value = true; }
        World.Frames(12);
        Assert.NotNull(World.Standing());
    }

    [Fact]
    public void Job9_KnownModsRadiiWhenLoaded()
    {
        // Thrallhold is present and FeedingTroughs absent; the Settlement category comes from
        // Thrallhold's rules, which give four description lines.
        Assert.True(Extensions.Present("Thrallhold"));
        Assert.False(Extensions.Present("FeedingTroughs"));
        Assert.Equal((1, 1), (RadiusView.Instance.Stats()[Category.Settlement].g, RadiusView.Instance.Stats()[Category.Settlement].z));
        Assert.True(Cfg.Show.ContainsKey(Category.Settlement));
        var lines = Extensions.Describe().ToList();
        Assert.Contains(lines, l => l.StartsWith("Thrallhold: Piece → Settlement, drawn "));
        Assert.Equal(4, lines.Count(l => l.StartsWith("Thrallhold: ")));
    }

    [Fact]
    public void Job10_TextsFollowTheGamesLanguage()
    {
        var pair = GameHost.Me.m_trinketItem;
        // The language is switched back in finally, so the tests after this one read English.
        Localization.instance.SetLanguage("German");
        try
        {
            string tip = World.Plain(ItemDrop.ItemData.GetTooltip(pair, 3, false, 0f));
            Assert.StartsWith("Radiusbrille\nZwei geschliffene Linsen", tip);
            Assert.Contains("Sichtweite: 75 m\nStufen: 50 · 60", tip);
            Assert.Contains("Nächste: 90 m an: Schmiede, Stufe 3\n[K] eine Art nach der anderen · Umschalt+[K] Linien weg", tip);
        }
        finally { Localization.instance.SetLanguage("English"); }
    }
}

// The self test reads the process's command line, so it runs in the example started as a child.
public class SelfTestJob
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Job11_SelfTestNeedsSavedirThenReports(bool savedir)
    {
        // A fresh scratch folder for each case, deleted at the end whatever the outcome.
        string tmp = Path.Combine(Path.GetTempPath(), "seer-selftest-" + Guid.NewGuid().ToString("N"));
        // Runs the example in a child dotnet process, taking the host from DOTNET_HOST_PATH or
        // else dotnet from the path; the arguments are the example's dll and a config path, plus
        // -savedir when asked, and SEER_SELFTEST names the output folder.
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "SeerSpectacles.Example.dll"), Path.Combine(tmp, "cfg") })
            psi.ArgumentList.Add(a);
        if (savedir) { psi.ArgumentList.Add("-savedir"); psi.ArgumentList.Add(tmp); }
        psi.Environment["SEER_SELFTEST"] = Path.Combine(tmp, "out");
        try
        {
            using var p = Process.Start(psi);
            // Standard error is read in the background while standard output is read to the end,
            // so neither pipe can fill up and stall the child.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            // The child exits with 0 in both cases; without -savedir it prints a refusal and
            // writes no report.
            Assert.Equal(0, p.ExitCode);
            string report = Path.Combine(tmp, "out", "report.txt");
            // The report's last line holds the overall result.
            if (savedir)
                Assert.StartsWith("RESULT pass ", File.ReadAllLines(report).Last());
            else
            {
                Assert.Contains("Self test needs -savedir <scratch folder>; not starting it.", output + err.Result);
                Assert.False(File.Exists(report));
            }
        }
        finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
    }
}
