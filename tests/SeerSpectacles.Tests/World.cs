// The game with the plug-in loaded once for the whole run, through the example's GameHost (the
// game's part). The plug-in keeps static state, so every test that touches it is in this collection.
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using SeerSpectacles.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeerSpectacles.Tests;

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<World> { }

public sealed class World : IDisposable
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "seer-tests-" + Environment.ProcessId);
    public static string CfgFile => Path.Combine(Folder, "zap.radiusglasses.cfg");

    // A mod the plug-in knows, loaded before the plug-in first reads the rules.
    private static AssemblyBuilder _thrallhold;

    public World()
    {
        GameHost.Content("English");
        Directory.CreateDirectory(Folder);
        File.WriteAllText(CfgFile, """
            [3 - Client]
            CycleKey = K
            LineWidth = 9

            [4 - Other mods]
            Rule1 = Assembly=assembly_valheim; Type=Container; List=pieces; Active=m_name == '$piece_chestwood'; Radius=3; Category=ChestReach; Title=Chest reach; Colour=88CCFF
            Rule2 = Assembly=NotLoadedMod; Type=Container; List=pieces; Radius=5
            Rule3 = Type=Piece; List=pieces; Active=m_name == '$piece_chestwood'; Radius=m_name.Substring(99); Category=Broken
            """);
        _thrallhold = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("Thrallhold"), AssemblyBuilderAccess.Run);
        GameHost.Load(Folder);
        GameHost.Base(3);
        // A settlement banner of that mod, named by the mod in its ZDO.
        var banner = new GameObject("TH_banner");
        banner.transform.position = new Vector3(15f, 0f, 15f);
        banner.AddComponent<ZNetView>().GetZDO().Set("th_sname", "Eastholm");
        banner.AddComponent<Piece>().m_name = "$piece_th_banner";
        GameHost.Settle();
    }

    public void Dispose() => Directory.Delete(Folder, true);

    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) EngineHost.Step();
    }

    /// The HUD's standing line as the player reads it, or null while hidden.
    public static string Standing()
    {
        var t = Hud.instance.m_rootObject.transform.Find("seer_standing_line");
        return t != null && t.gameObject.activeSelf ? Plain(t.GetComponent<Text>().text) : null;
    }

    public static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");

    public static CraftingStation Station(string key) => GameHost.Placed[key].GetComponent<CraftingStation>();
}
