/*
 * Drives a desktop chat scene against a live server and scripted peers, asserting on the rendered
 * screen text and on static client state. The constructor runs fresh for each test, connects the
 * scene and waits for one roster entry before any test body starts. Tests act through scene.Do
 * commands, step time with Frame, and wait on screen conditions through Until, which also polls
 * every joined peer. Client state in SlimeChat is static, so the base constructor's reset keeps
 * one test from seeing another's players, tabs or messages.
 */
using System.Linq;
using Lidgren.Network;
using UnityEngine;
using Xunit;

public class DesktopTests : ChatTest
{
    readonly DesktopScene scene;

    public DesktopTests() : base("v.0.0.5")
    {
        SystemInfo.deviceUniqueIdentifier = "desk";
        scene = new DesktopScene("127.0.0.1", Port);
        Scenes.Add(scene);
        // Waiting for the own roster entry makes every test start connected and listed, which D1
        // relies on when it expects a nonzero MyID.
        Until(() => SlimeChat.Players.Count == 1);
    }

    string Screen => scene.Screen();

    /// <summary>
    /// Steps the scene by a full second of game time per frame without polling peers, so reconnect
    /// timing can be tested in known amounts; Until instead calls Frame with no argument.
    /// </summary>
    void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            scene.Frame(1f);
    }

    [Fact]
    public void D1_ConnectRosterNoticesAndReconnect()
    {
        Assert.NotEqual(0u, SlimeChat.MyID);
        Peer bob = Join("Bob");
        Until(() => Screen.Contains("Online: 2") && Screen.Contains("Bob is new"));
        bob.Quit();
        Until(() => Screen.Contains("[label] Bob left the Chat.") && Screen.Contains("Online: 1"));
        Join("Bob");
        Until(() => Screen.Contains("[label] Bob joined the Chat."));

        // Stopping the server must show the disconnect notice; the new server binds the same port
        // so the client can reach it again.
        Server.Stop();
        Until(() => Screen.Contains("Server: You got disconnected! Reason: Server stopped"));
        Server = new ChatServer(Version, Port);
        // Four one-second frames must not be enough to reconnect; the two further frames and the
        // Until loop then let it happen, so the retry waits on frame time.
        Frames(4);
        Assert.Equal(NetConnectionStatus.Disconnected, SlimeChat.Status());
        Frames(2);
        Until(() => SlimeChat.Status() == NetConnectionStatus.Connected && Screen.Contains("Online: 1"));
    }

    /// <summary>
    /// Sends the rename as a chat command and waits for the server's newcomer notice, so later
    /// assertions can match on the chosen name.
    /// </summary>
    void Name(string name)
    {
        scene.Do("type /name " + name);
        scene.Do("key return");
        Until(() => Screen.Contains(name + " is new to the Chat!"));
    }

    /// <summary>
    /// Unlike Name, this sends without waiting; callers wait on their own screen condition.
    /// </summary>
    void Type(string text)
    {
        scene.Do("type " + text);
        scene.Do("key return");
    }

    [Fact]
    public void D2_GlobalChat()
    {
        Peer bob = Join("Bob");
        Until(() => Screen.Contains("[label] Server: Bob is new to the Chat! Say welcome. :3"));
        // Return with no text typed must move focus to the chat field named FocusChat.
        scene.Do("key return");
        Assert.Equal("FocusChat", GUI.GetNameOfFocusedControl());
        Name("Me");
        scene.Do("type hi all");
        // Sending by the button must work as well as sending with Return.
        scene.Do("click Send");
        Until(() => Screen.Contains("[label] Me: hi all"));
        bob.Send(MessageType.ChatMessage, "/name Robert");
        Until(() => Screen.Contains("[label] Bob changed the name to Robert."));
        Server.Command("say maintenance");
        Until(() => Screen.Contains("[label] Server: maintenance"));
        // After the status command with value 4 for that peer, its messages must render in red
        // bold; Settle lets the change arrive before the peer speaks.
        Server.Command("status " + bob.Id + " 4");
        Settle();
        bob.Send(MessageType.ChatMessage, "hello");
        Until(() => Screen.Contains("[label] <color=red><b>Robert</b></color>: hello"));
    }

    [Fact]
    public void D2_KeepsAtMost50Messages()
    {
        Peer bob = Join("Bob");
        // Sixty messages go out but the global list keyed SlimeChat must keep only fifty.
        for (int i = 0; i < 60; i++)
            bob.Send(MessageType.ChatMessage, "m" + i);
        Until(() => Screen.Contains("Bob: m59"));
        Assert.Equal(50, SlimeChat.ChatMessages["SlimeChat"].Count);
    }

    [Fact]
    public void D3_Whispers()
    {
        Peer bob = Join("Bob");
        Peer eve = Join("Eve");
        Name("Me");
        Type("/w Bob psst");
        Until(() => Screen.Contains("[label] Me: psst"));
        // Going back to the global tab makes the incoming whisper open a separate tab marked blue.
        scene.Do("click #SlimeChat");
        bob.Send(MessageType.ChatMessage, "/w Me back");
        // A whisper between two other peers must not reach this client at all.
        eve.Send(MessageType.ChatMessage, "/w Bob not for you");
        Until(() => Screen.Contains("[button] #Bob  (blue)"));
        // Settle gives any misrouted whisper time to arrive before the negative checks.
        Settle();
        scene.Do("click #Bob");
        Assert.Contains("[label] Bob: back", Screen);
        // Opening the whisper tab clears its blue mark.
        Assert.DoesNotContain("(blue)", Screen);
        Assert.DoesNotContain("not for you", Screen);
        Assert.DoesNotContain("#Eve", Screen);
        Type("in tab");
        Until(() => Screen.Contains("[label] Me: in tab"));
        // X closes the current whisper tab.
        scene.Do("click X");
        Assert.DoesNotContain("#Bob", Screen);
    }

    [Fact]
    public void D4_Rooms()
    {
        Peer bob = Join("Bob");
        Name("Me");
        bob.Send(MessageType.RoomCreate, "lobby");
        Until(() => SlimeChat.RoomMessages.ContainsKey("lobby"));
        // A dropped connection: the room list sent again on reconnect holds the known room and a new one.
        SlimeChat.Disconnect();
        bob.Send(MessageType.RoomCreate, "zoo");
        Settle();
        // Six one-second frames get past the reconnect delay before waiting on the connection and
        // the new room.
        Frames(6);
        Until(() => SlimeChat.Status() == NetConnectionStatus.Connected && SlimeChat.RoomMessages.ContainsKey("zoo"));
        scene.Do("click Rooms");
        Assert.Contains("[button] Join #lobby", Screen);
        // An empty room name is refused with an on-screen notice.
        scene.Do("click Create Room");
        Assert.Contains("[label] Room name is to short!", Screen);
        scene.Do("type mine");
        scene.Do("click Create Room");
        Until(() => Screen.Contains("#mine") && Screen.Contains("[button] X"));
        Type("hello room");
        // A room message carries the room name first, then the text.
        bob.Send(MessageType.RoomMessage, "mine", "hey");
        Until(() => Screen.Contains("[label] Me: hello room") && Screen.Contains("[label] Bob: hey"));

        scene.Do("click #SlimeChat");
        scene.Do("click Rooms");
        // Joining lobby switches to its tab, whose history must not hold the other room's lines.
        scene.Do("click Join #lobby");
        Assert.DoesNotContain("Me: hello room", Screen);
        bob.Send(MessageType.RoomLeave, "lobby");
        Until(() => !Screen.Contains("#lobby"));

        scene.Do("click #mine");
        // Closing the own room tab must drop its stored messages as well as its tab.
        scene.Do("click X");
        Until(() => !SlimeChat.RoomMessages.ContainsKey("mine"));
        Assert.DoesNotContain("#mine", Screen);
    }

    void OpenSettings()
    {
        scene.Do("click Rooms");
        scene.Do("click Settings");
    }

    [Fact]
    public void D5_SettingsSavedAndFade()
    {
        OpenSettings();
        scene.Do("click Hide Join/Left");
        // Typing 1x must leave only 1 in the fade field, so non-digit input is dropped.
        scene.Do("type 1x");
        Assert.Contains("[field] 1", Screen);
        scene.Do("click Save & Back");
        Assert.Contains("[button] Rooms", Screen);

        // Two seconds of frames with fade time 1 must leave the Send button fully faded.
        for (int i = 0; i < 4; i++)
            scene.Frame(0.5f);
        Assert.Contains("[button] Send  (alpha 0.00)", Screen);
        // A new server line must bring the controls back to full view.
        Server.Command("say wake up");
        Until(() => Screen.Contains("[button] Send") && !Screen.Contains("(alpha"));
        for (int i = 0; i < 4; i++)
            scene.Frame(0.5f);
        // After fading again, Return must bring them back.
        scene.Do("key return");
        Assert.DoesNotContain("(alpha", Screen);

        // The scene is rebuilt from the prefs file after the statics are set to other values, so
        // the asserts show the saved settings were read back on creation.
        scene.Quit();
        Scenes.Clear();
        PlayerPrefs.Reload();
        SlimeChat.HideJoinLeft = false;
        SlimeChat.FadeOutTime = 30;
        Scenes.Add(new DesktopScene("127.0.0.1", Port));
        Assert.True(SlimeChat.HideJoinLeft);
        Assert.Equal(1, SlimeChat.FadeOutTime);
    }

    [Fact]
    public void D5_HideChatAndHideJoinLeft()
    {
        OpenSettings();
        scene.Do("click Hide Chat");
        scene.Do("click Hide Join/Left");
        // With fade time 0 and Hide Chat on, the controls are hidden right after saving.
        scene.Do("type 0");
        scene.Do("click Save & Back");
        Assert.Contains("(alpha 0.00)", Screen);
        scene.Do("key return");
        Assert.DoesNotContain("(alpha", Screen);

        Peer bob = Join("Bob");
        Until(() => Screen.Contains("Online: 2"));
        bob.Quit();
        Until(() => Screen.Contains("Online: 1"));
        // With join and leave notices hidden, the peer's name never shows although the count
        // changes.
        Assert.DoesNotContain("Bob", Screen);
    }

    [Fact]
    public void D6_LinksOpen()
    {
        Peer bob = Join("Bob");
        bob.Send(MessageType.ChatMessage, "see https://example.org/page now");
        Until(() => Screen.Contains("[button] Bob: see <color=blue>https://example.org/page</color> now"));
        // Capture reads console output, where the click prints the address it opens.
        Assert.Contains("OpenURL: https://example.org/page", Capture(() => scene.Do("click example.org")));
    }
}
