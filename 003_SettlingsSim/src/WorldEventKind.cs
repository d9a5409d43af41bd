using System.Collections.Immutable;

namespace Settlings.Sim;

/// <summary>
/// The kinds of thing that happened this tick, for everything OUTSIDE the engine to react to.
/// </summary>
public enum WorldEventKind : byte
{
    BuildingPlaced = 0,
    /// <summary>
    /// A packs the site rate, with 0 meaning the building is complete.
    /// </summary>
    BuildingChanged = 1, // growth/completion: Id, Tile, Owner, Faction, A = site rate | 0 = done
    SettlerSpawned = 2, // Id, Owner, Faction, Tile = settle site
    /// <summary>
    /// Count carries the cost ×10, so one decimal place survives as an integer.
    /// </summary>
    Walk = 3, // Id, Owner, Tile = from, Count = cost×10, A = to, B = direction
    Work = 4, // Id, Owner, Tile, A = building kind, Count = work×10
    PickUp = 5, // Id, Owner, Tile, A = resource kind (type.Index), Count = amount
    Drop = 6,
    TreePlanted = 7, // Id, Owner, Tile, A = sapling age, B = tree type
    TreeRemoved = 8, // Tile, B = tree type that was there
    CropPlanted = 9, // Id, Owner, Tile, A = crop stage, B = 1 if deep
    CropRemoved = 10, // Tile; Count = 1 if the tile was TILLED (first crop here)
    MarkerPlaced = 11, // Id, Owner, Faction, Tile, A = building kind, Count = 1 if scholar's
    SettlerAssigned = 12, // Id, Owner, Tile = settlement, A = building kind (0 = Home)
    BuildingRemoved = 13, // Id removed (demolish finished or site cancelled); B = BuildingKind (0 for Site)
    TerritoryChanged = 14,
    RockChanged = 15, // a rock's remaining
    AltitudeChanged = 16, // Id = tile index, Count = new stored altitude
    SettlerHit = 17, // Id = the settler, Count = hits LEFT
    SettlerDied = 18, // Id, Owner, Tile — removed
    /// <summary>
    /// Target coordinates are sent in 1/256 units so fractional positions fit in integer fields.
    /// </summary>
    Shot = 19, // Id = shooter, Pos = from, Count = to-x·256, A = to-y·256, B = 1 when it killed
    BoatLoad = 20, // Id = the settler, Count = the new loading (laden sprites vs empty)
    StrengthChanged = 21,
    BuildingCaptured = 22, // Id = building, Owner = its new owner (bandits included)
    PlayerChanged = 23, // the human's seat
    /// <summary>
    /// A stores the magic type plus one, leaving 0 free.
    /// </summary>
    ManaChanged = 24, // Owner = nation, A-1 = magic type, Count = new mana (0.1 steps)
    SpellCast = 25, // Id = caster, Tile = target, A-1 = magic type
    OrdersChanged = 26, // Id = the settler whose assignment changed
    ScoutSent = 27, // Owner = nation
    EnemySighted = 28, // Owner = seer
    DiplomacyChanged = 29, // A = from, B = to — an attitude crossed the setting (overlay refresh)
    AgreementsChanged = 30, // an agreement kind opened/closed (Count = kind, A = from, B = to)
    TerrainChanged = 31, // a relief tool edited the ground — everything derived refreshes
    WearChanged = 32,
    SectorCrossed = 33,
    TreeFelled = 34,
}
