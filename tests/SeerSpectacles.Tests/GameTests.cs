// The rules under the jobs that live in the loaded plug-in: categories, the recipe chain, the
// radii of other mods and the texts.
using System.Linq;
using SeerSpectacles.Core;
using SeerSpectacles.Example;
using SeerSpectacles.Gameplay;
using SeerSpectacles.Visual;
using UnityEngine;
using Xunit;

namespace SeerSpectacles.Tests;

[Collection("game")]
public class CategoryTests
{
    [Theory]
    [InlineData("work-shop", Category.Workshop)]
    [InlineData("Town place", Category.TownPlace)]
    public void NamedFindsBuiltinsAndModKinds(string name, Category expected)
    {
        // Names match without regard to case, spaces or hyphens; every built-in comes before any
        // custom category in Index order and has a Show switch in the config.
        Assert.Equal(expected, Categories.Named(name));
        Assert.False(Categories.IsCustom(expected));
        Assert.True(Categories.Index(expected) < Categories.Index(Categories.Named("ChestReach")));
        Assert.True(Cfg.Show.ContainsKey(expected));
    }

    [Fact]
    public void CustomKeysAreKeptOnceThenClampedAt255()
    {
        // Registering trims the title, drops the spaces for the key, and drops the '#' and spaces
        // from the colour; a later call that matches the same key returns the same category and
        // keeps the first title and colour.
        var yard = Categories.Named(" Kennel yard ", null, "#ff8800 ");
        Assert.Equal(yard, Categories.Named("kennel-yard", "Other", "000000"));
        var c = Categories.CustomOf(yard);
        Assert.Equal(("Kennelyard", "Kennel yard", "ff8800"), (c.Key, c.Title, c.Hex));
        Assert.Equal("Kennel yard", Lang.CategoryName(yard));
        // A colour that is not hex falls back to the hue made from the key.
        Assert.Equal(Categories.HueFor("Pen"), Categories.DefaultHex(Categories.Named("Pen", null, "nothex")));
        var last = Categories.Named("Pen");
        // Each new name takes the next byte value; the 300 bound keeps the loop finite.
        for (int i = 0; (byte)last < 255 && i < 300; i++)
        {
            var next = Categories.Named("Flood" + i);
            Assert.Equal((byte)last + 1, (int)(byte)next);
            last = next;
        }
        // Once 255 is reached, further names get 255 as well, and that value keeps the key of the
        // first name that took it.
        Assert.Equal((Category)255, Categories.Named("OneMore"));
        Assert.StartsWith("Flood", Categories.Key((Category)255));
    }

    [Theory]
    [InlineData("a", "AA72FF")]   // 624 % 360 = hue 264
    [InlineData("Kennel", "FF9C72")]  // past int overflow: hue 18
    public void HueIsStableFromTheKey(string key, string hex)
    {
        // The exact strings are pinned, so any change to how a key is hashed or how its hue is
        // turned into hex changes the default colour of every custom category.
        Assert.Equal(hex, Categories.HueFor(key));
    }

    [Theory]
    [InlineData("#FF8000", true, 1f, 0.502f, 0f)]
    [InlineData(" 00ff0080 ", true, 0f, 1f, 0f)]
    [InlineData("FF80", false, 1f, 1f, 1f)]
    [InlineData("GG0000", false, 1f, 1f, 1f)]
    [InlineData(null, false, 1f, 1f, 1f)]
    public void HexParsing(string text, bool ok, float r, float g, float b)
    {
        // A leading '#' and outer spaces are allowed, and with eight digits the last pair stays
        // out of r, g and b; 0x80 gives 128 / 255 ≈ 0.502. Every failure leaves white.
        Assert.Equal(ok, Categories.TryParseHex(text, out var rr, out var gg, out var bb));
        Assert.Equal((r, g, b), ((float)System.Math.Round(rr, 3), (float)System.Math.Round(gg, 3), (float)System.Math.Round(bb, 3)));
    }
}

[Collection("game")]
public class RecipeTests
{
    private static Recipe Ours => Recipes.Ours;

