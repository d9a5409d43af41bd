namespace Settlings.Client.Core;

using Settlings.Shared.Game;
using Settlings.Shared.Grid;

/// <summary>
/// Which spells the player can cast, and which priest goes to cast one.
/// </summary>
public static class SpellCasting
{
    /// <summary>Every spell, learnt when it is cast and in the book of the player's faction.</summary>
    public static IReadOnlyList<(Spell Spell, bool Learnt)> Spells(ClientWorld world) =>
        SpellRules.All.Select(spell => (spell, SpellRules.IsCast(spell) && SpellRules.Of(world.Faction).Contains(spell))).ToList();

    /// <summary>The player's idle priest nearest a tile, or none.</summary>
    public static int? NearestIdlePriest(ClientWorld world, HexCoord tile) =>
        world.Settlers.Values
            .Where(s => s.Player == world.PlayerId && s.Kind == SettlerKind.Priest && s.StateAt(world.Tick) == SettlerState.Idle)
            .OrderBy(s => HexCoord.Distance(s.TileAt(world.Map, world.Tick), tile))
            .Select(s => (int?)s.Id)
            .FirstOrDefault();
}
