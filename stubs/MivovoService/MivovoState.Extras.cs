// STAND-IN for the MIVOVO service: each account's fleet (its servers' organisation fleets are made
// of them) and card back, kept in memory, and the sponsor tile's ads: the ad service can't be had
// here, so the service shows every account a couple of house ads of its own, each a blank
// placeholder picture (house_ad.png, beside the program), and counts their views and clicks.
// (GIFs come from a service that can't be had either: MivovoService answers them.)

using System.Text.RegularExpressions;
using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class MivovoState
{
    private const int MostShipKinds = 500;

    private readonly List<AdItem> _ads =
    [
        new() { Id = "house-support", Version = "1", Sponsor = "MIVOVO", Link = "https://www.paypal.com/donate" },
        new() { Id = "house-your-ad", Version = "1", Sponsor = "Your ad here", Link = "https://example.org/" },
    ];

    /// <summary>Ad id → how often it was seen and clicked.</summary>
    private readonly Dictionary<string, (int Views, int Clicks)> _adCounts = new();

    /// <summary>The accounts that see no ads, by id: nobody's, unless a test puts one in.</summary>
    public HashSet<string> AdFree { get; } = new();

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

    public AdsPayload Ads(Account me) => new() { Success = true, AdFree = AdFree.Contains(me.Id), Ads = _ads };

    public AdImagePayload AdImage(Body q) => _ads.Any(a => a.Id == q.Str("AdId"))
        ? new() { Success = true, Base64 = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "house_ad.png"))) }
        : new();

    /// <summary>Counts a view, or a click, of a known ad.</summary>
    public Outcome AdEvent(Body q)
    {
        var id = q.Str("AdId");
        if (_ads.All(a => a.Id != id)) return No("There is no such ad.");
        var (views, clicks) = _adCounts.GetValueOrDefault(id);
        _adCounts[id] = q.Bool("Click") ? (views, clicks + 1) : (views + 1, clicks);
        return Ok("");
    }
}
