/*
 * Plays a server against ChatClient over a loopback socket and checks which pushed changes reach
 * listeners. The test connects through Seat's client, writes JSON lines of typed changes, and then
 * reads what Seat heard and how often each event fired. Changes whose sequence number is 0 or not
 * a number are expected to be dropped, and chat_history is expected to arrive in sent order with
 * its unparsable entry left out.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Mivovo.Models;

namespace Mivovo.Tests;

/// <summary>The rules ChatClient applies to what a server sends, whichever server sends it.</summary>
public class ServerRepliesTests
{
    [Fact]
    public async Task Changes_without_a_sequence_number_are_dropped_and_history_keeps_the_order_it_came_in()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var seat = new Seat();
        // The connect is started before the accept so the two can meet. Port 0 let the OS choose
        // the listener's port.
        var connecting = seat.Client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "bob", "device", secure: false);
        using var socket = await listener.AcceptTcpClientAsync();
        listener.Stop();
        await connecting.Within();
        await using var server = new StreamWriter(socket.GetStream()) { AutoFlush = true };
        // Text carries a string as it is and anything else as its own JSON, so an object payload
        // is JSON nested inside the line's JSON.
        string Line(string type, object text, string channel = "general") =>
            JsonSerializer.Serialize(new { Type = type, Channel = channel, Text = text as string ?? JsonSerializer.Serialize(text) });

        var history = new[] { new ChatMessage { Type = "chat", Seq = 7, Text = "later" }, new ChatMessage { Type = "chat", Seq = 3, Text = "earlier" } };
        foreach (var line in new[]
                 {
                     Line("message_edited", new { Seq = 0, Text = "no seq" }),
                     Line("message_reactions", new { Seq = 0 }),
                     Line("message_deleted", "not a number"),
                     Line("message_deleted", "0"),
                     Line("chat_history", history.Select(m => JsonSerializer.Serialize(m)).Append("{broken").ToList()),
                     Line("message_edited", new { Seq = 7, Text = "edited" }),
                     Line("message_deleted", "3"),
                 })
        {
            await server.WriteLineAsync(line);
        }

        Assert.Equal(("general", 3L), await seat.Heard<(string, long)>("message_deleted"));
        Assert.Equal(["later", "earlier"], (await seat.Heard<List<ChatMessage>>("chat_history")).Select(m => m.Text));
        Assert.Equal(7, (await seat.Heard<(string, MessageEditedPayload)>("message_edited")).Item2.Seq);
        // Worked counts: one edit (seq 7), no reactions, and one delete (seq 3). The seq-0 edit,
        // the seq-0 reactions, the non-number delete and the "0" delete add nothing.
        Assert.Equal((1, 0, 1), (seat.Count("message_edited"), seat.Count("message_reactions"), seat.Count("message_deleted")));
    }
}
