/*
 * Tests the chat and heart-rate feed parsers directly, without a server. The chat test builds an
 * overlay store in a temporary folder, checks that a channel to join is named only once the chat
 * overlay is enabled, then passes raw IRC lines through Parse and Take and reads what is left from
 * Snapshot. The heart-rate theory hands raw message text to the static parser and compares the
 * beats per minute it returns, or null.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using WeldeRex.Server.Overlays;

namespace WeldeRex.Tests.Server.Overlays;

/// <summary>What the chat and heart-rate overlays make of the messages their sockets receive.</summary>
public class StreamFeedTests
{
    [Fact]
    public void ChatParser_TurnsIrcLinesIntoChatMessages()
    {
        // The temporary folder is deleted in finally, so a failed assertion still removes it.
        var dir = Directory.CreateTempSubdirectory("chat").FullName;
        try
        {
            var store = new OverlayStore(Path.Combine(dir, "overlays.json"));
            var chat = new TwitchChat(store, NullLogger<TwitchChat>.Instance);
            // The channel to join comes from the chat overlay's option, once the overlay is on.
            Assert.Null(store.Patch("chat", JsonNode.Parse("""{"options":{"channel":"https://www.twitch.tv/Pit_Wall"}}""")!.AsObject()));
            // A channel is set but the overlay is still off, so no channel is wanted yet.
            Assert.Null(TwitchChat.Wanted(store.Current));
            Assert.Null(store.Patch("chat", JsonNode.Parse("""{"enabled":true}""")!.AsObject()));
            // Once enabled, the wanted channel is the link's last path segment, lower-cased.
            Assert.Equal("pit_wall", TwitchChat.Wanted(store.Current));
            string[] lines =
            [
                @"@color=#1E90FF;display-name=Ada\sL;id=m1 :ada!ada@ada.tmi.twitch.tv PRIVMSG #pitwall :Box this lap",
                "@color=;display-name=;id=m2 :ben!ben@ben.tmi.twitch.tv PRIVMSG #pitwall :\u0001ACTION waves\u0001",
                "@id=m3 :cleo!cleo@cleo.tmi.twitch.tv PRIVMSG #pitwall :spam",
                ":tmi.twitch.tv 001 justinfan12345 :Welcome, GLHF!",
                "@target-msg-id=m3 :tmi.twitch.tv CLEARMSG #pitwall :spam",
            ];
            // Of the five lines only the two PRIVMSG lines stay: the numeric welcome reply is no
            // message, and the CLEARMSG whose target-msg-id is m3 removes the third message by id.
            // An empty display-name falls back to the nick, an empty color gives a null colour,
            // and the ACTION wrapper is stripped to its text.
            foreach (var line in lines) chat.Take(TwitchChat.Parse(line));

            var messages = chat.Snapshot()["messages"]!.AsArray();
            Assert.Equal([("Ada L", "#1E90FF", "Box this lap"), ("ben", null, "waves")],
                messages.Select(m => ((string?)m!["name"], (string?)m["colour"], (string?)m["text"])));
            // A server PING is answered by a PONG carrying the same argument.
            Assert.Equal("PONG :tmi.twitch.tv", TwitchChat.Answer("PING :tmi.twitch.tv"));

            // CLEARCHAT naming a user removes that user's earlier messages and leaves the other
            // user's.
            chat.Take(TwitchChat.Parse(":tmi.twitch.tv CLEARCHAT #pitwall :ada"));
            Assert.Equal(["ben"], chat.Snapshot()["messages"]!.AsArray().Select(m => (string?)m!["name"]));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// 142 is read back with or without measured_at, while 15, the fractional 72.5, a missing
    /// heart_rate and text that is not JSON all give null.
    /// </summary>
    [Theory]
    [InlineData("""{"measured_at":1,"data":{"heart_rate":142}}""", 142)]
    [InlineData("""{"data":{"heart_rate":15}}""", null)]
    [InlineData("""{"data":{"heart_rate":72.5}}""", null)]
    [InlineData("""{"data":{}}""", null)]
    [InlineData("not json", null)]
    public void HeartRate_ReadsThePulsoidMessage(string json, int? bpm)
    {
        Assert.Equal(bpm, PulsoidHeartRate.Parse(json));
    }
}
