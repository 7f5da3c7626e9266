/*
 * Exercises the Twitch-chat login flow end to end: each test starts a local chat and game server,
 * drives the UI with Run command strings, makes the server speak chat lines with Server.Execute,
 * and checks panels, toasts and both logs. OpenCode and Verify hold the two steps most tests
 * share: joining a channel until the code panel appears, and then having a viewer say the code so
 * that the panel closes. Until waits in game time, up to an optional number of seconds, so
 * intervals such as the 20-second code timer or the relay fallback are measured with Time.time
 * around it.
 */
using System.Collections.Generic;
using System.Linq;
using DUCK.Crypto;
using MLAPI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ChatTests : SceneFixture
{
    /// <summary>
    /// Waits for the code panel and then reads the code from the controller's private field code;
    /// callers later say it in chat or pass it to the server's address command.
    /// </summary>
    string OpenCode()
    {
        StartServer();
        Run("type ChannelIpInput streamer", "click ConnectButton");
        Assert.True(Until(() => Find("CodePanel") != null));
        return Field<string>(Controller, "code");
    }

    /// <summary>
    /// Alice says the code in chat. The panel closing is the sign that the code was accepted, so
    /// callers are in the verified state afterwards.
    /// </summary>
    void Verify(string code)
    {
        Server.Execute("say alice " + code);
        Assert.True(Until(() => Find("CodePanel") == null));
    }

    /// <summary>
    /// Toasts are matched by GameObject name, so part must occur in the name of a child of Toaster.
    /// </summary>
    static bool Toasted(string part)
    {
        return Find("Toaster").transform.Cast<Transform>().Any(t => t.name.Contains(part));
    }

    static Text Label(string name)
    {
        return Find(name).GetComponent<Text>();
    }

    [Fact]
    public void ChatJoinOpensCodePanelWhoseTimerRunsOutOrIsCancelledToLogin()
    {
        string code = OpenCode();
        // Codes are exactly five capital letters.
        Assert.Matches("^[A-Z]{5}$", code);
        Assert.True(Log.Has("Try to connect to 127.0.0.1 6667"));
        Assert.True(Toasted("Successfully connected to Twitch chat of streamer"));
        Assert.Null(Find("LoginPanel"));
        Assert.Equal(code, Label("CodeText").text);
        Assert.Equal(code, Label("CodeTextShadow").text);
        Text timer = Label("CodeTimer");
        // Text, font size and colour are compared together: 20 at size 33 in black, then 9.5
        // seconds later 11 at size 38.
        Assert.Equal(("20", 33, Color.black), (timer.text, timer.fontSize, timer.color));
        Host.Wait(9.5f);
        Assert.Equal(("11", 38, Color.black), (timer.text, timer.fontSize, timer.color));
        Host.Wait(5);
        Assert.Equal(("6", 41), (timer.text, timer.fontSize));
        // Near the end the timer is pure red: red is 0.45 to two decimals, and green and blue are
        // both zero.
        Assert.Equal(0.45f, timer.color.r, 2);
        Assert.Equal(0f, timer.color.g + timer.color.b);
        Assert.True(Until(() => Find("LoginPanel") != null, 6));
        Assert.Null(Find("CodePanel"));
        Assert.True(Until(() => ServerLog.Has("chat: a client left")));

        Run("click ConnectButton");
        Assert.True(Until(() => Find("CodePanel") != null));
        Run("click CancelButton");
        Assert.NotNull(Find("LoginPanel"));
        Assert.Null(Find("CodePanel"));
        // Split gives one piece more than there are matches, so 3 pieces means two departures: one
        // from the timeout above and one from Cancel.
        Assert.True(Until(() => ServerLog.ToString().Split("a client left").Length == 3));
    }

    [Fact]
    public void CopyCodePutsTheCodeOnTheClipboard()
    {
        string code = OpenCode();
        Run("click CopyCodeButton");
        Assert.Equal(code, GUIUtility.systemCopyBuffer);
        Assert.True(Toasted("Copied Code\n" + code));
    }

    [Fact]
    public void ViewerSayingTheCodeIsVerifiedInChat()
    {
        string code = OpenCode();
        // A six-letter word can never match the five-letter code. Waiting for it in the log first
        // proves that the panel is still open after the message arrived.
        Server.Execute("say bob ABCDEF");
        Assert.True(Until(() => Log.Has(":ABCDEF")));
        Assert.NotNull(Find("CodePanel"));
        Verify(code);
        Assert.True(Toasted("Successfully verified code. You will try to connect as alice."));
        Assert.True(Until(() => ServerLog.Has("chat< :StreamOverlayCompanion!StreamOverlayCompanion@StreamOverlayCompanion.tmi.twitch.tv PRIVMSG #streamer :alice successfully connected via Stream Overlay Companion.")));
    }

    [Fact]
    public void EncryptedAddressConnectsDirectlyAsTheViewer()
    {
        Verify(OpenCode());
        // A tag and payload that are not real ciphertext only log a FormatException and start no
        // client.
        Server.Execute("say streamer &tag payload");
        Assert.True(Until(() => Log.Has("Decrypt: System.FormatException")));
        Assert.False(Log.Has("StartClient"));
        Server.Execute("address " + Field<string>(Controller, "code"));
        // 'alice' in the approval is the viewer verified above.
        Assert.True(Until(() => ServerLog.Has("approved, connection data 'WindowsPlayer,alice'")));
        Assert.True(Log.Has("StartClient: connecting to 127.0.0.1:" + Server.GamePort));
    }

    [Fact]
    public void WithoutAddressTheClientJoinsTheChannelRoomOverTheRelay()
    {
        Verify(OpenCode());
        float verified = Time.time;
        // With no address, the client falls back to the relay about 10 seconds after verification,
        // which is checked as 9.9 to 10.2 seconds.
        Assert.True(Until(() => Log.Has("StartClient: connecting to 127.0.0.1:" + Server.RelayPort), 11));
        float connected = Time.time;
        Assert.InRange(connected - verified, 9.9f, 10.2f);
        Assert.True(Toasted("over relay"));
        // Joining the channel's room on the relay follows 3 to 4 seconds after the client starts.
        Assert.True(Until(() => ServerLog.Has("relay: a client joins room 'streamer'"), 4));
        Assert.InRange(Time.time - connected, 3f, 4f);
        Assert.True(Until(() => ServerLog.Has("approved, connection data 'WindowsPlayer,alice'")));
    }

    [Fact]
    public void DirectTabConnectsToTypedAddress()
    {
        StartServer();
        Run("click DirectButton", "type ChannelIpInput 127.0.0.1:" + Server.GamePort, "click ConnectButton");
        // A direct connection has no verified viewer, so the name after the comma in the
        // connection data is empty.
        Assert.True(Until(() => ServerLog.Has("approved, connection data 'WindowsPlayer,'")));
    }

    [Fact]
    public void KickShowsLoginAndDisconnectButtonStopsClient()
    {
        Verify(OpenCode());
        Server.Execute("address " + Field<string>(Controller, "code"));
        // The first client gets id 1, so the reconnection below is the one the server reports as
        // client 2.
        Assert.True(Until(() => Toasted("Successfully connected to Stream Overlay server with client id 1")));
        Run("click MenuButton");
        Assert.NotNull(Find("DisconnectButton"));
        Assert.Null(Find("LoginPanel"));
        Server.Execute("kick");
        Assert.True(Until(() => Toasted("Disconnected from Stream Overlay server")));
        Assert.NotNull(Find("LoginPanel"));

        Run("click DirectButton", "type ChannelIpInput 127.0.0.1:" + Server.GamePort, "click ConnectButton");
        Assert.True(Until(() => NetworkManager.Singleton.IsConnectedClient));
        Run("click DisconnectButton");
        // Disconnect stops the client at once, before the server confirms, and it removes its own
        // button.
        Assert.False(NetworkManager.Singleton.IsClient);
        Assert.Null(Find("DisconnectButton"));
        Assert.True(Until(() => ServerLog.Has("game: client 2 disconnected")));
    }

    [Fact]
    public void ChatAnswersPingParsesMessagesAndSendsChatLines()
    {
        StartServer();
        TwitchChat chat = Controller.GetComponent<TwitchChat>();
        List<string> received = new List<string>();
        bool joined = false;
        // The chat component is called directly, with callbacks that flag the join and collect
        // each line as 'viewer|message'.
        chat.StartChat("streamer", "", () => joined = true, (viewer, message) => received.Add(viewer + "|" + message));
        Assert.True(Until(() => joined));
        // Two lines in one burst: the second one is read from the reader's buffer, with no new data.
        Server.Execute("ping");
        Server.Execute("say bob see: this");
        Assert.True(Until(() => ServerLog.Has("chat< PONG :tmi.twitch.tv") && received.Count == 1));
        // A colon inside the message text survives parsing.
        Assert.Equal("bob|see: this", received[0]);
        chat.SendChatMessage("hello");
        Assert.True(Until(() => ServerLog.Has("chat< :StreamOverlayCompanion!StreamOverlayCompanion@StreamOverlayCompanion.tmi.twitch.tv PRIVMSG #streamer :hello")));
    }

    [Fact]
    public void ChatIsTriedThreeTimesThreeSecondsApartThenLoginIsFreedAgain()
    {
        // No server is started, so every chat attempt fails.
        Run("click MenuButton", "type ChannelIpInput streamer", "click ConnectButton");
        Button connect = Find("ConnectButton").GetComponent<Button>();
        Assert.False(connect.interactable);
        Assert.Null(Find("SandboxButton"));
        float start = Time.time;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            Assert.True(Until(() => Toasted("Trying to connect to Twitch chat of streamer (attempt " + attempt + "/3)"), 4));
            // Attempt n is toasted within 0.1 seconds after 3(n−1) seconds, so at 0, 3 and 6
            // seconds.
            Assert.InRange(Time.time - start, 3 * attempt - 3, 3 * attempt - 2.9f);
        }
        Assert.True(Until(() => connect.interactable, 4));
        // After the third failure, 3 more seconds pass before login can be used again, at 9 to 9.1
        // seconds.
        Assert.InRange(Time.time - start, 9, 9.1f);
        Assert.NotNull(Find("SandboxButton"));
        Assert.Null(Find("CodePanel"));
    }

    [Fact]
    public void AddressesThatAreNotForThisViewerAreDropped()
    {
        string code = OpenCode();
        // An address sent before verification shows up in the log as a chat line starting with
        // '&', but it gives no toast, so it is dropped.
        Server.Execute("address " + code);
        Assert.True(Until(() => Log.Has(" :&")));
        Verify(code);
        Assert.False(Toasted("Received connection data"));
        // A line with no space after '&' is announced as connection data but never reaches
        // decryption.
        Server.Execute("say streamer &nospace");
        Assert.True(Until(() => Toasted("Received connection data")));
        Assert.False(Log.Has("Decrypt:"));
        string tag, payload;
        // Encrypting with the key 'other' could by chance give a payload that the code also
        // decrypts without error. The loop repeats until it does not, so the message is sure to
        // fail.
        do
        {
            payload = SimpleAESEncryption.Encrypt("127.0.0.1:" + Server.GamePort, "other", out tag);
        }
        while (Decrypts(tag, payload, code));
        Server.Execute("say streamer &" + tag + " " + payload);
        Assert.True(Until(() => Log.Has("Decrypt: System.FormatException")));
        Host.Wait(0.5f);
        Assert.False(Log.Has("StartClient"));
        // The relay fallback coroutine is still pending, so the failed address did not end the
        // wait.
        Assert.NotNull(Field<Coroutine>(Controller, "waitForServerIPOrUseRelayCoroutine"));
    }

    /// <summary>
    /// Returns true when the code decrypts the payload without a FormatException; any other
    /// exception propagates.
    /// </summary>
    static bool Decrypts(string tag, string payload, string code)
    {
        try
        {
            SimpleAESEncryption.Decrypt(tag, payload, code);
            return true;
        }
        catch (System.FormatException)
        {
            return false;
        }
    }

    [Fact]
    public void MalformedDirectAddressIsIgnored()
    {
        // Without a port, nothing starts and no exception is logged.
        Run("click DirectButton", "type ChannelIpInput 127.0.0.1", "click ConnectButton");
        Assert.False(Log.Has("Exception"));
        Run("type ChannelIpInput 127.0.0.1:port", "click ConnectButton", "click MenuButton");
        Assert.True(Log.Has("Parse Port: System.FormatException"));
        Assert.False(Log.Has("StartClient"));
        Assert.False(Toasted("Starting direct connection"));
        Assert.Null(Find("DisconnectButton"));
    }

    [Fact]
    public void AddressSaidSecondsAfterVerificationStillWinsOverRelay()
    {
        string code = OpenCode();
        Verify(code);
        // Five seconds is still inside the 10-second window before the relay fallback.
        Host.Wait(5);
        Server.Execute("address " + code);
        Assert.True(Until(() => ServerLog.Has("approved, connection data 'WindowsPlayer,alice'")));
        Assert.True(Log.Has("StartClient: connecting to 127.0.0.1:" + Server.GamePort));
        // Sixteen more seconds go well past the relay deadline, showing that the relay never
        // starts once the direct connection is made.
        Host.Wait(16);
        Assert.False(Log.Has(":" + Server.RelayPort));
        Assert.False(ServerLog.Has("joins room"));
        Assert.Null(Find("LoginPanel"));
    }
}
