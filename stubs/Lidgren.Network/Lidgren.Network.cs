// Small replacement for Lidgren.Network (not served here): the members the scripts and the chat
// server stand-in call, its transport handed to LiteNetLib (reliable ordered UDP).
// A client sends its app identifier and hail with the connection request; a server whose app
// identifier differs refuses it. An approved connection gets the server's hail as its first packet.
using System.Collections.Generic;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using LNL = LiteNetLib;

namespace Lidgren.Network
{
    public enum NetIncomingMessageType { StatusChanged, ConnectionApproval, Data, VerboseDebugMessage, DebugMessage, WarningMessage, ErrorMessage }

    /// <summary>
    /// Has fewer states than Lidgren's enum, so the byte values of its members differ from
    /// Lidgren's.
    /// </summary>
    public enum NetConnectionStatus : byte { None, InitiatedConnect, Connected, Disconnected }

    public enum NetDeliveryMethod { ReliableOrdered }

    public class NetPeerConfiguration
    {
        public string AppIdentifier;
        public int Port;

        public NetPeerConfiguration(string appIdentifier)
        {
            AppIdentifier = appIdentifier;
        }
    }

    public class NetOutgoingMessage
    {
        internal readonly NetDataWriter Data = new NetDataWriter();

        public void Write(byte value) => Data.Put(value);
        public void Write(int value) => Data.Put(value);
        public void Write(uint value) => Data.Put(value);
        public void Write(ulong value) => Data.Put(value);
        public void Write(string value) => Data.Put(value);
    }

    public class NetIncomingMessage
    {
        readonly NetDataReader data;
        public NetIncomingMessageType MessageType;
        public NetConnection SenderConnection;

        internal NetIncomingMessage(NetIncomingMessageType type, NetConnection sender, byte[] bytes)
        {
            MessageType = type;
            SenderConnection = sender;
            data = new NetDataReader(bytes);
        }

        public byte ReadByte() => data.GetByte();
        public int ReadInt32() => data.GetInt();
        public uint ReadUInt32() => data.GetUInt();
        public ulong ReadUInt64() => data.GetULong();
        public string ReadString() => data.GetString();
    }

    public class NetConnection
    {
        readonly NetPeer owner;
        internal LNL.NetPeer Peer;
        internal ConnectionRequest Request;
        public NetIncomingMessage RemoteHailMessage;
        public NetConnectionStatus Status;

        internal NetConnection(NetPeer owner)
        {
            this.owner = owner;
        }

        public void Approve(NetOutgoingMessage hail)
        {
            Peer = Request.Accept();
            Peer.Tag = this;
            Peer.Send(hail.Data, DeliveryMethod.ReliableOrdered);
            owner.SetStatus(this, NetConnectionStatus.Connected, "Approved");
        }

        public void Deny(string reason)
        {
            Request.Reject(NetPeer.Text(reason));
        }
    }

    public abstract class NetPeer
    {
        protected readonly NetManager manager;
        readonly EventBasedNetListener listener = new EventBasedNetListener();
        readonly Queue<NetIncomingMessage> queue = new Queue<NetIncomingMessage>();
        public NetPeerConfiguration Configuration;

        protected NetPeer(NetPeerConfiguration config)
        {
            Configuration = config;
            manager = new NetManager(listener);
            listener.ConnectionRequestEvent += OnRequest;
            listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                OnData((NetConnection)peer.Tag, reader.GetRemainingBytes());
                reader.Recycle();
            };
            listener.PeerDisconnectedEvent += (peer, info) =>
            {
                string reason = info.AdditionalData != null && info.AdditionalData.AvailableBytes > 0 ? info.AdditionalData.GetString() : info.Reason.ToString();
                OnDisconnected((NetConnection)peer.Tag, reason);
            };
        }

        public virtual void Start() => manager.Start();

        public NetOutgoingMessage CreateMessage() => new NetOutgoingMessage();

        public NetIncomingMessage ReadMessage()
        {
            if (manager.IsRunning)
                manager.PollEvents();
            return queue.Count > 0 ? queue.Dequeue() : null;
        }

        /// <summary>
        /// Recycle does nothing in this stub; Lidgren returns the message to its pool for reuse.
        /// </summary>
        public void Recycle(NetIncomingMessage msg) { }

        // As in Lidgren, the peer's socket and thread live on after a disconnect, until Shutdown.
        public void Shutdown(string bye)
        {
            NetDataWriter w = Text(bye);
            manager.DisconnectAll(w.Data, 0, w.Length);
            manager.Stop();
        }