    private static string Text(LevelSpec s) =>
        $"{s.Station} {s.StationLevel} | " + string.Join(" ", s.Costs.Select(c => c.Item + ":" + c.Amount));

    [Fact]
    public void AmountOnlyAtItsOwnLevel()
    {
        // Each material carries an amount only at its own level: the three level-2 materials give
        // 0 at levels 1 and 3, so a level's cost is exactly its own list.
        var two = Ours.m_resources.Where(r => r.GetAmount(2) > 0).ToList();
        Assert.Equal("Bronze:2 GreydwarfEye:6 TrollHide:2", string.Join(" ", two.Select(r => r.m_resItem.name + ":" + r.GetAmount(2))));
        Assert.All(two, r => Assert.Equal(0, r.GetAmount(1) + r.GetAmount(3)));
        Assert.Equal(10, Ours.m_resources[0].GetAmount(1));
        // For contrast, an ordinary requirement with a per-level amount still yields a cost at
        // level 3.
        Assert.Equal(6, new Piece.Requirement { m_amount = 2, m_amountPerLevel = 3 }.GetAmount(3));  // not ours: the game's
    }

    [Theory]
    [InlineData("bench_a", 2, true, true)]
    [InlineData("bench_a", 3, true, false)]   // level 3 is the forge's
    [InlineData("bench_b", 2, true, false)]   // no extension: station level 1
    [InlineData("forge", 3, false, true)]     // the level is not asked
    [InlineData("forge", 1, false, true)]     // listed at every station of the chain
    [InlineData("forge", 2, false, false)]
    public void StationPerLevel(string at, int quality, bool checkLevel, bool expected)
    {
        // The station is cleared in finally, so the other tests of the shared game see none.
        GameHost.Me.SetCraftingStation(World.Station(at));
        try { Assert.Equal(expected, GameHost.Me.RequiredCraftingStation(Ours, quality, checkLevel)); }
        finally { GameHost.Me.SetCraftingStation(null); }
    }

    [Theory]
    [InlineData("bench_b", true)]
    [InlineData("forge", false)]
    public void NewPairOnlyAtLevelOnesStation(string at, bool fresh)
    {
        // A brand-new pair (ItemData null) is offered only where level 1 is made, at bench_b, and
        // not at the forge.
        GameHost.Me.SetCraftingStation(World.Station(at));
        try
        {
            InventoryGui.instance.Show(null);
            Assert.Equal(fresh, InventoryGui.instance.m_availableRecipes.Any(p => p.Recipe == Ours && p.ItemData == null));
        }
        finally
        {
            InventoryGui.instance.Hide();
            GameHost.Me.SetCraftingStation(null);
        }
    }

    [Fact]
    public void PanelShowsTheStationLevelOfTheNextLevel()
    {
        var me = GameHost.Me;
        var gui = InventoryGui.instance;
        // The pair is added at quality 2, so the panel shows its level 3, and it is taken out
        // again in finally.
        var pair = me.GetInventory().AddItem("RadiusGlasses", 1, 2, 0, me.GetPlayerID(), "");
        me.SetCraftingStation(World.Station("forge"));
        try
        {
            gui.Show(null);
            gui.OnTabUpgradePressed();
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(p => p.ItemData == pair), false);
            Assert.Equal(("2", false), (gui.m_minStationLevelText.text, gui.m_craftButton.interactable));  // Forge 2 makes level 3
        }
        finally
        {
            me.GetInventory().GetAllItems().Remove(pair);
            gui.Hide();
            me.SetCraftingStation(null);
        }
    }

    [Theory]
    [InlineData(1, "Forge 1 | Iron:3, Bronze:1", "forge 1 | Iron:3 Bronze:1", null)]
    [InlineData(2, "Forge two | Iron:4", "forge 2 | Iron:4 Bloodbag:3 Ooze:4", "Level3 'Forge two | Iron:4': station level 'two'")]
    [InlineData(1, "Workbench 2 | Nothing:1", "piece_workbench 2 | Bronze:2 GreydwarfEye:6 TrollHide:2", "Level2: none of its materials exist")]
    [InlineData(3, "Cauldron 1 | Iron:2", "forge 3 | Silver:4 Crystal:2 WolfPelt:3 FreezeGland:3", "Level4: no crafting station 'piece_cauldron'")]
    public void LevelEntryChangeRebuildsNextFrame(int index, string text, string expected, string warning)
    {
        // Cfg.Levels[index] holds level index + 1, so index 2 warns as Level3. A new text takes
        // effect only on the next step; a rejected text keeps the former spec and amounts and logs
        // a warning, which the captured console output lets the test read.
        var entry = Cfg.Levels[index];
        string before = Text(Recipes.Specs[index]);
        var console = System.Console.Out;
        var log = new System.IO.StringWriter();
        try
        {
            entry.Value = text;
            Assert.Equal(before, Text(Recipes.Specs[index]));
            System.Console.SetOut(log);
            EngineHost.Step();
            System.Console.SetOut(console);
            Assert.Equal(expected, Text(Recipes.Specs[index]));
            // The recipe's amounts for this level must match the spec's materials, in the same
            // order.
            Assert.Equal(expected.Split("| ")[1], string.Join(" ", Ours.m_resources.Where(r => r.GetAmount(index + 1) > 0)
                .Select(r => r.m_resItem.name + ":" + r.GetAmount(index + 1))));
            if (warning != null) Assert.Contains(warning, log.ToString());
        }
        finally
        {
            System.Console.SetOut(console);
            // Restores the default and steps once more, so the recipe is rebuilt for the tests
            // that follow.
            entry.Value = (string)entry.DefaultValue;
            EngineHost.Step();
        }
    }
}

