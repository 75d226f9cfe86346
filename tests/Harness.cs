/*
 * Provides the shared scaffolding for the chat tests: a free loopback port, a fresh server, a
 * per-port prefs file and cleared static client state for each test instance. Peer stands in for
 * other players as plain network clients that hail with a device hash and name, send typed
 * messages and learn their id from the server's hail. Until is the single wait loop: it steps
 * every scene, polls every peer and fails after five seconds with each scene's screen. Tests run
 * serially because client state is static.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lidgren.Network;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Another player: a plain client of the Lidgren replacement.
public class Peer
{
    readonly NetClient client;
    public uint Id;

    public Peer(int port, string version, string device)
    {
        client = new NetClient(new NetPeerConfiguration(version));
        client.Start();
        NetOutgoingMessage hail = client.CreateMessage();
        // The hail holds a number from the device string's hash, then the string itself; casting
        // through uint keeps it to 32 bits before widening.
        hail.Write((ulong)(uint)device.GetHashCode());
        hail.Write(device);
        client.Connect("127.0.0.1", port, hail);
    }

    public void Send(MessageType type, params string[] values)
    {
        NetOutgoingMessage m = client.CreateMessage();
        m.Write((byte)type);
        foreach (string v in values)
            m.Write(v);
        client.SendMessage(m, NetDeliveryMethod.ReliableOrdered);
    }

    public void Poll()
    {
        NetIncomingMessage m;
        while ((m = client.ReadMessage()) != null)
        {
            // Other messages are read and dropped; on reaching Connected the id comes from the
            // server's hail, and Join waits for it to be nonzero.
            if (m.MessageType == NetIncomingMessageType.StatusChanged && m.ReadByte() == (byte)NetConnectionStatus.Connected)
                Id = m.SenderConnection.RemoteHailMessage.ReadUInt32();
        }
    }

    public void Quit() => client.Disconnect("Logout");
}

public abstract class ChatTest : IDisposable
{
    protected readonly int Port;
    protected readonly string Version;
    protected ChatServer Server;
    protected readonly List<Scene> Scenes = new List<Scene>();
    protected readonly List<Peer> Peers = new List<Peer>();

    protected ChatTest(string version)
    {
        Version = version;
        // Binding UDP port 0 lets the system pick a free port, released when the probe is disposed
        // and then taken by the server.
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        Server = new ChatServer(version, Port);
        // Naming the prefs file by port keeps tests from sharing saved settings.
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "prefs-" + Port + ".txt");
        PlayerPrefs.Reload();
        SlimeChat.Players.Clear();
        SlimeChat.Tabs.Clear();
        SlimeChat.ChatMessages.Clear();
        SlimeChat.RoomMessages.Clear();
        SlimeChat.OnNewMessage = null;
        SlimeChat.MyID = 0;
        // Clearing focus keeps a field focused in an earlier test from leaking into the next.
        GUI.FocusControl(string.Empty);
    }

    protected Peer Join(string name)
    {
        Peer p = new Peer(Port, Version, name);
        Peers.Add(p);
        // The name is requested only once the id arrives, that is, after the connection is up.
        Until(() => p.Id != 0);
        p.Send(MessageType.RequestSetName, name);
        return p;
    }

    // Runs frames of every scene and polls every peer until the condition holds.
    protected void Until(Func<bool> done)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!done())
        {
            // Checked before each round, so the condition gets up to five seconds; a timeout
            // message shows every scene's screen.
            Assert.True(watch.Elapsed.TotalSeconds < 5, "timed out:\n" + string.Join("\n", Scenes.ConvertAll(s => s.Screen())));
            foreach (Scene s in Scenes)
                s.Frame();
            foreach (Peer p in Peers)
                p.Poll();
            Thread.Sleep(10);
        }
    }

    // Lets messages in flight arrive.
    protected void Settle(int ms = 300)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Waits through Until with a time condition so scenes and peers keep running meanwhile.
        Until(() => watch.ElapsedMilliseconds > ms);
    }

    protected static string Capture(Action action)
    {
        TextWriter old = Console.Out;
        StringWriter w = new StringWriter();
        Console.SetOut(w);
        // Console output is restored even if the action throws.
        try { action(); } finally { Console.SetOut(old); }
        return w.ToString();
    }

    public void Dispose()
    {
        foreach (Scene s in Scenes)
            s.Quit();
        foreach (Peer p in Peers)
            p.Quit();
        Server?.Stop();
        File.Delete(PlayerPrefs.FilePath);
    }
}
