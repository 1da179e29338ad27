namespace SeerSpectacles.Core
{
    /// <summary>
    /// What a zone is. The built-ins come first, from 0, in Categories.Builtin's order, then the
    /// kinds of the mods Categories.OfMods lists; all stay below Categories.FirstCustom, and every
    /// value from there up belongs to a custom category that Categories.Named hands out.
    /// </summary>
    public enum Category : byte
    {
        Workshop, Ward, Base, Warmth, Comfort, Turret, Shield, Mistfree, Breeding, Crops,
        Feeding, Settlement, WorkArea, Guard, TownPlace, ArenaRoom, ArenaField, Tether, Hourglass
    }
}
