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
        Until(() => Screen.Contains("Online: 1"));
    }

    string Screen => scene.Screen();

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

        Server.Stop();
        Until(() => Screen.Contains("Server: You got disconnected! Reason: Server stopped"));
        Server = new ChatServer(Version, Port);
        Frames(4);
        Assert.Equal(NetConnectionStatus.Disconnected, SlimeChat.Status());
        Frames(2);
        Until(() => SlimeChat.Status() == NetConnectionStatus.Connected && Screen.Contains("Online: 1"));
    }
}
