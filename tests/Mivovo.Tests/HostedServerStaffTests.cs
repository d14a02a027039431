/*
 * Exercises staff work on a hosted server through ChatClient: channel and role management, a
 * refused action, kicking, handing over ownership, and profile changes. The owner acts, and the
 * other member's Seat confirms the effect. Some recorded events of the same type could already
 * satisfy a predicate. For those waits the test takes Seat.Now first and passes it as since, so
 * only events after the action count.
 */
using Mivovo.Models;

namespace Mivovo.Tests;

/// <summary>
/// The owner's and the staff's work on a hosted server - channels, roles, removing a member,
/// handing the server over - and a refusal reaching the program.
/// </summary>
[Collection(AccountServiceCollection.Name)]
public class HostedServerStaffTests
{
    [Fact]
    public async Task A_channel_created_renamed_made_read_only_and_deleted_reaches_the_members()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        await a.Client.CreateChannelAsync("ops", "text");
        // Bob sees the new channel listed in a fresh server identity.
        await b.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.Contains("ops"));

        await a.Client.RenameChannelAsync("ops", "operations", "text");
        // A rename arrives as an (old, new) pair and also in a new identity, which no longer lists
        // the old name.
        Assert.Equal(("ops", "operations"), await b.Heard<(string, string)>("channel_renamed"));
        var identity = await b.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.Contains("operations"));
        Assert.DoesNotContain("ops", identity.TextChannels);

        // Access set with only Admin in the last list leaves the channel listed as read-only.
        await a.Client.SetChannelAccessAsync("operations", "text", null!, ["Admin"]);
        await b.Heard<ServerIdentityPayload>("server_identity", i => i.ReadOnlyChannels?.Contains("operations") == true);
        // Identities from before ops was created already list only general and random, so the wait
        // starts here.
        var now = b.Now;
        await a.Client.DeleteChannelAsync("operations", "text");
        // After the deletion only the two starting channels remain, in this order.
        await b.Heard<ServerIdentityPayload>("server_identity", i => i.TextChannels.SequenceEqual(["general", "random"]), since: now);
    }

    [Fact]
    public async Task A_saved_role_given_to_a_member_changes_what_it_may_do_and_how_the_roster_shows_it()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        // The role is sent without an Id; the server assigns one.
        await a.Client.SaveRoleAsync(new RoleInfo { Name = "Quartermaster", Color = "#22AA44", Permissions = ["SendMessages", "ManageChannels"] });
        // The role's id is found by name in the roles list the owner receives.
        var role = (await a.Heard<ServerRolesPayload>("server_roles", r => r.Roles.Any(x => x.Name == "Quartermaster"))).Roles.Single(x => x.Name == "Quartermaster");

        await a.Client.SetRoleAsync(bob.Name, role.Id, b.Key);
        // Bob's own membership switches to the role, both by id and by name.
        var own = await b.Heard<OwnMembershipPayload>("you_are", y => y.RoleId == role.Id);
        Assert.Equal("Quartermaster", own.Role);
        // The owner's roster shows Bob under the new role.
        await a.Heard<List<UserRoleInfo>>("roster", r => r.Any(m => m.Key == b.Key && m.Role == "Quartermaster"));

        await a.Client.MoveRoleAsync(role.Id, 0);
        // Position 0 puts the role first in the list.
        await a.Heard<ServerRolesPayload>("server_roles", r => r.Roles[0].Id == role.Id);
        // Earlier "you_are" events carry a different role id and would match at once, so the wait
        // starts here.
        var now = b.Now;
        await a.Client.DeleteRoleAsync(role.Id);
        // Deleting the role takes it off Bob.
        await b.Heard<OwnMembershipPayload>("you_are", y => y.RoleId != role.Id, since: now);
    }

    [Fact]
    public async Task A_refusal_reaches_the_member_as_permission_denied()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        // Bob has been given no role, and his attempt to create a channel is refused. The refusal
        // text contains "Manage Channels".
        await b.Client.CreateChannelAsync("mine", "text");
        Assert.Contains("Manage Channels", await b.Heard<string>("permission_denied"));
    }

    [Fact]
    public async Task A_kicked_member_is_told_and_put_out()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        // A roster from before Bob joined would already lack his key, so only rosters after the
        // kick count.
        var now = a.Now;
        await a.Client.KickMemberAsync(bob.Name, b.Key);
        // The kick notice names the owner who kicked him, and Bob's client then reports a
        // disconnect.
        Assert.Contains(alice.Name, await b.Heard<string>("kicked"));
        await b.Heard<bool>("disconnected");
        await a.Heard<List<UserRoleInfo>>("roster", r => r.All(m => m.Key != b.Key), since: now);
    }

    [Fact]
    public async Task Ownership_handed_over_by_name_makes_the_other_member_owner()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);

        // Handed over by both key and name; Bob's membership then reports the Owner role.
        await a.Client.TransferOwnershipAsync(b.Key, bob.Name);
        await b.Heard<OwnMembershipPayload>("you_are", y => y.RoleId == "Owner");
    }

    [Fact]
    public async Task A_new_name_picture_and_colour_are_passed_on_to_the_others()
    {
        await using var alice = await AccountService.SignUpAsync("alice");
        await using var bob = await AccountService.SignUpAsync("bob");
        var made = await HostedServers.MakeAsync(alice, bob);
        using var a = await HostedServers.JoinAsync(alice, made.Port);
        using var b = await HostedServers.JoinAsync(bob, made.Port);
        // The picture is sent as base64 text and must arrive unchanged.
        var picture = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });

        // The rename comes first, so the later avatar and colour updates arrive under the new
        // name.
        await b.Client.RenameAsync("Bobby");
        await a.Heard<List<UserRoleInfo>>("roster", r => r.Any(m => m.Key == b.Key && m.Username == "Bobby"));
        await b.Client.UpdateAvatarAsync(picture);
        Assert.Equal(("Bobby", picture), await a.Heard<(string, string)>("avatar_update"));
        await b.Client.UpdateNameColorAsync("#123456");
        // The colour update carries the new name and the new colour.
        await a.Heard<(string, string)>("color_update", c => c == ("Bobby", "#123456"));
    }
}
