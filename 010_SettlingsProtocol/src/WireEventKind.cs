/*
 * Gives each kind of per-tick event a fixed byte value; the values run without gaps from 0 to 38.
 */
namespace Settlings.Protocol;

/// <summary>
/// A per-tick event the server broadcasts, including the snapshots a late joiner is fed.
/// </summary>
public enum WireEventKind: byte {
    /// <summary>
    /// Zero is the enum's default, so an unset WireEventKind reads as EndOfFrame.
    /// </summary>
    EndOfFrame = 0,
    BuildingPlaced = 1,
    BuildingStock = 2,
    SettlerSpawned = 3,
    Walk = 4,
    Work = 5,
    PickUp = 6,
    Drop = 7,
    TreePlanted = 8,
    TreeRemoved = 9,
    SettlerSnapshot = 10,
    BuildingSnapshot = 11,
    ForgetSettler = 12,
    ForgetBuilding = 13,
    SectorShown = 14,
    SectorHidden = 15,
    SettlerAssigned = 16,
    RockChanged = 17,
    SectorTerritory = 18,
    CropPlanted = 19,
    CropRemoved = 20,
    Marker = 21,
    WorkshopOrders = 22,
    AltitudeChanged = 23,
    SettlerHit = 24,
    SettlerDied = 25,
    Strength = 26,
    BuildingCaptured = 27,
    PlayerStatus = 28,
    Mana = 29,
    SpellCast = 30,
    ScoutReady = 31,
    Diplomacy = 32,
    Agreements = 33,
    TerrainChanged = 34,
    WearChanged = 35,
    Shot = 36,
    BoatLoad = 37,
    /// <summary>
    /// This is the highest value. Every kind has its own number, so a new kind added after this one
    /// would take 39.
    /// </summary>
    EnemySighted = 38,
}
