/*
 * Drives the phone chat scene through the same harness, where the screen splits into a name panel
 * and a chat panel rendered as text lines. Tests act with named scene.Do commands, wait for screen
 * text, and inspect the scene's client objects directly for panel activation, scroll position and
 * message object count. The reconnect test also counts the process's open sockets to check that
 * reconnecting leaves no extra ones behind.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PhoneTests : ChatTest
{
    readonly PhoneScene scene;

    public PhoneTests() : base("v.0.0.6")
    {
        SystemInfo.deviceUniqueIdentifier = "phone";
        scene = new PhoneScene("127.0.0.1", Port);
        Scenes.Add(scene);
        // The scene is ready once its roster lists itself.
        Until(() => Screen.Contains("Online: 1"));
    }

    string Screen => scene.Screen();

    [Fact]
    public void P1_ConnectRosterNoticesAndReconnect()
    {
        Peer bob = Join("Bob");
        Until(() => Screen.Contains("Online: 2") && Screen.Contains("Bob is new"));
        bob.Quit();
        Until(() => Screen.Contains("Bob left the Chat.") && Screen.Contains("Online: 1"));
        Join("Bob");
        Until(() => Screen.Contains("Bob joined the Chat.") && Screen.Contains("Online: 2"));

        // Counted before the stop, while the old server and the client's first connection still
        // exist.
        int sockets = Sockets();
        Server.Stop();
        Until(() => Screen.Contains("Server</b></color>: You got disconnected! Reason: Server stopped"));
        Server = new ChatServer(Version, Port);
        // Nine one-second frames must not reconnect; two more frames and the Until loop then must.
        for (int i = 0; i < 9; i++)
            scene.Frame(1f);
        Assert.Equal(Lidgren.Network.NetConnectionStatus.Disconnected, scene.Client.Status());
        scene.Frame(1f);
        scene.Frame(1f);
        Until(() => scene.Client.Status() == Lidgren.Network.NetConnectionStatus.Connected && Screen.Contains("Online: 1"));
        // The new server holds as many sockets as the old; the client's first connection is shut down.
        Assert.Equal(sockets, Sockets());
    }

    /// <summary>
    /// Reads the process's descriptor links under /proc and counts those pointing to sockets, so it
    /// works only where that directory exists.
    /// </summary>
    static int Sockets() => new DirectoryInfo("/proc/self/fd").GetFiles().Count(f => f.LinkTarget?.StartsWith("socket:") == true);

    void Name(string name)
    {
        scene.Do("name " + name);
        Until(() => Screen.Contains(name + " is new to the Chat!"));
    }

    [Fact]
    public void P2_NamePanelRefusalsAndNaming()
    {
        Join("Bob");
        Until(() => Screen.Contains("Panel: name\n"));
        // Settle rather than Until, since the refusal is checked once after messages have had time
        // to arrive.
        scene.Do("name");
        Settle();
        Assert.Contains("Error: You have to type in a name.\n", Screen);
        scene.Do("name Bad-Name");
        Until(() => Screen.Contains("Error: The name has letters, that are not allowed! (Only A-Z, 0-9 and _)"));
        scene.Do("name Bob");
        Until(() => Screen.Contains("Error: This name is already in use\n"));
        // Thirty-one letters is one over the allowed thirty.
        scene.Do("name " + new string('a', 31));
        Until(() => Screen.Contains("Error: The name is to long. (Only 30 Characters allowed)"));
        Name("Me");
        Assert.Contains("Panel: chat\n", Screen);
        Assert.Contains("<color=red><b>Server</b></color>: Me is new to the Chat! Say welcome. :3", Screen);
        scene.Do("say /name Me2");
        Until(() => Screen.Contains("<color=red><b>Server</b></color>: Me changed the name to Me2."));
    }

    [Fact]
    public void P2_RefusalsAsNotices()
    {
        Join("Bob");
        // Forcing the chat panel on before naming makes a chat send be answered by a switch back
        // to the name panel.
        scene.Client.nameObject.SetActive(false);
        scene.Client.chatObject.SetActive(true);
        scene.Do("say hi");
        Until(() => Screen.Contains("Panel: name\n"));
        Name("Me");
        scene.Do("say /name Bob");
        Until(() => Screen.Contains("Error: This name is already in use!"));
        scene.Do("say /name a-b");
        Until(() => Screen.Contains("Error: The name has letters, that are not allowed!"));
        scene.Do("say /name " + new string('a', 31));
        Until(() => Screen.Contains("Error: The name is to long. (Only 30 Characters allowed)"));
        // Refusals of the chat rename must show as error lines, not as server chat lines.
        Assert.DoesNotContain("Server</b></color>: The name", Screen);
    }

    [Fact]
    public void P3_ChatKeyboardAndWhispers()
    {
        Peer bob = Join("Bob");
        Peer eve = Join("Eve");
        Name("Me");
        // Cancel keeps the typed draft in the field; the next say appends to it, and sending
        // clears the field.
        scene.Do("cancel draft");
        Assert.Contains("Field: draft\n", Screen);
        scene.Do("say  more");
        Until(() => Screen.Contains("Me: draft more"));
        Assert.Contains("Field: \n", Screen);
        scene.Do("say /w Bob psst");
        bob.Send(MessageType.ChatMessage, "/w Me back");
        eve.Send(MessageType.ChatMessage, "/w Bob not for you");
        Until(() => Screen.Contains("You whisper Bob: psst") && Screen.Contains("Bob whispers you: back"));
        Settle();
        Assert.DoesNotContain("not for you", Screen);
        // The chat scrollbar must sit at 0 after the new messages.
        Assert.Equal(0f, scene.Client.ChatScrollbar.value);
    }

    [Fact]
    public void P3_KeepsAtMost50MessageObjects()
    {
        Peer bob = Join("Bob");
        for (int i = 0; i < 60; i++)
            bob.Send(MessageType.ChatMessage, "m" + i);
        Until(() => Screen.Contains("Bob: m59"));
        // Only fifty message objects may stay under the chat parent after sixty messages.
        Assert.Equal(50, scene.Client.ChatParent.childCount);
    }

    [Fact]
    public void P4_ShopOpensStorePage()
    {
        // The shop command prints the store address it opens; Capture reads it from console
        // output.
        Assert.Contains("OpenURL: http://store.steampowered.com/app/433340/", Capture(() => scene.Do("shop")));
    }
}
