/*
 * Runs the program's own server in-process on loopback and drives it through ChatClient and bare
 * UDP sockets. Each test starts EmbeddedServerHost on a fresh port, and a finally block stops it
 * even when an assertion fails. The chat test checks that a line comes back to its sender and is
 * replayed as history to a later joiner. The voice test builds relay frames by hand and checks who
 * receives them. The last test checks that an unreadable saved-state file makes Start fail.
 */
using System.Net;
using System.Net.Sockets;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo.Tests;

/// <summary>
/// The self-hosted server path: ChatClient on a plain connection to the program's own
/// EmbeddedServerHost, as ConnectToHostAsync does for a server on this computer.
/// </summary>
public class ChatThroughEmbeddedServerTests
{
    [Fact]
    public async Task A_chat_line_reaches_the_channel_and_the_next_joiner_gets_it_as_history()
    {
        var port = TestSetup.FreePortPair();
        var server = new EmbeddedServerHost();
        // The server is started on the chat port; the voice test below sends its relay frames to
        // port + 1.
        server.Start(port, IPAddress.Loopback);
        try
        {
            using var alice = new ChatClient();
            var chat = new TaskCompletionSource<ChatMessage>();
            var joined = new TaskCompletionSource<ChatMessage>();
            // Handlers are attached before ConnectAsync so nothing raised while connecting is
            // missed. The join check accepts only Bob, so any other join notice cannot complete
            // it.
            alice.MessageReceived += m =>
            {
                if (m.Type == "chat") chat.TrySetResult(m);
                if (m.Type == "join" && m.User == "Bob") joined.TrySetResult(m);
            };
            await alice.ConnectAsync("127.0.0.1", port, "Alice", "device-a");

            // The asterisks must come back unchanged, so the text is relayed exactly as sent.
            await alice.SendChatAsync("general", "hello *there*");
            var heard = await chat.Task.Within();
            Assert.Equal(("general", "Alice", "hello *there*"), (heard.Channel, heard.User, heard.Text));

            using var bob = new ChatClient();
            var history = new TaskCompletionSource<List<ChatMessage>>();
            // Subscribed before connecting, so history delivered as Bob joins is not missed.
            bob.ChatHistoryReceived += h => history.TrySetResult(h);
            await bob.ConnectAsync("127.0.0.1", port, "Bob", "device-b");

            // History holds exactly one entry, the line Alice sent before Bob connected.
            var earlier = Assert.Single(await history.Task.Within());
            Assert.Equal(("general", "Alice", "hello *there*"), (earlier.Channel, earlier.User, earlier.Text));
            // Alice, who is already connected, is told of Bob's arrival with this exact text.
            Assert.Equal("Bob joined", (await joined.Task.Within()).Text);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public async Task Voice_is_relayed_between_members_of_the_channel_and_not_to_a_sender_that_never_joined()
    {
        var port = TestSetup.FreePortPair();
        var server = new EmbeddedServerHost();
        server.Start(port, IPAddress.Loopback);
        try
        {
            using var alice = new ChatClient();
            using var bob = new ChatClient();
            var seated = new TaskCompletionSource<bool>();
            // Completes only when General lists two people, so both members are seated before any
            // UDP is sent.
            alice.VoiceStateReceived += s => { if (s.GetValueOrDefault("General")?.Count == 2) seated.TrySetResult(true); };
            await alice.ConnectAsync("127.0.0.1", port, "Alice", "device-a");
            await bob.ConnectAsync("127.0.0.1", port, "Bob", "device-b");
            await alice.JoinVoiceChannelAsync("General");
            await bob.JoinVoiceChannelAsync("General");
            await seated.Task.Within();

            // What AudioClient sends: [channel][user][seq][length][audio].
            var relay = new IPEndPoint(IPAddress.Loopback, port + 1);
            // Writes the channel and user as BinaryWriter's length-prefixed strings, then a uint
            // sequence of 1, an int length, and that many zero bytes. Frame("Alice", 3) therefore
            // ends in three zero bytes.
            static byte[] Frame(string user, int length)
            {
                using var frame = new MemoryStream();
                using (var writer = new BinaryWriter(frame))
                {
                    writer.Write("General");
                    writer.Write(user);
                    writer.Write(1u);
                    writer.Write(length);
                    writer.Write(new byte[length]);
                }
                return frame.ToArray();
            }
            using var outsider = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var bobUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var aliceUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Carol's frame comes from a user who never joined voice. Bob's empty frame gives the
            // relay the address of Bob's socket, which it needs before it can forward anything to
            // him.
            await outsider.SendAsync(Frame("Carol", 0), relay);
            await bobUdp.SendAsync(Frame("Bob", 0), relay);
            // The pause lets the relay handle both earlier frames before Alice's frame arrives.
            await Task.Delay(200);
            await aliceUdp.SendAsync(Frame("Alice", 3), relay);

            var heard = await bobUdp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // The relayed datagram must match, byte for byte, the frame Alice sent.
            Assert.Equal(Frame("Alice", 3), heard.Buffer);
            await Task.Delay(200);
            // After another pause nothing is waiting on Carol's socket, so the frame was not
            // relayed to the non-member.
            Assert.Equal(0, outsider.Available);
        }
        finally
        {
            server.Stop();
        }
    }

    [Fact]
    public void A_saved_state_that_cannot_be_read_stops_the_start_and_stays_as_it_was()
    {
        var port = TestSetup.FreePortPair();
        var file = AppFolders.InRoaming("server_state_" + port + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The text stops partway through an object, so it cannot be parsed as JSON.
        File.WriteAllText(file, "{ \"Roles\": { \"device-a\": ");

        var server = new EmbeddedServerHost();
        // Start must throw rather than start with empty state. Afterwards the host is not running
        // and the file's text is untouched.
        Assert.Throws<InvalidDataException>(() => server.Start(port, IPAddress.Loopback));
        Assert.False(server.IsRunning);
        Assert.Equal("{ \"Roles\": { \"device-a\": ", File.ReadAllText(file));
    }
}
