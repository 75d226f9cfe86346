/*
 * Keeps the chat client's whole state in static fields and moves it between the Lidgren network
 * client and the UI. Connect starts a client and sends a hashed device identifier. The UI then
 * calls ReadMessages every frame; it drains incoming packets, decodes each by its leading type
 * byte and updates Players, ChatMessages, RoomMessages, Tabs and MyID. The send, CreateRoom and
 * LeaveRoom methods write the same layout outward: a type byte, then fields. OnNewMessage is
 * raised after most changes so the UI can scroll and fade in. HasUnreadMessage and IsInRoom let
 * the UI query the stored lists.
 */
using Lidgren.Network;
using System.Collections.Generic;
using UnityEngine;

public class SlimeChat
{
    /// <summary>
    /// Replaced on every Connect and null until the first call, so Disconnect, Status and the send
    /// methods need Connect to have run first.
    /// </summary>
    private static NetClient c_client;
    /// <summary>
    /// Used as the Lidgren application identifier, which must match the server's for the connection
    /// to be accepted.
    /// </summary>
    public static string ServerVersion = "v.0.0.5";
    public static string ServerIP = "203.0.113.10";
    public static int ServerPort = 15000;

    /// <summary>
    /// Everyone online as last reported by the server, keyed by the server-assigned ID that
    /// incoming chat, join and status packets carry.
    /// </summary>
    public static Dictionary<uint, Player> Players = new Dictionary<uint, Player>();
    /// <summary>
    /// Index 0 is the global SlimeChat tab, added by the first Connect; the UI falls back to it
    /// whenever its selection is lost or a tab is closed.
    /// </summary>
    public static List<TabInfo> Tabs = new List<TabInfo>();
    /// <summary>
    /// Non-room message lists keyed by tab name: the global SlimeChat list plus one list per
    /// private conversation, keyed by the other player's name.
    /// </summary>
    public static Dictionary<string, List<ChatMessage>> ChatMessages = new Dictionary<string, List<ChatMessage>>();
    /// <summary>
    /// Every room the server has announced, joined or not; the UI lists keys without a matching
    /// room tab as joinable.
    /// </summary>
    public static Dictionary<string, List<ChatMessage>> RoomMessages = new Dictionary<string, List<ChatMessage>>();
    /// <summary>
    /// Read from the server's hail when the connection reaches Connected, then compared with sender
    /// and target IDs to route private messages and room-creation echoes.
    /// </summary>
    public static uint MyID = 0;
    /// <summary>
    /// When true, join, leave and rename notices are not added to the global list.
    /// </summary>
    public static bool HideJoinLeft = false;
    public static bool HideChat = false;
    /// <summary>
    /// Seconds the UI waits before fading the chat out, where 0 keeps it visible; the UI loads it
    /// from PlayerPrefs and saves it back.
    /// </summary>
    public static int FadeOutTime = 30;

    /// <summary>
    /// Invoked with no arguments after joins, leaves, chat, server, private, rename and stored room
    /// messages, each time only after a null check.
    /// </summary>
    public static OnNewMessageHandler OnNewMessage;

    /// <summary>
    /// Can be called again to reconnect: the global tab is created only once, and any previous
    /// client is shut down before a new one starts.
    /// </summary>
    public static void Connect()
    {
        // The first call creates the global list and tab and points the UI's selection at it, so a
        // SlimeChatUI must already exist in the scene.
        if (!ChatMessages.ContainsKey("SlimeChat"))
        {
            ChatMessages.Add("SlimeChat", new List<ChatMessage>());
            Tabs.Add(new TabInfo("SlimeChat", false));
            Object.FindObjectOfType<SlimeChatUI>().GetComponent<SlimeChatUI>().selectedTab = Tabs[0];
        }
       
        NetPeerConfiguration config = new NetPeerConfiguration(ServerVersion);
        if (c_client != null)
            c_client.Shutdown("Reconnect");
        c_client = new NetClient(config);
        c_client.Start();

        NetOutgoingMessage outmsg = c_client.CreateMessage();
        // GetHashCode returns an int, and the cast to ulong sign-extends negatives, so -5 becomes
        // 18446744073709551611; this value is the connect hail's only field.
        ulong hash = (ulong)SystemInfo.deviceUniqueIdentifier.GetHashCode();
        // A zero hash is replaced with a fixed nonzero value before sending.
        if (hash == 0)
            hash = 1337;
        
        outmsg.Write(hash);
        // Lidgren connects asynchronously, so the Connected status, and with it MyID, arrives
        // later through ReadMessages.
        c_client.Connect(ServerIP, ServerPort, outmsg);
		Debug.Log("Use ID: " +  hash);
    }

