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

        Server.Stop();
        Until(() => Screen.Contains("Server</b></color>: You got disconnected! Reason: Server stopped"));
        Server = new ChatServer(Version, Port);
        for (int i = 0; i < 9; i++)
            scene.Frame(1f);
        Assert.Equal(Lidgren.Network.NetConnectionStatus.Disconnected, scene.Client.Status());
        scene.Frame(1f);
        scene.Frame(1f);
        Until(() => scene.Client.Status() == Lidgren.Network.NetConnectionStatus.Connected && Screen.Contains("Online: 1"));
    }
}
