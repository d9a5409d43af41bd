using Settlings.Shared.Game;

namespace Settlings.Client.Core;

// The names players read: the client's words rather than the server's. The server calls a small
// house just "smallHouse" because its protocol humps its words together; players want spaces.
public static class Names
{
    // The player's words, not the server's: its messages say "smallHouse" because protocol names
    // hump their words together.
    public static string Building(BuildingType type) => type switch
    {
        BuildingType.ResidenceSmall => "Small house",
        BuildingType.ResidenceMedium => "Medium house",
        BuildingType.ResidenceLarge => "Large house",
        BuildingType.Fisher => "Fisherman's hut",
        BuildingType.HunterHut => "Hunter's hut",
        _ => Words(type.ToString()),
    };

    // Who a slot makes, whatever currency pays for it.
    public static string Unit(SettlerKind kind) => kind switch
    {
        SettlerKind.CaravanSwordsman => "Caravan swordsman",
        SettlerKind.CaravanArcher => "Caravan archer",
        _ => Words(kind.ToString()),
    };

    /// <summary>
    /// Goods come out in lower case because they are read inside sentences, unlike building and
    /// unit names.
    /// </summary>
    public static string Good(Good good) => good switch
    {
        Shared.Game.Good.IronOre => "iron ore",
        Shared.Game.Good.GoldOre => "gold ore",
        Shared.Game.Good.Iron => "iron",
        Shared.Game.Good.Gold => "gold",
        Shared.Game.Good.MaresMilk => "mare's milk",
        // Everything else is its humps simply spaced, in lower case ("sunflower oil").
        _ => Words(good.ToString()).ToLowerInvariant(),
    };

    // "IronOre" => "Iron ore": presentation for a protocol name the UI couldn't be bothered to
    // translate.
    public static string Words(string name)
    {
        // Only a capital after the first letter starts a new word, so "IronOre" becomes "Iron ore"
        // and a leading capital is kept as it is.
        var words = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            // Every run of capitals splits per letter: a name with an acronym in it comes out
            // spaced letter by letter.
            if (char.IsUpper(c) && words.Length > 0) words.Append(' ').Append(char.ToLowerInvariant(c));
            else words.Append(c);
        }
        // An empty name gives an empty string; nothing is trimmed or checked.
        return words.ToString();
    }
}
