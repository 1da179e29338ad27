namespace SeerSpectacles.Gameplay;

/// The mods whose radii are read without their help: the assembly that shows the mod is
/// loaded, and one rule (see RuleSpec) per kind of radius. The rules read the game's own
/// pieces and creatures, picked by prefab name, and the values the mods keep in their ZDOs,
/// so no type of the mods themselves is needed. Where a mod keeps no radius of its own in a ZDO,
/// the rule gives a fixed one.
internal static class KnownMods
{
    public sealed class Mod
    {
        public string Name;
        public string Assembly;
        public string[] Rules;
    }

    private const string Pieces = "Assembly=assembly_valheim; Type=Piece; List=pieces; ";

    private static string Piece(string prefab) =>
        Pieces + $"Active=Utils::GetPrefabName(gameObject) == '{prefab}'; ";

    // A tied animal's reach: a bronze chain of 10 m plus the animal's body, round the anchor.
    private const string Tied =
        "Assembly=assembly_valheim; Type=Character; List=characters; Active=zdoInt('al_state') == 5; " +
        "Center=zdoVec3('al_anchor'); Group=zdoInt('al_kind'); Radius=10.5; Category=Tether";

    public static readonly Mod[] All =
    [
        new() { Name = "Feeding Troughs", Assembly = "FeedingTroughs", Rules =
        [
            Piece("piece_feedingtrough") + "Radius=10; Category=Feeding",
        ] },
        new() { Name = "Thrallhold", Assembly = "Thrallhold", Rules =
        [
            Piece("TH_banner") + "Radius=40; Label={zdoString('th_sname')}; Category=Settlement",
            Piece("TH_workpost") + "Radius=12; Category=WorkArea",
            Piece("TH_guardpost") + "Radius=15; Category=Guard",
            Piece("TH_locmarker") + "Radius=zdoFloat('th_loc_radius'); Group=zdoInt('th_loc_kind'); Category=TownPlace",
        ] },
        new() { Name = "Holmgang", Assembly = "BattleArena", Rules =
        [
            Piece("ba_banner") + "Radius=zdoFloat('ba_room_radius'); Group=zdoInt('ba_color'); Category=ArenaRoom",
            Piece("ba_desk") + "Radius=20; Category=ArenaField",
            Piece("ba_dome_core") + "Radius=zdoFloat('ba_dome_radius'); Category=Shield",
        ] },
        new() { Name = "Animal Leash", Assembly = "AnimalLeash", Rules = [Tied] },
        new() { Name = "Monster Leash", Assembly = "MonsterLeash", Rules = [Tied] },
        new() { Name = "Hourglass", Assembly = "Hourglass", Rules =
        [
            // A ball round the glass, which stands a metre above the piece's foot.
            Piece("piece_hourglass_wood") +
                "Center=UnityEngine.Vector3::op_Addition(transform.position, UnityEngine.Vector3::up); " +
                "Radius=4; Shape=Ball; Category=Hourglass",
        ] },
    ];
}
