using System.Net;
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
        server.Start(port, IPAddress.Loopback);
        try
        {
            using var alice = new ChatClient();
            var chat = new TaskCompletionSource<ChatMessage>();
            var joined = new TaskCompletionSource<ChatMessage>();
            alice.MessageReceived += m =>
            {
                if (m.Type == "chat") chat.TrySetResult(m);
                if (m.Type == "join" && m.User == "Bob") joined.TrySetResult(m);
            };
            await alice.ConnectAsync("127.0.0.1", port, "Alice", "device-a");

            await alice.SendChatAsync("general", "hello *there*");
            var heard = await chat.Task.Within();
            Assert.Equal(("general", "Alice", "hello *there*"), (heard.Channel, heard.User, heard.Text));

            using var bob = new ChatClient();
            var history = new TaskCompletionSource<List<ChatMessage>>();
            bob.ChatHistoryReceived += h => history.TrySetResult(h);
            await bob.ConnectAsync("127.0.0.1", port, "Bob", "device-b");

            var earlier = Assert.Single(await history.Task.Within());
            Assert.Equal(("general", "Alice", "hello *there*"), (earlier.Channel, earlier.User, earlier.Text));
            Assert.Equal("Bob joined", (await joined.Task.Within()).Text);
        }
        finally
        {
            server.Stop();
        }
    }
}
