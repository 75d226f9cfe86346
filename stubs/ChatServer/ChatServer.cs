// Plain stand-in for the game's chat server: what the scripts need of it and no more.
// dotnet run --project stubs/ChatServer -- VERSION [PORT]; typed on its console: "say TEXT",
// "status ID N". It listens on 127.0.0.1 and prints a line for each message it takes and sends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Lidgren.Network;

public class ChatServer
{
    static readonly Dictionary<NameError, string> Notices = new Dictionary<NameError, string>
    {
        { NameError.BadCharacters, "The name has letters, that are not allowed! (Only A-Z, 0-9 and _)" },
        { NameError.Existing, "This name is already in use!" },
        { NameError.ToLong, "The name is to long! (Only 30 Characters allowed)" },
    };

    readonly NetServer server;
    readonly string version;
    readonly Dictionary<NetConnection, Player> players = new Dictionary<NetConnection, Player>();
    readonly Dictionary<NetConnection, string> devices = new Dictionary<NetConnection, string>();
    readonly Dictionary<string, string> names = new Dictionary<string, string>();
    readonly Dictionary<string, uint> rooms = new Dictionary<string, uint>();
    readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    readonly Thread thread;
    volatile bool running = true;
    uint nextId = 1;

    public ChatServer(string version, int port)
    {
        this.version = version;
        server = new NetServer(new NetPeerConfiguration(version) { Port = port });
        server.Start();
        thread = new Thread(Run) { IsBackground = true };
        thread.Start();
        Console.WriteLine("Chat server " + version + " on 127.0.0.1:" + port);
    }

