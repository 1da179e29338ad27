// The game's part, played on the stand-ins: the content the plug-in looks up, the loader that adds it,
// the world start, a small base and the local player. Only what the game and BepInEx do; the plug-in
// does its own work.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using SeerSpectacles.Dev;
using UnityEngine;

namespace SeerSpectacles.Example;

/// <summary>
/// Builds the game's content, world and a small base in three steps that must run in the order
/// Content, Load, Base. Load fills the ObjectDB from the Items list that Content fills. Base looks
/// its prefabs up in the ZNetScene that Content creates. Base also hands the player a RadiusGlasses
/// item that none of these steps creates itself. Settle then steps frames until the radius view is
/// done, and Program reads the public fields afterwards.
/// </summary>
public static class GameHost
{
    /// <summary>
    /// Parent of every template made by Under. It is switched off at once in Content, so the
    /// templates sit in an inactive branch, while the copies that Place makes get no parent.
    /// </summary>
    public static GameObject PrefabRoot;
    /// <summary>
    /// Every ItemDrop template in creation order, trinket first. Content hands this list to
    /// ZNetScene and Load hands it to ObjectDB.
    /// </summary>
    public static readonly List<GameObject> Items = new();
    /// <summary>
    /// Piece templates plus the boar, which has no Piece component. Only ZNetScene gets this list.
    /// </summary>
    public static readonly List<GameObject> Pieces = new();
    /// <summary>
    /// Placed copies by the key given to Place. A key placed twice keeps the later copy. Program
    /// reads bench_a and forge back from here.
    /// </summary>
    public static readonly Dictionary<string, GameObject> Placed = new();
    public static SeerSpectaclesPlugin Plugin;
    /// <summary>
    /// The local player made in Base; null until Base has run.
    /// </summary>
    public static Player Me;

    // The game's own texts for what the base holds, in both languages.
    private static readonly (string Token, string En, string De)[] Words =
    {
        ("piece_workbench", "Workbench", "Werkbank"), ("piece_forge", "Forge", "Schmiede"),
        ("piece_guardstone", "Ward", "Schutzrune"), ("piece_firepit", "Campfire", "Lagerfeuer"),
        ("piece_bed02", "Bed", "Bett"), ("piece_chair", "Chair", "Stuhl"), ("piece_turret", "Ballista", "Balliste"),
        ("piece_shieldgenerator", "Shield generator", "Schildgenerator"), ("piece_demister", "Wisp torch", "Irrlichtfackel"),
        ("enemy_boar", "Boar", "Wildschwein"), ("prop_carrot", "Carrot", "Karotte"), ("piece_chestwood", "Chest", "Truhe"),
        ("item_trinket_bronzehealth", "Bronze trinket", "Bronze-Schmuck"),
        ("piece_magetable", "Galdr table", "Galdrtisch"), ("piece_blackforge", "Black forge", "Schwarzschmiede"),
    };

