// STAND-IN for the servers the MIVOVO service hosts: the Trade Hub - listings (WTS/WTB) with a
// picture, a trade marked with a member and confirmed by them, the ratings each side gives the
// other, and the moderators' list of members stopped from trading. Kept in memory per server.

using Mivovo.Models;

namespace Mivovo.StandIns;

public sealed partial class HostedServer
{
    private const int MostListingsEach = 10;
    private static readonly TimeSpan ListedFor = TimeSpan.FromDays(14);
    private static readonly List<string> Categories = ["Ships", "Components", "Commodities", "Vehicles", "Services", "Other"];

    /// <summary>One listing, and the trade it became.</summary>
    private sealed class Trade
    {
        public required string OwnerId { get; init; }
        public required TradeListingPayload Listing { get; set; }
        /// <summary>The other side's member key, once the owner has marked it traded.</summary>
        public string? With { get; set; }
        /// <summary>The other side said it happened: no longer listed, waiting for ratings.</summary>
        public bool Done { get; set; }
        public HashSet<string> Rated { get; } = new();
    }

    private readonly List<Trade> _trades = new();
    /// <summary>Member key → the ratings it was given, oldest first.</summary>
    private readonly Dictionary<string, List<RepRatingPayload>> _ratings = new();
    private readonly HashSet<string> _tradeBlocked = new();

    private bool Moderates(Member member) => Can(member, ManageMessages);

    private (int Up, int Down) Rep(string key) =>
        _ratings.TryGetValue(key, out var all) ? (all.Count(r => r.Up), all.Count(r => !r.Up)) : (0, 0);

    /// <summary>The hub as one member sees it: which listings are theirs, what waits for them.</summary>
    private TradesPayload TradesFor(Member me)
    {
        TradeWaitingPayload Waiting(Trade t, Member? other) => new()
        {
            TradeId = t.Listing.Id,
            ListingTitle = t.Listing.Title,
            Price = t.Listing.Price,
            OtherKey = other?.Key ?? "",
            OtherName = other?.Name ?? "someone",
        };
        Member? Seller(Trade t) => Members.GetValueOrDefault(t.OwnerId);

        var blocked = _tradeBlocked.Contains(me.Key);
        return new TradesPayload
        {
            Listings = _trades.Where(t => !t.Done && t.Listing.ExpiresUtc > DateTime.UtcNow).Select(t =>
            {
                var seller = Seller(t);
                var with = ByKey(t.With);
                var (up, down) = Rep(seller?.Key ?? "");
                var card = System.Text.Json.JsonSerializer.Deserialize<TradeListingPayload>(System.Text.Json.JsonSerializer.Serialize(t.Listing))!;
                (card.SellerKey, card.SellerName, card.SellerUsername) = (seller?.Key ?? "", seller?.Name ?? "", state.ById(t.OwnerId)?.Username ?? "");
                (card.RepUp, card.RepDown, card.Mine) = (up, down, t.OwnerId == me.AccountId);
                (card.Status, card.WithKey, card.WithName) = with is null ? ("open", null, null) : ("pending", with.Key, with.Name);
                return card;
            }).ToList(),
            ToConfirm = _trades.Where(t => !t.Done && t.With == me.Key).Select(t => Waiting(t, Seller(t))).ToList(),
            ToRate = _trades.Where(t => t.Done && !t.Rated.Contains(me.Key) && (t.OwnerId == me.AccountId || t.With == me.Key))
                .Select(t => Waiting(t, t.OwnerId == me.AccountId ? ByKey(t.With) : Seller(t))).ToList(),
            CanPost = Can(me, PostTrades) && !blocked,
            WhyNoPosting = blocked ? "A moderator has stopped you trading here." : !Can(me, PostTrades) ? "Your role can't post trades here." : null,
            CanModerate = Moderates(me),
            BlockedKeys = Moderates(me) ? _tradeBlocked.ToList() : null,
            Categories = Categories,
            MostListingsEach = MostListingsEach,
        };
    }

    private void SendTrades() => ToEach(m => Tell("trades", TradesFor(m)));

    /// <summary>The live listings an account posted here, for My Home.</summary>
    public IEnumerable<MyTradeItem> TradesOf(string accountId) =>
        _trades.Where(t => t.OwnerId == accountId && !t.Done && t.Listing.ExpiresUtc > DateTime.UtcNow)
            .Select(t => new MyTradeItem { Id = t.Listing.Id, ServerId = Id, ServerName = Name, Kind = t.Listing.Kind, Title = t.Listing.Title });

