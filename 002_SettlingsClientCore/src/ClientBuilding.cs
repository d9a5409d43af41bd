using System;
using System.Collections.Generic;
using Settlings.Shared.Game;
using Settlings.Shared.Grid;

namespace Settlings.Client.Core;

/// <summary>One building as the wire has shown the render so far.</summary>
public sealed class ClientBuilding
{
    internal ClientBuilding(int id, int player, BuildingType type, HexCoord tile, Faction faction, int turn = 0)
    {
        Turn = turn;
        Id = id;
        Player = player;
        Type = type;
        Tile = tile;
        Faction = faction;
        // Cost is fixed at creation from type and faction; neither can change afterwards.
        Cost = FactionRules.Cost(type, faction);
    }

    /// <summary>
    /// -1 is the default when no target has been set.
    /// </summary>
    public int LevelTarget { get; internal set; } = -1;

    public SettlerKind[] BoatOrders { get; internal set; } = Array.Empty<SettlerKind>();

    public BuildingCost Cost { get; }
    public Faction Faction { get; }

    /// <summary>Every tile the building covers, turned by <see cref="Turn"/>.</summary>
    public IEnumerable<HexCoord> Footprint =>
        BuildingRules.Footprint(Type, Faction, Tile, Turn);
    /// <summary>
    /// Footprint, solid body, drop point and work area are all turned by this value, so it must
    /// match the server's turn.
    /// </summary>
    public int Turn { get; }

    /// <summary>The tiles of this building no man may stand on —
    /// <see cref="BuildingRules.SolidBody"/> asked for this building's type, faction and turn.</summary>
    public List<HexCoord> SolidBody =>
        BuildingRules.SolidBody(Type, Faction, Tile, Turn);
    public int Id { get; }
    public int Player { get; internal set; }
    public BuildingType Type { get; }
    public HexCoord Tile { get; }

    /// <summary>Where goods are dropped off — the faction's door for this building,
    /// turned with it, or the tile itself while it is a site.</summary>
    public HexCoord Drop =>
        IsSite ? Tile : Tile + BuildingData.Drop(Type, Faction).Turned(Turn);

    public BuildingStage Stage { get; internal set; }
    public bool IsSite => Stage == BuildingStage.Site;
    public int Progress { get; internal set; }

    /// <summary>The player asked for this building first.</summary>
    public bool Priority { get; internal set; }

    /// <summary>The building is being torn down.</summary>
    public bool Demolishing { get; internal set; }

    /// <summary>The building cannot work until a tool arrives.</summary>
    public bool WaitingForTool { get; internal set; }

    /// <summary>The player has halted the building.</summary>
    public bool Stopped { get; internal set; }

    /// <summary>The building's expansions.</summary>
    public PostExpansions Expansions { get; internal set; }

    public int Output { get; internal set; }

    /// <summary>How many armed men this building wants.</summary>
    public int GuardsWanted { get; internal set; }

    /// <summary>Where the building's work is centred, where the server names one.</summary>
    public HexCoord? WorkCenter { get; internal set; }

    /// <summary>The centre of this building's work area.</summary>
    public HexCoord WorkAreaCenter =>
        WorkAreas.Center(Type, Faction, Tile, WorkCenter, Turn);
    public (int Armed, int Unarmed) GarrisonTarget { get; internal set; }

    /// <summary>Why a finished building's men are not at work.</summary>
    public WorkProblem Problem { get; internal set; }

    public int RecruitRank { get; internal set; }
    public int BoatProgress { get; internal set; }

    /// <summary>Where the building's expedition is.</summary>
    public ExpeditionPhase Expedition { get; internal set; }

    /// <summary>The building was seen once and is remembered, not currently watched.</summary>
    public bool Remembered { get; internal set; }

    /// <summary>Whether the player's side currently witnesses the building.</summary>
    public bool Witnessed { get; internal set; }

    public float ProgressFraction
    {
        get
        {
            var total = Cost.Total;
            // A building that costs nothing counts as fully built. Example: 3 of 6 progress gives
            // 0.5.
            return total <= 0 ? 1f : (float)Progress / total;
        }
    }

    /// <summary>Goods held as this building's inputs.</summary>
    public int[] Inputs { get; internal set; } = new int[Goods.Count];

    /// <summary>
    /// Goods past the array's end read as zero rather than throwing.
    /// </summary>
    public int Input(Good good) => (int)good < Inputs.Length ? Inputs[(int)good] : 0;
}