    /// <summary>
    /// Sends "Logout" as the disconnect reason; requires Connect to have created the client.
    /// </summary>
    public static void Disconnect()
    {
        c_client.Disconnect("Logout");
    }

    /// <summary>
    /// Every outgoing packet starts with a MessageType byte followed by its fields in a fixed
    /// order, sent reliable and ordered so the server receives them in send order. The UI also
    /// sends private messages through here, as "/w name text".
    /// </summary>
    public static void SendMessage(string msg)
    {
        NetOutgoingMessage outmsg = c_client.CreateMessage();
        outmsg.Write((byte)MessageType.ChatMessage);
        outmsg.Write(msg);
        c_client.SendMessage(outmsg, NetDeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Layout: type byte, then room name, then message text.
    /// </summary>
    public static void SendRoomMessage(string room, string msg)
    {
        NetOutgoingMessage outmsg = c_client.CreateMessage();
        outmsg.Write((byte)MessageType.RoomMessage);
        outmsg.Write(room);
        outmsg.Write(msg);
        c_client.SendMessage(outmsg, NetDeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// The room tab is not added here; it appears when the server answers with a RoomCreate
    /// carrying this client's ID.
    /// </summary>
    public static void CreateRoom(string room)
    {
        NetOutgoingMessage outmsg = c_client.CreateMessage();
        outmsg.Write((byte)MessageType.RoomCreate);
        outmsg.Write(room);
        c_client.SendMessage(outmsg, NetDeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Only notifies the server: the UI removes the tab itself, and the room stays in RoomMessages,
    /// so it shows again as joinable.
    /// </summary>
    public static void LeaveRoom(string room)
    {
        NetOutgoingMessage outmsg = c_client.CreateMessage();
        outmsg.Write((byte)MessageType.RoomLeave);
        outmsg.Write(room);
        c_client.SendMessage(outmsg, NetDeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Drains every queued incoming packet in one call; the UI calls it once per Update, so state
    /// changes and OnNewMessage callbacks happen inside the frame loop.
    /// </summary>
    public static void ReadMessages()
    {
        NetIncomingMessage msg;
        while ((msg = c_client.ReadMessage()) != null)
        {
            switch (msg.MessageType)
            {
                case NetIncomingMessageType.Data:
                    // Data packets start with a MessageType byte, and each branch then reads its
                    // fields in the order the server wrote them; a read out of order shifts every
                    // later field.
                    MessageType type = (MessageType)msg.ReadByte();
                    if (type == MessageType.PlayerList)
                    {
                        // A full list replaces the current one; with a count of 3, the loop reads
                        // three ID, name and status triples.
                        Players.Clear();
                        int count = msg.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            uint Pid = msg.ReadUInt32();
                            string name = msg.ReadString();
                            int status = msg.ReadInt32();
                            Players.Add(Pid, new Player(name, status, Pid));
                        }
                    }
                    else if (type == MessageType.PlayerJoin)
                    {
                        uint Pid = msg.ReadUInt32();
                        string name = msg.ReadString();
                        int status = msg.ReadInt32();
                        Players.Add(Pid, new Player(name, status, Pid));
                        // Players joining with an empty name get no join notice; their first
                        // ChangeName produces the welcome line instead.
                        if (name != string.Empty && !HideJoinLeft)
                        {
                            ChatMessages["SlimeChat"].Add(new ChatMessage(string.Empty, Players[Pid].ColoredName + " joined the Chat."));
                        }
                        if (OnNewMessage != null)
                        {
                            OnNewMessage();
                        }
                    }
                    else if (type == MessageType.PlayerLogout)
                    {
                        uint Pid = msg.ReadUInt32();
                        // Unknown IDs are ignored, and no callback fires for them.
                        if (Players.ContainsKey(Pid))
                        {
                            if (Players[Pid].Name != string.Empty && !HideJoinLeft)
                            {
                                ChatMessages["SlimeChat"].Add(new ChatMessage(string.Empty, Players[Pid].ColoredName + " left the Chat."));
                            }
                            // The leave notice is built before removal because it needs the
                            // player's colored name.
                            Players.Remove(Pid);
                            if (OnNewMessage != null)
                            {
                                OnNewMessage();
                            }
                        }
                    }
                    else if (type == MessageType.ChatMessage)
                    {
                        uint Pid = msg.ReadUInt32();
                        string chatmessage = msg.ReadString();
                        if (Players.ContainsKey(Pid))
                        {
                            // Messages from IDs not in Players are dropped, but the callback below
                            // still fires.
                            ChatMessages["SlimeChat"].Add(new ChatMessage(Players[Pid].ColoredName, chatmessage));
                            // The list is capped at 50: the 51st chat or server message removes
                            // the oldest entry.
                            if (ChatMessages["SlimeChat"].Count > 50)
                            {
                                ChatMessages["SlimeChat"].RemoveAt(0);
                            }
                        }
                        if (OnNewMessage != null)
                        {
                            OnNewMessage();
                        }
                    }
                    else if (type == MessageType.ServerMessage)
                    {
                        string message = msg.ReadString();
                        ChatMessages["SlimeChat"].Add(new ChatMessage("Server", message));
                        if (ChatMessages["SlimeChat"].Count > 50)
                        {
                            ChatMessages["SlimeChat"].RemoveAt(0);
                        }
                        if (OnNewMessage != null)
                        {
                            OnNewMessage();
                        }
                    }
                    else if (type == MessageType.PrivateMessage)
                    {
                        uint senderid = msg.ReadUInt32();
                        uint targetid = msg.ReadUInt32();
                        string chatmessage = msg.ReadString();
                        // Both IDs must be known; otherwise the message is dropped and only the
                        // callback fires.
                        if (Players.ContainsKey(senderid) && Players.ContainsKey(targetid))
                        {
                            string sender = Players[senderid].Name;
                            string target = Players[targetid].Name;
                                // Private tabs are keyed by the other player's name. An outgoing
                                // echo is filed under the target and selects that tab. An incoming
                                // message is filed under the sender without changing the
                                // selection. Messages between two other players are ignored.
                                if (senderid == MyID)
                                {
                                    if (!ChatMessages.ContainsKey(target))
                                    {
                                        ChatMessages.Add(target, new List<ChatMessage>());
                                        Tabs.Add(new TabInfo(target, false));
                                        Object.FindObjectOfType<SlimeChatUI>().GetComponent<SlimeChatUI>().selectedTab = Tabs[Tabs.Count - 1];
                                    }
                                    ChatMessages[target].Add(new ChatMessage(Players[senderid].ColoredName, chatmessage));
                                    if (ChatMessages[target].Count > 50)
                                    {
                                        ChatMessages[target].RemoveAt(0);
                                    }
                                }
                                else if (targetid == MyID)
                                {
                                    if (!ChatMessages.ContainsKey(sender))
                                    {
                                        ChatMessages.Add(sender, new List<ChatMessage>());
                                        Tabs.Add(new TabInfo(sender, false));
                                    }
                                    ChatMessages[sender].Add(new ChatMessage(Players[senderid].ColoredName, chatmessage));
                                    if (ChatMessages[sender].Count > 50)
                                    {
                                        ChatMessages[sender].RemoveAt(0);
                                    }
                                }
                        }
                        
                        if (OnNewMessage != null)
                        {
                            OnNewMessage();
                        }
                    }
                    else if (type == MessageType.ChangeName)
                    {
                        uint Pid = msg.ReadUInt32();
                        string name = msg.ReadString();
                        if (Players.ContainsKey(Pid))
                        {
                            if (!HideJoinLeft)
                            {
                                // An empty previous name marks a player's first name, which is
                                // announced as a welcome rather than as a rename.
                                if (Players[Pid].Name == string.Empty)
                                {
                                    ChatMessages["SlimeChat"].Add(new ChatMessage("Server", name + " is new to the Chat! Say welcome. :3"));
                                }
                                else
                                {
                                    ChatMessages["SlimeChat"].Add(new ChatMessage(string.Empty, Players[Pid].ColoredName + " changed the name to " + name + "."));
                                }
                            }
                            // The name changes only after the notice is built, so the notice shows
                            // the old colored name first.
                            Players[Pid].Name = name;
                            if (OnNewMessage != null)
                            {
                                OnNewMessage();
                            }				
						}
                    }
                    else if (type == MessageType.RoomCreate)
                    {
                        // Here the room name comes before the creator's ID, unlike the ID-first
                        // layout of the chat packets.
                        string roomname = msg.ReadString();
                        uint senderid = msg.ReadUInt32();
                        // Only the creator gets a tab and the selection; every client records the
                        // room so it can be listed as joinable.
                        if (senderid == MyID)
                        {
                            TabInfo tab = new TabInfo(roomname, true);
                            Tabs.Add(tab);
                            Object.FindObjectOfType<SlimeChatUI>().GetComponent<SlimeChatUI>().selectedTab = tab;
                        }
                        RoomMessages.Add(roomname, new List<ChatMessage>());      
                    }
                    else if (type == MessageType.RoomRemove)
                    {
                        string roomname = msg.ReadString();
                        if (RoomMessages.ContainsKey(roomname))
                        {
                            RoomMessages.Remove(roomname);
                            // Only the first matching room tab is removed; the break matters
                            // because removing from Tabs inside its own foreach would throw on the
                            // next iteration.
                            foreach (TabInfo t in Tabs)
                            {
                                if (t.IsRoom && t.Name == roomname)
                                {
                                    Tabs.Remove(t);
                                    break;
                                }
                            }
                        }
                    }
                    else if (type == MessageType.RoomList)
                    {
                        // Each announced room gets an empty message list; no tabs are created.
                        int count = msg.ReadInt32();
                        for (int i = 0; i < count; i++)
                        {
                            string roomname = msg.ReadString();
                            RoomMessages.Add(roomname, new List<ChatMessage>());
                        }
                    }
                    else if (type == MessageType.RoomMessage)
                    {
                        string room = msg.ReadString();
                        uint senderPid = msg.ReadUInt32();
                        string message = msg.ReadString();
                        // Messages for unknown rooms or senders are dropped without a callback.
                        if (RoomMessages.ContainsKey(room) && Players.ContainsKey(senderPid))
                        {
                            RoomMessages[room].Add(new ChatMessage(Players[senderPid].ColoredName, message));
                            if (OnNewMessage != null)
                            {
                                OnNewMessage();
                            }
                        }
                    }
                    else if (type == MessageType.ChangeStatus)
                    {
                        // Only the stored status changes, so ColoredName picks up the new color on
                        // its next read; no callback fires.
                        uint Pid = msg.ReadUInt32();
                        int status = msg.ReadInt32();
                        if (Players.ContainsKey(Pid))
                        {
                            Players[Pid].Status = status;
                        }
                    }
                    break;
                case NetIncomingMessageType.VerboseDebugMessage:
                case NetIncomingMessageType.DebugMessage:
                case NetIncomingMessageType.WarningMessage:
                case NetIncomingMessageType.ErrorMessage:
                    string text = msg.ReadString();
                    break;
                case NetIncomingMessageType.StatusChanged:
                    // Status packets carry a NetConnectionStatus byte followed by a reason string.
                    NetConnectionStatus connectionStatus = (NetConnectionStatus)msg.ReadByte();
                    string reason = msg.ReadString();
                    // On disconnect, a notice goes to the global list and players and rooms are
                    // cleared, while Tabs and the private lists are kept; room tabs then have no
                    // RoomMessages entry, and the UI draws no message list for them.
                    if (connectionStatus == NetConnectionStatus.Disconnected)
                    {
                        ChatMessages["SlimeChat"].Add(new ChatMessage("Server", "You got disconnected! Reason: " + reason));
                        Players.Clear();
                        RoomMessages.Clear();
                    }
                    else if (connectionStatus == NetConnectionStatus.Connected)
                    {
                        // The server's hail message starts with this client's ID.
                        MyID = msg.SenderConnection.RemoteHailMessage.ReadUInt32();
                    }
                    break;
            }
            // Each packet goes back to the client's pool after handling, whichever branch ran.
            c_client.Recycle(msg);
        }
    }

    /// <summary>
    /// Polled by the UI each frame to decide when to reconnect.
    /// </summary>
    public static NetConnectionStatus Status()
    {
        return c_client.ConnectionStatus;
    }

    /// <summary>
    /// The room flag chooses which dictionary to search. An unknown tab name returns false, and a
    /// message counts as unread until the UI draws it and sets Read.
    /// </summary>
    public static bool HasUnreadMessage(string tab, bool room)
    {
        if(room == false)
        {
            if (ChatMessages.ContainsKey(tab))
            {
                foreach (var msg in ChatMessages[tab])
                {
                    if (!msg.Read)
                        return true;
                }
            }
        }
        else
        {
            if (RoomMessages.ContainsKey(tab))
            {
                foreach (var msg in RoomMessages[tab])
                {
                    if (!msg.Read)
                        return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Joined state lives only in Tabs: a room counts as joined exactly when a room tab with its
    /// name exists.
    /// </summary>
    public static bool IsInRoom(string name)
    {
        foreach (var tab in Tabs)
        {
            if (tab.IsRoom && tab.Name == name)
                return true;
        }
        return false;
    }
}