    private void TradeAction(Conn conn, string type, Body q)
    {
        var me = conn.Member!;
        var trade = _trades.FirstOrDefault(t => t.Listing.Id == (q.Str("id") is { Length: > 0 } id ? id : q.Str("trade_id")));
        var mine = trade?.OwnerId == me.AccountId;
        string? outcome;
        switch (type)
        {
            case "trade_post":
                outcome = PostListing(me, trade, q);
                break;
            case "trade_renew" when mine && !trade!.Done:
                trade.Listing.ExpiresUtc = DateTime.UtcNow + ListedFor;
                outcome = "Listed for 14 more days.";
                break;
            case "trade_remove" when trade is not null && (mine || Moderates(me)):
                _trades.Remove(trade);
                outcome = "Taken down.";
                break;
            case "trade_sold" when mine && !trade!.Done:
                // Marked traded with a member, who is asked to confirm it; with nobody, the mark is taken back.
                var buyer = ByKey(q.Str("by"));
                if (q.Str("by").Length > 0 && (buyer is null || buyer == me)) goto default;
                trade.With = buyer?.Key;
                outcome = buyer is null ? "Back on the Trade Hub." : $"{buyer.Name} is asked to confirm it.";
                break;
            case "trade_confirm" when trade is { Done: false } && trade.With == me.Key:
                trade.Done = q.Bool("happened");
                if (!trade.Done) trade.With = null;
                outcome = trade.Done ? "Confirmed - now rate each other." : "Thanks - it's back on the Trade Hub.";
                break;
            case "trade_rate" when trade is { Done: true } && (mine || trade.With == me.Key) && trade.Rated.Add(me.Key):
                var rated = mine ? trade.With! : Members.GetValueOrDefault(trade.OwnerId)?.Key ?? "";
                var note = q.Str("note").Trim();
                (_ratings.TryGetValue(rated, out var kept) ? kept : _ratings[rated] = new()).Add(new RepRatingPayload
                {
                    Up = q.Bool("positive"),
                    From = me.Name,
                    Note = note.Length == 0 ? null : note[..Math.Min(note.Length, 200)],
                    AtUtc = DateTime.UtcNow,
                });
                outcome = "Thanks for rating.";
                break;
            case "trade_block" when Moderates(me) && ByKey(q.Str("key")) is { } them && them.RoleId != OwnerRole:
                if (q.Bool("blocked")) _tradeBlocked.Add(them.Key);
                else _tradeBlocked.Remove(them.Key);
                outcome = q.Bool("blocked") ? $"{them.Name} can't trade here now." : $"{them.Name} can trade here again.";
                break;
            case "trade_reputation" when ByKey(q.Str("key")) is { } them:
                var (up, down) = Rep(them.Key);
                conn.Send(Tell("rep_detail", new RepDetailPayload
                {
                    Key = them.Key,
                    Name = them.Name,
                    Up = up,
                    Down = down,
                    Recent = (_ratings.GetValueOrDefault(them.Key) ?? []).AsEnumerable().Reverse().Take(10).ToList(),
                    Blocked = conn.Account!.Blocked.Contains(them.AccountId),
                }));
                return;
            default:
                outcome = null;
                break;
        }

        var ok = outcome is not null && !outcome.StartsWith('!');
        conn.Send(Tell("trade_result", new TradeResultPayload { Ok = ok, Message = ok ? outcome! : outcome?[1..] ?? "That can't be done with this trade." }));
        if (ok) SendTrades();
    }

    /// <summary>Posts a listing, or changes one of the poster's own; a refusal starts with "!".</summary>
    private string PostListing(Member me, Trade? trade, Body q)
    {
        var title = q.Str("title").Trim();
        var kind = q.Str("kind") == "WTB" ? "WTB" : "WTS";
        var picture = q.As<Dictionary<string, string?>>("picture");
        var full = picture is null ? null : MivovoState.FromBase64(picture.GetValueOrDefault("image") ?? "");
        var preview = picture is null ? null : MivovoState.FromBase64(picture.GetValueOrDefault("preview") ?? "");
        string? problem =
            !Can(me, PostTrades) || _tradeBlocked.Contains(me.Key) ? "You can't post trades here."
            : q.Str("id").Length > 0 && (trade is null || trade.OwnerId != me.AccountId || trade.Done) ? "That listing isn't yours to change."
            : trade is null && _trades.Count(t => t.OwnerId == me.AccountId && !t.Done) >= MostListingsEach ? $"You have {MostListingsEach} listings up already."
            : title.Length is 0 or > 80 ? "A listing's title is 1 to 80 characters."
            : q.Long("price") is < 0 or > 999_999_999_999 ? "That price can't be right."
            : picture is not null && (full is null || MivovoState.PictureKind(full) is null || full.Length > MaxPictureBytes) ? "That picture can't be used."
            : null;
        if (problem is not null) return "!" + problem;

        var listing = trade?.Listing ?? new TradeListingPayload { Id = MivovoState.NewId(), PostedUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow + ListedFor };
        listing.Kind = kind;
        listing.Title = title;
        listing.Category = Categories.Contains(q.Str("category")) ? q.Str("category") : "Other";
        listing.Price = q.Long("price");
        listing.PerUnit = q.Bool("perUnit");
        listing.Quantity = q.LongOrNull("quantity") is > 0 and var quantity ? quantity : null;
        listing.Unit = q.Str("unit").Trim() is { Length: > 0 and <= 16 } unit ? unit : null;
        listing.Quality = q.LongOrNull("quality") is >= 0 and <= 1000 and var quality ? (int)quality : null;
        var about = q.Str("description").Trim();
        listing.Description = about.Length > 2000 ? about[..2000] : about;
        if (full is not null)
        {
            var stored = new StoredPicture(MivovoState.NewId(), full, preview is { Length: > 0 } ? preview : full, MivovoState.PictureKind(full)!);
            _pictures[stored.Id] = stored;
            var (w, h) = Size(full);
            listing.Picture = new PictureInfo { Id = stored.Id, W = w, H = h, Bytes = full.Length, Kind = stored.Kind };
        }
        else if (q.Bool("removePicture"))
        {
            listing.Picture = null;
        }

        if (trade is null) _trades.Add(new Trade { OwnerId = me.AccountId, Listing = listing });
        return trade is null ? "Posted." : "Saved.";
    }
}