[Collection("game")]
public class ExtensionTests
{
    [Fact]
    public void ConfigRuleReadAndDrawnUnloadedOneWaits()
    {
        // Rule1 is read and drawn under its custom category, while Rule2 gives no description line
        // at all.
        var chest = Categories.Named("ChestReach");
        Assert.True(Categories.IsCustom(chest));
        Assert.Equal(1, RadiusView.Instance.Stats()[chest].z);
        Assert.Equal("Chest reach", Lang.CategoryName(chest));
        var lines = Extensions.Describe().ToList();
        Assert.Contains(lines, l => l.StartsWith("Config Rule1: Container → ChestReach, drawn "));
        Assert.DoesNotContain(lines, l => l.StartsWith("Config Rule2"));
    }

    [Fact]
    public void ConventionBringsTitleAndColour()
    {
        // A category announced by convention brings its own title and colour; its green channel,
        // hex 88, is 136 / 255.
        var beacon = Categories.Named("TestBeacon");
        Assert.Equal(1, RadiusView.Instance.Stats()[beacon].z);
        Assert.Equal("Test beacon", Lang.CategoryName(beacon));
        Assert.Equal(new Color(1f, 0x88 / 255f, 0f, 1f), Cfg.ColourOf(beacon));
        Assert.Contains(Extensions.Describe(), l => l.StartsWith("SeerSpectacles: ConventionProbe → (convention), drawn "));
    }

    [Fact]
    public void RuleOffAfterRepeatedErrors()
    {
        string Rule3() => Extensions.Describe().Single(l => l.StartsWith("Config Rule3: Piece → Broken"));
        Assert.DoesNotContain("(off)", Rule3());
        // Eight scans of 2.1 s each yield enough errors to switch the rule off; Settle runs
        // afterwards so that later tests start from a settled game.
        for (int i = 0; i < 8; i++) EngineHost.Step(2.1f);  // a piece scan every 2 s, one error each
        Assert.Contains("(off)", Rule3());
        GameHost.Settle();
    }
}

[Collection("game")]
public class LangTests
{
    [Theory]
    [InlineData("German", "seer_hud_comfort", "Komfort 4")]
    [InlineData("English", "seer_tt_made", "Level {0} at {1}, level {2}")]  // short of arguments
    public void FilledOrShownUnformatted(string language, string token, string expected)
    {
        // A token given too few arguments for its placeholders comes back as written instead of
        // throwing, and the language is reset in finally for the tests after it.
        Localization.instance.SetLanguage(language);
        try { Assert.Equal(expected, Lang.T(token, 4)); }
        finally { Localization.instance.SetLanguage("English"); }
    }
}