    /// Step 1: the game's prefabs, its start screen and the chosen language.
    public static void Content(string language)
    {
        // Made and switched off before any template exists, so each template joins a branch that
        // is already inactive.
        PrefabRoot = new GameObject("prefabs");
        PrefabRoot.SetActive(false);

        // The trinket is the only item with type Trinket; every material below uses None.
        var trinket = NewItem("TrinketBronzeHealth", "$item_trinket_bronzehealth", ItemDrop.ItemData.ItemType.Trinket);
        Child(trinket, "attach").AddComponent<BoxCollider>();
        Child(trinket, "attach_skin");
        // Each material gets the token $item_ plus its lower-cased name, so FlametalNew becomes
        // $item_flametalnew. None of these tokens has a row in Words.
        foreach (var m in new[] { "Wood", "Resin", "LeatherScraps", "DeerHide", "Bronze", "GreydwarfEye", "TrollHide",
                     "Iron", "Bloodbag", "Ooze", "Silver", "Crystal", "WolfPelt", "FreezeGland", "BlackMetal", "LinenThread", "LoxPelt",
                     "Needle", "Carapace", "Mandible", "Eitr", "FlametalNew", "AskHide", "CharredBone", "MorgenSinew",
                     "CelestialFeather", "MooseHide" })
            NewItem(m, "$item_" + m.ToLowerInvariant(), ItemDrop.ItemData.ItemType.None);

        // The workbench's CraftingStation is kept in bench because the extension below links to
        // it.
        var workbench = NewPiece("piece_workbench", "$piece_workbench");
        var bench = workbench.AddComponent<CraftingStation>();
        bench.m_name = "$piece_workbench"; bench.m_rangeBuild = 20f;
        var forge = NewPiece("forge", "$piece_forge").AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge"; forge.m_rangeBuild = 20f;
        // Prefab names and tokens differ here: the black forge template is named blackforge but
        // carries $piece_blackforge.
        foreach (var (prefab, token) in new[] { ("piece_magetable", "$piece_magetable"), ("blackforge", "$piece_blackforge") })
        {
            var station = NewPiece(prefab, token).AddComponent<CraftingStation>();
            station.m_name = token; station.m_rangeBuild = 20f;
        }
        // The extension points at the template workbench's CraftingStation, not at any copy placed
        // in Base.
        var ext = NewPiece("piece_workbench_ext1", "$piece_workbench_ext1").AddComponent<StationExtension>();
        ext.m_craftingStation = bench;
        var ward = NewPiece("guard_stone", "$piece_guardstone").AddComponent<PrivateArea>();
        ward.m_name = "$piece_guardstone"; ward.m_radius = 32f;
        var fire = NewPiece("fire_pit", "$piece_firepit");
        fire.AddComponent<Fireplace>();
        // Two child spheres on the fire: a 3 m heat area and a 10 m player-base area.
        Area(fire, "heat", EffectArea.Type.Heat, 3f);
        Area(fire, "playerbase", EffectArea.Type.PlayerBase, 10f);
        // Bed and chair each give comfort 1, each in its own comfort group.
        Comfort(NewPiece("bed", "$piece_bed02"), Piece.ComfortGroup.Bed);
        Comfort(NewPiece("piece_chair", "$piece_chair"), Piece.ComfortGroup.Chair);
        var ballista = NewPiece("piece_turret", "$piece_turret").AddComponent<Turret>();
        ballista.m_viewDistance = 30f; ballista.m_horizontalAngle = 50f;
        var shield = NewPiece("piece_shieldgenerator", "$piece_shieldgenerator").AddComponent<ShieldGenerator>();
        shield.m_radius = 15f;
        // The dome is an empty child object assigned to the shield.
        shield.m_shieldDome = Child(shield.gameObject, "dome");
        var torch = NewPiece("piece_demister", "$piece_demister");
        // The Demister and the force field it is given sit on the same object. Its reach is the
        // endRange of 8 set on the next line.
        torch.AddComponent<Demister>().m_forceField = torch.AddComponent<ParticleSystemForceField>();
        torch.GetComponent<ParticleSystemForceField>().endRange = 8f;
        var carrot = NewPiece("sapling_carrot", "$prop_carrot").AddComponent<Plant>();
        carrot.m_name = "$prop_carrot"; carrot.m_growRadius = 0.5f;
        // Neither this pole's token nor $piece_workbench_ext1 has a row in Words. Base puts a
        // ConventionProbe on a copy of this pole.
        NewPiece("wood_pole2", "$piece_woodpole");
        NewPiece("piece_chest_wood", "$piece_chestwood").AddComponent<Container>().m_name = "$piece_chestwood";

        // The boar is built by hand rather than through NewPiece, so it has no Piece component. It
        // is still added to Pieces so that Base can place it by the name Boar.
        var boar = Under("Boar");
        boar.AddComponent<ZNetView>();
        boar.AddComponent<Character>().m_name = "$enemy_boar";
        boar.AddComponent<Tameable>();
        boar.AddComponent<Procreation>().m_totalCheckRange = 10f;
        Pieces.Add(boar);

        // The scene the game starts in holds its prefabs.
        var scene = new GameObject("_NetScene");
        // The scene object is inactive while its component is added. In Unity's manner, that
        // component's Awake waits until both prefab lists are in and SetActive(true) runs.
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs.AddRange(Items);
        scene.GetComponent<ZNetScene>().m_prefabs.AddRange(Pieces);
        scene.SetActive(true);

        var loc = Localization.instance;
        // Each pass switches language before adding its texts. So piece_forge is added as Forge
        // while English is set and as Schmiede while German is set. The chosen language is set
        // last.
        foreach (var (lang, de) in new[] { ("English", false), ("German", true) })
        {
            loc.SetLanguage(lang);
            foreach (var w in Words) loc.AddWord(w.Token, de ? w.De : w.En);
        }
        loc.SetLanguage(language);
        new GameObject("_GameMain").AddComponent<FejdStartup>();
    }

    /// Step 2: BepInEx adds the plug-in, the game's prefabs are there, then the world starts.
    public static void Load(string configFolder)
    {
        // Set before the plug-in component exists, so the plug-in sees the given folder from its
        // start.
        Paths.ConfigPath = configFolder;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<SeerSpectaclesPlugin>();
        // Raised only after the plug-in is added, so anything it hooks to this event on start is
        // already in place.
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();

        var main = new GameObject("_GameMain_world");
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNet>();
        main.AddComponent<EnvMan>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<InventoryGui>();
        // Same inactive-then-active pattern as the net scene, so ObjectDB wakes with the item list
        // already filled.
        var db = new GameObject("ObjectDB");
        db.SetActive(false);
        db.AddComponent<ObjectDB>().m_items.AddRange(Items);
        db.SetActive(true);
    }

