/*
 * Covers a hosted server's Trade Hub, events and organisation fleet, plus the account side's
 * forwarding between channels and direct messages. Members are signed up and joined as in the chat
 * tests. Actions go out either through ChatClient or through the account side. Each test then
 * waits for the matching Seat event with a predicate, because earlier events of the same type may
 * already be recorded.
 */
using Mivovo.Models;

namespace Mivovo.Tests;

/// <summary>
/// A hosted server's Org Home modules - the Trade Hub, events, the organisation fleet - and what the
/// account side takes from its servers: forward targets, forwarding into a channel, my trades.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class HostedServerModulesTests
{
    [Fact]
    public async Task A_trade_is_posted_marked_traded_confirmed_and_rated_and_the_sellers_card_is_fetched()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        // The listing goes out as an anonymous object with a long price of 9,500,000 and a
        // quantity of 1.
        await a.Client.SendTradeAsync("trade_post", new { kind = "WTS", title = "Cutlass Black", category = "Ships", price = 9_500_000L, quantity = 1, description = "low hours" });
        Assert.True((await a.Heard<TradeResultPayload>("trade_result")).Ok);
        // Bob waits for a trades list holding one listing. Mine is false because he is not the
        // seller.
        var listing = (await b.Heard<TradesPayload>("trades", t => t.Listings.Count == 1)).Listings[0];
        Assert.Equal(("Cutlass Black", a.Key, alice.Name, false, "open"), (listing.Title, listing.SellerKey, listing.SellerUsername, listing.Mine, listing.Status));
        // The account side's my-trades list shows the same listing for the seller.
        Assert.Equal("Cutlass Black", Assert.Single((await alice.AskAsync(c => c.GetMyTradesAsync(alice.Id))).Items).Title);

        // The seller records the sale to Bob's key. Bob then gets a confirmation to give, and
        // after confirming, a rating to leave.
        await a.Client.SendTradeAsync("trade_sold", new { id = listing.Id, by = b.Key, via = "manual", account = bob.Name });
        var confirm = Assert.Single((await b.Heard<TradesPayload>("trades", t => t.ToConfirm.Count == 1)).ToConfirm);
        await b.Client.SendTradeAsync("trade_confirm", new { trade_id = confirm.TradeId, happened = true });
        var rate = Assert.Single((await b.Heard<TradesPayload>("trades", t => t.ToRate.Count == 1)).ToRate);
        await b.Client.SendTradeAsync("trade_rate", new { trade_id = rate.TradeId, positive = true, note = "smooth" });

        await b.Client.SendTradeAsync("trade_reputation", new { key = a.Key, username = alice.Name });
        // The seller's reputation card lists Bob's note as its most recent rating.
        var card = await b.Heard<RepDetailPayload>("rep_detail");
        Assert.Equal((a.Key, "smooth"), (card.Key, card.Recent[0].Note));
    }

    [Fact]
    public async Task An_event_added_as_the_editor_adds_it_is_answered_and_its_tallies_come_back()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        // Reuses the owner's recorded identity, so only Modules is changed below.
        var identity = await a.Heard<ServerIdentityPayload>("server_identity");
        // As the module editor adds one: no Id, which the service hands out.
        identity.Modules = new ServerModulesInfo { Events = [new ModuleEvent { Name = "Mining op", When = "Saturday" }] };
        await a.Client.UpdateServerIdentityAsync(identity);
        // Bob waits for an identity carrying the one event and reads the Id the service assigned
        // to it.
        var id = (await b.Heard<ServerIdentityPayload>("server_identity", i => i.Modules?.Events.Count == 1)).Modules!.Events[0].Id;
        Assert.NotEmpty(id);

        await b.Client.SetEventRsvpAsync(id, "interested");
        // Passes only when Bob's tallies show his answer on that event. If that never comes, Heard
        // throws after ten seconds.
        await b.Heard<EventTalliesPayload>("event_tallies", t => t.Events?.FirstOrDefault() is { } mine && mine.Id == id && mine.Mine == "interested");
    }

    [Fact]
    public async Task The_organisation_fleet_follows_what_members_save_and_the_owner_sees_each_members_ships()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        // Only the owner connects, because fleets are saved through the account side.
        using var a = await HostedServers.JoinAsync(alice, made.Port);

        Assert.True((await bob.AskAsync(c => c.SetFleetAsync(new() { ["Cutlass Black"] = 2 }))).Success);
        Assert.True((await alice.AskAsync(c => c.SetFleetAsync(new() { ["Cutlass Black"] = 1, ["Ursa"] = 1 }))).Success);
        // Waits for two contributors: bob with 2 Cutlass Black, and alice with one Cutlass Black
        // and one Ursa.
        await a.Heard<OrgFleetPayload>("org_fleet", f => f.Contributors == 2);

        await a.Client.RequestOrgFleetMembersAsync();
        // The per-member list shows Bob with a single ship type, at a count of 2.
        var bobs = (await a.Heard<OrgFleetMembersPayload>("org_fleet_members")).Members.Single(m => m.Name == bob.Name);
        Assert.Equal(("Cutlass Black", 2), (bobs.Ships.Single().Name, bobs.Ships.Single().Count));
    }

    [Fact]
    public async Task A_channel_message_is_forwarded_to_a_friend_and_a_direct_one_into_a_channel_listed_as_a_target()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        // Only Bob connects; Alice acts solely through the account side.
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        await b.Client.SendChatAsync("general", "worth passing on");
        var said = await b.Heard<ChatMessage>("chat");

        // The forward-target list offers the server with its general channel.
        var target = Assert.Single((await alice.AskAsync(c => c.GetForwardTargetsAsync(alice.Id))).Servers);
        Assert.Equal((made.ServerId, true), (target.ServerId, target.Channels.Contains("general")));
        // The source is given as server id, channel and sequence number, and the recipient as
        // Bob's name. The remaining string arguments are left empty.
        Assert.True((await alice.AskAsync(c => c.ForwardMessageAsync(alice.Id, made.ServerId, "general", said.Seq, "", "", "", "", bob.Name))).Success);
        // The forwarded copy shows up in Bob's direct messages with Alice.
        var copy = Assert.Single((await bob.AskAsync(c => c.GetDmMessagesAsync(bob.Id, alice.Name))).Messages);
        Assert.Equal("worth passing on", copy.Text);

        // The reverse direction: the source is the copy in Bob's conversation with Alice, named by
        // its Id, and the target is the server's general channel.
        Assert.True((await bob.AskAsync(c => c.ForwardMessageAsync(bob.Id, "", "", 0, alice.Name, copy.Id, made.ServerId, "general", ""))).Success);
        // Requiring a Seq above the original skips the first message. The forwarded copy is posted
        // under Bob's key.
        var posted = await b.Heard<ChatMessage>("chat", m => m.Seq > said.Seq);
        Assert.Equal(("worth passing on", b.Key), (posted.Text, posted.From));
    }
}