    public static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: ChatServer VERSION [PORT]   (v.0.0.5 desktop, v.0.0.6 phone)");
            return;
        }
        ChatServer chat = new ChatServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 15000);
        string line;
        while ((line = Console.ReadLine()) != null)
            chat.Command(line);
        Thread.Sleep(Timeout.Infinite);
    }

    // Console commands run on the server's own thread.
    public void Command(string line) => commands.Enqueue(line);

    public void Stop()
    {
        running = false;
        thread.Join();
        server.Shutdown("Server stopped");
    }

    void Run()
    {
        while (running)
        {
            while (commands.TryDequeue(out string line))
                RunCommand(line.Split(' ', 2));
            NetIncomingMessage msg;
            while ((msg = server.ReadMessage()) != null)
                Handle(msg);
            Thread.Sleep(5);
        }
    }

    void RunCommand(string[] words)
    {
        if (words[0] == "say" && words.Length > 1)
            Send(players.Keys, MessageType.ServerMessage, words[1]);
        else if (words[0] == "status" && words.Length > 1)
        {
            string[] args = words[1].Split(' ');
            Player p = players.Values.FirstOrDefault(x => x.ID.ToString() == args[0]);
            if (p != null && args.Length > 1 && int.TryParse(args[1], out p.Status))
                Send(players.Keys, MessageType.ChangeStatus, p.ID, p.Status);
        }
        else
            Console.WriteLine("Commands: say TEXT, status ID N");
    }

    void Handle(NetIncomingMessage msg)
    {
        NetConnection c = msg.SenderConnection;
        if (msg.MessageType == NetIncomingMessageType.ConnectionApproval)
            Approve(msg);
        else if (msg.MessageType == NetIncomingMessageType.StatusChanged && (NetConnectionStatus)msg.ReadByte() == NetConnectionStatus.Disconnected && players.Remove(c, out Player gone))
        {
            devices.Remove(c);
            Console.WriteLine("took disconnect of " + gone.ID + ": " + msg.ReadString());
            Send(players.Keys, MessageType.PlayerLogout, gone.ID);
        }
        else if (msg.MessageType == NetIncomingMessageType.Data && players.TryGetValue(c, out Player p))
        {
            MessageType type = (MessageType)msg.ReadByte();
            string text = msg.ReadString();
            Console.WriteLine("took " + type + " from " + p.ID + ": " + text);
            if (type == MessageType.RequestSetName)
                SetName(c, text, false);
            else if (type == MessageType.ChatMessage)
                Chat(c, p, text);
            else if (type == MessageType.RoomCreate && !rooms.ContainsKey(text))
            {
                rooms[text] = p.ID;
                Send(players.Keys, MessageType.RoomCreate, text, p.ID);
            }
            else if (type == MessageType.RoomMessage && rooms.ContainsKey(text))
                Send(players.Keys, MessageType.RoomMessage, text, p.ID, msg.ReadString());
            else if (type == MessageType.RoomLeave && rooms.TryGetValue(text, out uint creator) && creator == p.ID)
            {
                rooms.Remove(text);
                Send(players.Keys, MessageType.RoomRemove, text);
            }
        }
    }

    // The hail holds a ulong; from v.0.0.6 on the device's android_id follows it.
    void Approve(NetIncomingMessage msg)
    {
        NetConnection c = msg.SenderConnection;
        string device;
        try
        {
            device = msg.ReadUInt64().ToString();
            if (version != "v.0.0.5")
                device = msg.ReadString();
        }
        catch (Exception)
        {
            c.Deny("Bad hail");
            return;
        }
        names.TryGetValue(device, out string name);
        Player p = new Player(name ?? string.Empty, 0, nextId++);
        NetOutgoingMessage hail = server.CreateMessage();
        hail.Write(p.ID);
        c.Approve(hail);
        Console.WriteLine("took " + device + " as player " + p.ID);
        players[c] = p;
        devices[c] = device;

        List<object> list = new List<object> { players.Count };
        foreach (Player x in players.Values)
            list.AddRange(new object[] { x.ID, x.Name, x.Status });
        Send(new[] { c }, MessageType.PlayerList, list.ToArray());
        Send(new[] { c }, MessageType.RoomList, new object[] { rooms.Count }.Concat(rooms.Keys).ToArray());
        Send(players.Keys.Where(k => k != c), MessageType.PlayerJoin, p.ID, p.Name, p.Status);
        if (p.Name == string.Empty)
            Send(new[] { c }, MessageType.NoName, NameError.NoError);
    }

    void Chat(NetConnection c, Player p, string text)
    {
        string[] words = text.Split(' ', 3);
        if (words[0] == "/name")
            SetName(c, words.Length > 1 ? text.Substring(6) : string.Empty, true);
        else if (p.Name == string.Empty)
            Send(new[] { c }, MessageType.ServerMessage, "You have not set a Name! Type /name NAME to set one.");
        else if (words[0] == "/w" && words.Length > 2)
        {
            NetConnection to = players.Keys.FirstOrDefault(k => players[k].Name == words[1]);
            if (to != null)
                Send(new[] { c, to }.Distinct(), MessageType.PrivateMessage, p.ID, players[to].ID, words[2]);
        }
        else
            Send(players.Keys, MessageType.ChatMessage, p.ID, text);
    }

    // A refusal comes back as NoName with its code, or for "/name" as a notice.
    void SetName(NetConnection c, string name, bool notice)
    {
        NameError error = NameError.NoError;
        if (!Regex.IsMatch(name, "^[A-Za-z0-9_]+$"))
            error = NameError.BadCharacters;
        else if (name.Length > 30)
            error = NameError.ToLong;
        else if (names.Any(n => n.Value == name && n.Key != devices[c]))
            error = NameError.Existing;

        if (error != NameError.NoError && notice)
            Send(new[] { c }, MessageType.ServerMessage, Notices[error]);
        else if (error != NameError.NoError)
            Send(new[] { c }, MessageType.NoName, error);
        else
        {
            names[devices[c]] = name;
            players[c].Name = name;
            Send(players.Keys, MessageType.ChangeName, players[c].ID, name);
        }
    }

    void Send(IEnumerable<NetConnection> to, MessageType type, params object[] values)
    {
        NetOutgoingMessage m = server.CreateMessage();
        m.Write((byte)type);
        foreach (object v in values)
        {
            if (v is uint u) m.Write(u);
            else if (v is int i) m.Write(i);
            else if (v is NameError e) m.Write((byte)e);
            else m.Write((string)v);
        }
        List<NetConnection> targets = to.ToList();
        server.SendMessage(m, targets, NetDeliveryMethod.ReliableOrdered, 0);
        Console.WriteLine("sent " + type + " " + string.Join(" ", values) + " to " + string.Join(",", targets.Select(c => players.TryGetValue(c, out Player p) ? p.ID : 0)));
    }
}