    /// Step 3: the base, and the player among it wearing a pair of the given level.
    public static void Base(int level)
    {
        // Coordinates are x and z in metres on the ground plane. The player is made at the origin,
        // so bench_c at x 70 stands far from the rest.
        Place("bench_a", "piece_workbench", -10, 0);
        Place("bench_b", "piece_workbench", 12, 0);
        Place("bench_c", "piece_workbench", 70, 0);
        Place("bench_ext", "piece_workbench_ext1", -10, 3);
        Place("forge", "forge", -4, -12);
        var ward = Place("ward", "guard_stone", 6, 8).GetComponent<PrivateArea>();
        ward.SetEnabled(true);
        ward.Setup("Ragnhild");
        Place("fire", "fire_pit", 3, -3);
        Place("bed", "bed", -3, 4);
        Place("chair_1", "piece_chair", -2, 2);
        Place("chair_2", "piece_chair", -1, 3);
        // The ballista is the only piece turned, 90 degrees about the vertical.
        Place("ballista", "piece_turret", 20, 20, 90f);
        var shield = Place("shield", "piece_shieldgenerator", -20, 25);
        // The shield's fuel of 5 goes into its ZNetView's data, not into a component field.
        shield.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 5f);
        Place("torch", "piece_demister", 25, -20);
        // Three tamed boars 3 m apart on x, at -25, -22 and -19, all at z -25.
        for (int i = 0; i < 3; i++)
            Place("boar_" + i, "Boar", -25 + 3 * i, -25).GetComponent<Tameable>().Tame();
        // Four carrot saplings 1 m apart, from x 4 to 7 at z 6, each with the 0.5 grow radius set
        // in Content.
        for (int i = 0; i < 4; i++)
            Place("carrot_" + i, "sapling_carrot", 4 + i, 6);
        Place("probe", "wood_pole2", 30, 10).AddComponent<ConventionProbe>();
        Place("chest", "piece_chest_wood", -6, 10);

        var go = new GameObject("Player");
        // Inactive while ZNetView and Player are added, so the Player wakes with its ZNetView
        // already present.
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Me = go.AddComponent<Player>();
        Me.m_name = "Astrid";
        go.SetActive(true);
        // Made the local player before the pair is added and equipped.
        Player.SetLocal(Me);
        // The third argument is the pair's quality, which is the level that Program has checked
        // lies between 1 and 8. The stack is 1, the variant 0, and the crafter is this player.
        var pair = Me.GetInventory().AddItem("RadiusGlasses", 1, level, 0, Me.GetPlayerID(), Me.GetPlayerName());
        Me.EquipItem(pair);
    }

    /// Steps frames until the view has nothing left to build, at most the given number.
    public static int Settle(int maxFrames = 400)
    {
        int n = 0;
        var view = Visual.RadiusView.Instance;
        // The loop always steps at least once and demands more than two frames even if the view is
        // settled at once, so the smallest result is 3. Otherwise it stops when Settled is true or
        // at maxFrames, and it returns the count either way so the caller can print it.
        do { EngineHost.Step(); n++; } while (n < maxFrames && !(view.Settled && n > 2));
        return n;
    }

    /// <summary>
    /// Copies a ZNetScene prefab onto the ground at (x, 0, z), turned yaw degrees about the
    /// vertical, and files the copy under key in Placed.
    /// </summary>
    public static GameObject Place(string key, string prefab, float x, float z, float yaw = 0f)
    {
        var p = ZNetScene.instance.GetPrefab(prefab);
        var go = Object.Instantiate(p, new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
        Placed[key] = go;
        return go;
    }

    /// <summary>
    /// Under and Child both parent with worldPositionStays false, so the new object keeps a zero
    /// local position and sits at its parent's origin.
    /// </summary>
    private static GameObject Under(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabRoot.transform, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// The token and type go into the ItemDrop's shared item data. Items go into Items, never into
    /// Pieces.
    /// </summary>
    private static GameObject NewItem(string name, string token, ItemDrop.ItemData.ItemType type)
    {
        var go = Under(name);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        Items.Add(go);
        return go;
    }

    /// <summary>
    /// Every piece gets a ZNetView as well as a Piece. Base relies on this when it writes the
    /// shield's fuel.
    /// </summary>
    private static GameObject NewPiece(string name, string token)
    {
        var go = Under(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = token;
        Pieces.Add(go);
        return go;
    }

    /// <summary>
    /// Adds a child sphere whose collider radius is the effect area's reach.
    /// </summary>
    private static void Area(GameObject piece, string name, EffectArea.Type type, float radius)
    {
        var go = Child(piece, name);
        go.AddComponent<SphereCollider>().radius = radius;
        go.AddComponent<EffectArea>().m_type = type;
    }

    /// <summary>
    /// Sets comfort 1 and the group on the Piece component, which NewPiece always adds.
    /// </summary>
    private static void Comfort(GameObject piece, Piece.ComfortGroup group)
    {
        var p = piece.GetComponent<Piece>();
        p.m_comfort = 1;
        p.m_comfortGroup = group;
    }
}