        protected virtual void OnRequest(ConnectionRequest request) => request.Reject();

        protected virtual void OnData(NetConnection sender, byte[] bytes)
        {
            Enqueue(new NetIncomingMessage(NetIncomingMessageType.Data, sender, bytes));
        }

        protected virtual void OnDisconnected(NetConnection connection, string reason)
        {
            SetStatus(connection, NetConnectionStatus.Disconnected, reason);
        }

        internal void Enqueue(NetIncomingMessage msg) => queue.Enqueue(msg);

        // StatusChanged carries the status byte and a reason string, as Lidgren's does.
        internal void SetStatus(NetConnection connection, NetConnectionStatus status, string reason)
        {
            connection.Status = status;
            NetDataWriter w = new NetDataWriter();
            w.Put((byte)status);
            w.Put(reason);
            Enqueue(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, connection, w.CopyData()));
        }

        internal static NetDataWriter Text(string text)
        {
            NetDataWriter w = new NetDataWriter();
            w.Put(text);
            return w;
        }
    }

    public class NetClient : NetPeer
    {
        NetConnection server;

        public NetClient(NetPeerConfiguration config) : base(config) { }

        public NetConnectionStatus ConnectionStatus => server == null ? NetConnectionStatus.None : server.Status;

        public NetConnection Connect(string host, int port, NetOutgoingMessage hail)
        {
            NetDataWriter w = Text(Configuration.AppIdentifier);
            w.Put(hail.Data.Data, 0, hail.Data.Length);
            server = new NetConnection(this) { Status = NetConnectionStatus.InitiatedConnect };
            server.Peer = manager.Connect(host, port, w);
            server.Peer.Tag = server;
            return server;
        }

        /// <summary>
        /// Returns nothing and silently drops the message when not connected, where Lidgren returns
        /// a NetSendResult telling the outcome.
        /// </summary>
        public void SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method)
        {
            if (server != null && server.Status == NetConnectionStatus.Connected)
                server.Peer.Send(msg.Data, DeliveryMethod.ReliableOrdered);
        }

        public void Disconnect(string reason)
        {
            if (server == null || server.Status == NetConnectionStatus.Disconnected)
                return;
            server.Peer.Disconnect(Text(reason));
            SetStatus(server, NetConnectionStatus.Disconnected, reason);
        }

        // The first packet of an approved connection is the server's hail.
        protected override void OnData(NetConnection sender, byte[] bytes)
        {
            if (server.Status == NetConnectionStatus.Connected)
            {
                base.OnData(sender, bytes);
                return;
            }
            server.RemoteHailMessage = new NetIncomingMessage(NetIncomingMessageType.Data, server, bytes);
            SetStatus(server, NetConnectionStatus.Connected, "Connected");
        }

        protected override void OnDisconnected(NetConnection connection, string reason)
        {
            if (connection.Status == NetConnectionStatus.Disconnected)
                return;
            base.OnDisconnected(connection, reason);
        }
    }

    public class NetServer : NetPeer
    {
        public NetServer(NetPeerConfiguration config) : base(config) { }

        /// <summary>
        /// Binds only to the loopback addresses; Lidgren binds to the configuration's LocalAddress,
        /// which by default is any address.
        /// </summary>
        public override void Start() => manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, Configuration.Port);

        /// <summary>
        /// The delivery method and sequence channel are ignored and every send goes reliable
        /// ordered, unlike Lidgren, which honours both.
        /// </summary>
        public void SendMessage(NetOutgoingMessage msg, IList<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
        {
            foreach (NetConnection c in recipients)
                c.Peer.Send(msg.Data, DeliveryMethod.ReliableOrdered);
        }

        // A request whose app identifier differs is refused; the others wait for Approve or Deny.
        protected override void OnRequest(ConnectionRequest request)
        {
            if (request.Data.GetString() != Configuration.AppIdentifier)
            {
                request.Reject(Text("Wrong application identifier!"));
                return;
            }
            byte[] hail = request.Data.GetRemainingBytes();
            NetConnection c = new NetConnection(this) { Request = request };
            c.RemoteHailMessage = new NetIncomingMessage(NetIncomingMessageType.Data, c, hail);
            // Every request with the right identifier is queued as ConnectionApproval here;
            // Lidgren delivers that message type only once EnableMessageType turns it on, and
            // otherwise approves by itself.
            Enqueue(new NetIncomingMessage(NetIncomingMessageType.ConnectionApproval, c, hail));
        }
    }
}
