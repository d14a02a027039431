// STAND-IN for the MIVOVO service: each account's fleet (its servers' organisation fleets are made
// of them) and card back, kept in memory. (GIFs, ads and the developer pages come from services
// that can't be had here: MivovoService answers them.)

using System.Text.RegularExpressions;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class MivovoState
{
    private const int MostShipKinds = 500;

    /// <summary>Replaces the whole fleet: ship name -> how many, the ones at nought left out.</summary>
    public Outcome SetFleet(Account me, Body q)
    {
        var ships = q.As<Dictionary<string, int>>("Ships") ?? new();
        if (ships.Count > MostShipKinds || ships.Any(s => s.Key.Trim().Length is 0 or > 64 || s.Value is < 0 or > 9999))
            return No("That fleet can't be saved: each ship needs a name and 0 to 9999 of it.");
        me.Fleet = ships.Where(s => s.Value > 0).ToDictionary(s => s.Key.Trim(), s => s.Value);
        foreach (var server in ServersOf(me))
        {
            server.FleetChanged();
        }

        return Ok("Fleet saved.");
    }

    /// <summary>A pattern's name, or empty for the plain back.</summary>
    public Outcome SetCardBack(Account me, Body q)
    {
        var name = q.Str("CardBack").Trim().ToLowerInvariant();
        if (name.Length > 0 && !Regex.IsMatch(name, "^[a-z0-9_-]{1,32}$")) return No("That isn't a card back.");
        me.CardBack = name;
        return Ok("");
    }

    /// <summary>The card back of each named commander that has one.</summary>
    public CardBacksPayload CardBacks(Body q) => new()
    {
        CardBacks = (q.As<List<string>>("Usernames") ?? new()).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => ByName(name)).OfType<Account>().Where(a => a.CardBack.Length > 0)
            .ToDictionary(a => a.Username, a => a.CardBack),
    };
}
