// Part of the stand-in for XNA 4.0's Microsoft.Xna.Framework.Net: System Link sessions between
// copies of the game, over TCP on one address, SOLLEVIA_NET_ADDRESS (default 127.0.0.1, this
// machine). A host listens on the first free port of SOLLEVIA_NET_PORTS (default 31450-31465);
// a search asks each port of that range on that address, and nothing else (no broadcast).
// The gamers form a star: the host relays every packet. TCP makes every send reliable and in
// order. Network threads only queue what arrives; the session's state changes and its events are
// raised in Update, on the caller's thread.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkSession : IDisposable
    {
        const string AddressVariable = "SOLLEVIA_NET_ADDRESS";
        const string PortsVariable = "SOLLEVIA_NET_PORTS";
        const int DefaultFirstPort = 31450;
        const int DefaultLastPort = 31465;
        /// <summary>
        /// Sent with every search and join, so only copies that speak this protocol answer.
        /// </summary>
        const string TitleTag = "Sollevia System Link 1";
        const byte HostId = 1;
        const int AnswerTimeoutMilliseconds = 5000;
        const int SearchTimeoutMilliseconds = 1000;
        static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

        readonly bool isHost;
        readonly int maxGamers;
        readonly int privateGamerSlots;
        readonly object sync = new object();
        readonly Queue<Message> arrived = new Queue<Message>();
        readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        NetworkSessionState state;
        bool disposed;
        bool ended;
        Timer heartbeat;

        // Host only: the listener, the connected clients and the last id given out.
        TcpListener listener;
        readonly List<Connection> clients = new List<Connection>();
        byte lastGamerId = HostId;

        // Clients only: the connection to the host.
        Connection host;

        NetworkSession(bool isHost, int maxGamers, int privateGamerSlots)
        {
            this.isHost = isHost;
            this.maxGamers = maxGamers;
            this.privateGamerSlots = privateGamerSlots;
            SessionProperties = new NetworkSessionProperties();
            AllGamers = new GamerCollection<NetworkGamer>(allGamers);
            RemoteGamers = new GamerCollection<NetworkGamer>(remoteGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(localGamers);
        }

        // Nobody invites, and the host never migrates; the events exist for the game to subscribe.
#pragma warning disable 67
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<HostChangedEventArgs> HostChanged;
#pragma warning restore 67
        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        public bool IsHost
        {
            get { return isHost; }
        }

        public NetworkSessionState SessionState
        {
            get { return state; }
        }

        public bool AllowJoinInProgress { get; set; }
        /// <summary>
        /// Stored but never read: the host never migrates here, whereas XNA can choose a new host
        /// when this is true and the host leaves.
        /// </summary>
        public bool AllowHostMigration { get; set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }

        /// <summary>
        /// Hosts a session for the first of the local gamers, in the lobby, and opens it to
        /// searches and joins.
        /// </summary>
        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            // The sessionType argument is not read. Every type, Local included, hosts over TCP on
            // the configured address, whereas an XNA Local session uses no network at all.
            IPAddress address = Address();
            int firstPort, lastPort;
            Ports(out firstPort, out lastPort);

            // This stub does not check maxGamers or privateGamerSlots, whereas XNA throws
            // ArgumentOutOfRangeException when maxGamers is outside 2 to 31.
            NetworkSession session = new NetworkSession(true, maxGamers, privateGamerSlots);
            if (sessionProperties != null)
            {
                for (int i = 0; i < NetworkSessionProperties.Count; i++)
                {
                    session.SessionProperties[i] = sessionProperties[i];
                }
            }
            session.AddLocalGamer(HostId, First(localGamers));

            for (int port = firstPort; port <= lastPort && session.listener == null; port++)
            {
                TcpListener listener = new TcpListener(address, port);
                try
                {
                    listener.Start();
                    session.listener = listener;
                }
                catch (SocketException)
                {
                }
            }
            if (session.listener == null)
            {
                throw new NetworkException(string.Format("No free port to host a session on {0}, ports {1}-{2} ({3}).", address, firstPort, lastPort, PortsVariable));
            }

            StartThread(session.Accept);
            session.StartHeartbeat();
            return session;
        }

        /// <summary>
        /// Asks every port of the range for a session. The callback runs on the main thread, from
        /// GamerServicesDispatcher.Update, after this method has returned.
        /// </summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            // As in Create, sessionType is ignored, so every type searches the same TCP port
            // range.
            IPAddress address = Address();
            int firstPort, lastPort;
            Ports(out firstPort, out lastPort);
            List<SignedInGamer> gamers = new List<SignedInGamer>(localGamers);

            AsyncCallback postCallback = null;
            if (callback != null)
            {
                postCallback = delegate(IAsyncResult result)
                {
                    GamerServicesDispatcher.Post(delegate { callback(result); });
                };
            }
            StubAsyncResult asyncResult = new StubAsyncResult(postCallback, asyncState);

            StartThread(delegate
            {
                AvailableNetworkSession[] answers = new AvailableNetworkSession[lastPort - firstPort + 1];
                List<Thread> asks = new List<Thread>();
                for (int i = 0; i < answers.Length; i++)
                {
                    int index = i;
                    IPEndPoint endPoint = new IPEndPoint(address, firstPort + i);
                    asks.Add(StartThread(delegate { answers[index] = Ask(endPoint, gamers); }));
                }

                List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
                for (int i = 0; i < answers.Length; i++)
                {
                    asks[i].Join();
                    AvailableNetworkSession session = answers[i];
                    if (session != null && session.OpenPublicGamerSlots >= gamers.Count && Matches(session.SessionProperties, searchProperties))
                    {
                        found.Add(session);
                    }
                }
                asyncResult.Complete(new AvailableNetworkSessionCollection(found), false);
            });

            return asyncResult;
        }

        /// <summary>
        /// Waits for the search to finish and returns what it found.
        /// </summary>
        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return (AvailableNetworkSessionCollection)((StubAsyncResult)result).WaitForResult();
        }

        /// <summary>
        /// Joins a found session with the gamer that searched. It returns once the host has
        /// answered, in the host's state and with all its gamers.
        /// </summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            SignedInGamer gamer = First(availableSession.LocalGamers);
            Connection connection = Connect(availableSession.EndPoint, AnswerTimeoutMilliseconds);
            if (connection == null)
            {
                throw new NetworkException("The session is no longer available.");
            }

            BinaryWriter join = Message.Begin(MessageType.Join);
            join.Write(TitleTag);
            join.Write(gamer.Gamertag);
            connection.Send(Message.End(join));

            BinaryReader answer = Message.Read(connection.Receive());
            MessageType answerType = answer == null ? MessageType.Refused : (MessageType)answer.ReadByte();
            if (answerType != MessageType.Welcome)
            {
                connection.Close();
                throw new NetworkException(answer == null ? "The host did not answer." : answer.ReadString());
            }
            connection.SetReceiveTimeout(0);

            NetworkSession session = new NetworkSession(false, answer.ReadByte(), 0);
            session.host = connection;
            session.state = (NetworkSessionState)answer.ReadByte();
            for (int i = 0; i < NetworkSessionProperties.Count; i++)
            {
                session.SessionProperties[i] = availableSession.SessionProperties[i];
            }
            byte localId = answer.ReadByte();
            int count = answer.ReadByte();
            for (int i = 0; i < count; i++)
            {
                NetworkGamer remote = session.AddRemoteGamer(answer.ReadByte(), answer.ReadString(), connection);
                session.arrived.Enqueue(new Message(MessageType.GamerJoined, remote));
            }
            session.AddLocalGamer(localId, gamer);

            StartThread(session.ReadFromHost);
            session.StartHeartbeat();
            return session;
        }

        public static NetworkSession JoinInvited(IEnumerable<SignedInGamer> localGamers)
        {
            throw new NetworkException("There are no invitations in System Link.");
        }

        public NetworkGamer FindGamerById(byte gamerId)
        {
            foreach (NetworkGamer gamer in allGamers)
            {
                if (gamer.Id == gamerId)
                {
                    return gamer;
                }
            }
            return null;
        }

        /// <summary>
        /// Host only: moves every machine from the lobby to the game. Later calls do nothing.
        /// </summary>
        public void StartGame()
        {
            // Called on a client, this does nothing, whereas XNA's StartGame throws
            // InvalidOperationException when the caller is not the host.
            ChangeState(NetworkSessionState.Lobby, NetworkSessionState.Playing, MessageType.GameStarted);
        }

        /// <summary>
        /// Host only: moves every machine from the game back to the lobby.
        /// </summary>
        public void EndGame()
        {
            ChangeState(NetworkSessionState.Playing, NetworkSessionState.Lobby, MessageType.GameEnded);
        }

        /// <summary>
        /// Applies what has arrived, in order: gamers joining and leaving, state changes and
        /// packets, raising the events. A handler may dispose the session.
        /// </summary>
        public void Update()
        {
            while (!disposed && !ended)
            {
                Message message;
                lock (sync)
                {
                    if (arrived.Count == 0)
                    {
                        return;
                    }
                    message = arrived.Dequeue();
                }
                Apply(message);
            }
        }

        /// <summary>
        /// Leaves the session. A host's leaving ends it for everyone.
        /// </summary>
        public void Dispose()
        {
            List<Connection> connections;
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                connections = new List<Connection>(clients);
                clients.Clear();
                arrived.Clear();
            }

            if (heartbeat != null)
            {
                heartbeat.Dispose();
            }
            if (listener != null)
            {
                listener.Stop();
            }
            if (host != null)
            {
                host.Close();
            }

            BinaryWriter end = Message.Begin(MessageType.SessionEnded);
            end.Write((byte)NetworkSessionEndReason.HostEndedSession);
            byte[] endFrame = Message.End(end);
            foreach (Connection client in connections)
            {
                client.Send(endFrame);
                client.Close();
            }
        }

        internal void Send(PacketWriter data, NetworkGamer recipient)
        {
            byte[] packet = data.TakeData();
            if (disposed || ended || (recipient != null && recipient.IsLocal))
            {
                return;
            }

            byte to = recipient == null ? (byte)0 : recipient.Id;
            byte[] frame = DataFrame(localGamers[0].Id, to, packet);
            if (isHost)
            {
                lock (sync)
                {
                    foreach (Connection client in clients)
                    {
                        if (to == 0 || client.GamerId == to)
                        {
                            client.Send(frame);
                        }
                    }
                }
            }
            else
            {
                host.Send(frame);
            }
        }

        void AddLocalGamer(byte id, SignedInGamer signedInGamer)
        {
            LocalNetworkGamer gamer = new LocalNetworkGamer(this, id, signedInGamer);
            allGamers.Add(gamer);
            localGamers.Add(gamer);
            arrived.Enqueue(new Message(MessageType.GamerJoined, gamer));
        }

        NetworkGamer AddRemoteGamer(byte id, string gamertag, Connection connection)
        {
            NetworkGamer gamer = new NetworkGamer(id, gamertag, false, connection);
            allGamers.Add(gamer);
            remoteGamers.Add(gamer);
            return gamer;
        }

        void ChangeState(NetworkSessionState from, NetworkSessionState to, MessageType type)
        {
            lock (sync)
            {
                if (!isHost || disposed || state != from)
                {
                    return;
                }
                state = to;
                byte[] frame = Message.End(Message.Begin(type));
                foreach (Connection client in clients)
                {
                    client.Send(frame);
                }
                arrived.Enqueue(new Message(type, null));
            }
        }

        void Apply(Message message)
        {
            switch (message.Type)
            {
                case MessageType.GamerJoined:
                {
                    NetworkGamer gamer = message.Gamer;
                    if (gamer == null)
                    {
                        // Joined through the host: the id, then the gamertag.
                        byte id = message.Body.ReadByte();
                        gamer = AddRemoteGamer(id, message.Body.ReadString(), isHost ? FindClient(id) : host);
                    }
                    if (GamerJoined != null)
                    {
                        GamerJoined(this, new GamerJoinedEventArgs(gamer));
                    }
                    break;
                }

                case MessageType.GamerLeft:
                {
                    NetworkGamer gamer = FindGamerById(message.Body.ReadByte());
                    if (gamer != null)
                    {
                        allGamers.Remove(gamer);
                        remoteGamers.Remove(gamer);
                        if (GamerLeft != null)
                        {
                            GamerLeft(this, new GamerLeftEventArgs(gamer));
                        }
                    }
                    break;
                }

                case MessageType.Data:
                {
                    NetworkGamer sender = FindGamerById(message.Body.ReadByte());
                    message.Body.ReadByte();
                    if (sender != null)
                    {
                        Stream body = message.Body.BaseStream;
                        byte[] packet = new byte[body.Length - body.Position];
                        body.ReadExactly(packet);
                        localGamers[0].Deliver(sender, packet);
                    }
                    break;
                }

                case MessageType.GameStarted:
                    // The host's state changed already, in StartGame.
                    if (!isHost)
                    {
                        state = NetworkSessionState.Playing;
                    }
                    if (GameStarted != null)
                    {
                        GameStarted(this, new GameStartedEventArgs());
                    }
                    break;

                case MessageType.GameEnded:
                    if (!isHost)
                    {
                        state = NetworkSessionState.Lobby;
                    }
                    if (GameEnded != null)
                    {
                        GameEnded(this, new GameEndedEventArgs());
                    }
                    break;

                case MessageType.SessionEnded:
                    ended = true;
                    if (SessionEnded != null)
                    {
                        SessionEnded(this, new NetworkSessionEndedEventArgs((NetworkSessionEndReason)message.Body.ReadByte()));
                    }
                    break;
            }
        }

        Connection FindClient(byte id)
        {
            lock (sync)
            {
                return clients.Find(delegate(Connection client) { return client.GamerId == id; });
            }
        }

        /// <summary>
        /// Host: takes connections until the session is disposed.
        /// </summary>
        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                StartThread(delegate { Serve(new Connection(client)); });
            }
        }

        /// <summary>
        /// Host: answers a search, or takes a gamer in and then relays what it sends until it
        /// leaves.
        /// </summary>
        void Serve(Connection connection)
        {
            connection.SetReceiveTimeout(AnswerTimeoutMilliseconds);
            MessageType type;
            string gamertag = null;
            try
            {
                BinaryReader request = Message.Read(connection.Receive());
                type = (MessageType)request.ReadByte();
                if (request.ReadString() != TitleTag)
                {
                    throw new InvalidDataException();
                }
                if (type == MessageType.Join)
                {
                    gamertag = request.ReadString();
                }
            }
            catch (Exception)
            {
                // Nothing, or not this protocol.
                connection.Close();
                return;
            }
            if (gamertag == null)
            {
                if (type == MessageType.Query)
                {
                    connection.Send(Description());
                }
                connection.Close();
                return;
            }

            lock (sync)
            {
                string refusal = null;
                if (disposed)
                {
                    refusal = "The session has ended.";
                }
                else if (clients.Count + 1 >= maxGamers)
                {
                    refusal = "The session is full.";
                }
                else if (state == NetworkSessionState.Playing && !AllowJoinInProgress)
                {
                    refusal = "The game has already started.";
                }
                if (refusal != null)
                {
                    BinaryWriter refused = Message.Begin(MessageType.Refused);
                    refused.Write(refusal);
                    connection.Send(Message.End(refused));
                    connection.Close();
                    return;
                }

                connection.GamerId = NewGamerId();
                BinaryWriter welcome = Message.Begin(MessageType.Welcome);
                welcome.Write((byte)maxGamers);
                welcome.Write((byte)state);
                welcome.Write(connection.GamerId);
                welcome.Write((byte)(clients.Count + 1));
                welcome.Write(HostId);
                welcome.Write(localGamers[0].Gamertag);
                foreach (Connection client in clients)
                {
                    welcome.Write(client.GamerId);
                    welcome.Write(client.Gamertag);
                }
                connection.Send(Message.End(welcome));

                connection.Gamertag = gamertag;
                BinaryWriter joined = Message.Begin(MessageType.GamerJoined);
                joined.Write(connection.GamerId);
                joined.Write(gamertag);
                byte[] joinedFrame = Message.End(joined);
                foreach (Connection client in clients)
                {
                    client.Send(joinedFrame);
                }
                clients.Add(connection);
                arrived.Enqueue(new Message(joinedFrame));
            }
            connection.SetReceiveTimeout(0);

            while (true)
            {
                byte[] frame = connection.Receive();
                BinaryReader message = Message.Read(frame);
                if (message == null)
                {
                    break;
                }
                type = (MessageType)message.ReadByte();
                if (type == MessageType.Data)
                {
                    message.ReadByte();
                    byte to = message.ReadByte();
                    // Relay under the sender's id as the host knows it (the byte after the type).
                    frame[5] = connection.GamerId;
                    lock (sync)
                    {
                        foreach (Connection client in clients)
                        {
                            if (client != connection && (to == 0 || client.GamerId == to))
                            {
                                client.Send(frame);
                            }
                        }
                        if (!disposed && (to == 0 || to == HostId))
                        {
                            arrived.Enqueue(new Message(frame));
                        }
                    }
                }
                else
                {
                    Beat(connection, type, message);
                }
            }

            lock (sync)
            {
                if (clients.Remove(connection))
                {
                    BinaryWriter left = Message.Begin(MessageType.GamerLeft);
                    left.Write(connection.GamerId);
                    byte[] leftFrame = Message.End(left);
                    foreach (Connection client in clients)
                    {
                        client.Send(leftFrame);
                    }
                    arrived.Enqueue(new Message(leftFrame));
                }
            }
            connection.Close();
        }

        /// <summary>
        /// Client: queues what the host sends. When the host goes, the session ends: the host
        /// ended it if it closed the connection, otherwise this machine was disconnected.
        /// </summary>
        void ReadFromHost()
        {
            while (true)
            {
                byte[] frame = host.Receive();
                BinaryReader message = Message.Read(frame);
                if (message == null)
                {
                    break;
                }
                MessageType type = (MessageType)message.ReadByte();
                if (type == MessageType.Ping || type == MessageType.Pong)
                {
                    Beat(host, type, message);
                    continue;
                }
                lock (sync)
                {
                    if (!disposed)
                    {
                        arrived.Enqueue(new Message(frame));
                    }
                }
            }

            BinaryWriter end = Message.Begin(MessageType.SessionEnded);
            end.Write((byte)(host.ClosedByPeer ? NetworkSessionEndReason.HostEndedSession : NetworkSessionEndReason.Disconnected));
            lock (sync)
            {
                if (!disposed)
                {
                    arrived.Enqueue(new Message(Message.End(end)));
                }
            }
        }

        /// <summary>
        /// Answers a ping, or takes the round trip from a pong.
        /// </summary>
        static void Beat(Connection connection, MessageType type, BinaryReader message)
        {
            if (type == MessageType.Ping)
            {
                BinaryWriter pong = Message.Begin(MessageType.Pong);
                pong.Write(message.ReadInt64());
                connection.Send(Message.End(pong));
            }
            else if (type == MessageType.Pong)
            {
                connection.RoundtripTime = Connection.Now - TimeSpan.FromTicks(message.ReadInt64());
            }
        }

        /// <summary>
        /// Pings every connection each second, and closes one that has sent nothing for a while
        /// (which makes its gamer leave, or ends a client's session).
        /// </summary>
        void StartHeartbeat()
        {
            heartbeat = new Timer(delegate
            {
                List<Connection> connections;
                lock (sync)
                {
                    if (disposed)
                    {
                        return;
                    }
                    connections = isHost ? new List<Connection>(clients) : new List<Connection> { host };
                }
                BinaryWriter ping = Message.Begin(MessageType.Ping);
                ping.Write(Connection.Now.Ticks);
                byte[] frame = Message.End(ping);
                foreach (Connection connection in connections)
                {
                    if (connection.Silent)
                    {
                        connection.Close();
                    }
                    else
                    {
                        connection.Send(frame);
                    }
                }
            }, null, HeartbeatInterval, HeartbeatInterval);
        }

        byte NewGamerId()
        {
            while (true)
            {
                // 1..255 in turn, never 0, skipping ids in use.
                lastGamerId = (byte)(lastGamerId % 255 + 1);
                if (lastGamerId != HostId && FindClient(lastGamerId) == null)
                {
                    return lastGamerId;
                }
            }
        }

        /// <summary>
        /// Host: the answer to a search, with the current properties and gamer count.
        /// </summary>
        byte[] Description()
        {
            BinaryWriter description = Message.Begin(MessageType.Description);
            lock (sync)
            {
                int count = clients.Count + 1;
                bool joinable = !disposed && (state == NetworkSessionState.Lobby || AllowJoinInProgress);
                description.Write(localGamers[0].Gamertag);
                description.Write(count);
                description.Write(joinable ? Math.Max(0, maxGamers - privateGamerSlots - count) : 0);
                for (int i = 0; i < NetworkSessionProperties.Count; i++)
                {
                    int? value = SessionProperties[i];
                    description.Write(value.HasValue);
                    description.Write(value.GetValueOrDefault());
                }
            }
            return Message.End(description);
        }

        /// <summary>
        /// Asks one port for a session; null when nobody there hosts one.
        /// </summary>
        static AvailableNetworkSession Ask(IPEndPoint endPoint, IList<SignedInGamer> localGamers)
        {
            Connection connection = Connect(endPoint, SearchTimeoutMilliseconds);
            if (connection == null)
            {
                return null;
            }
            try
            {
                TimeSpan start = Connection.Now;
                BinaryWriter query = Message.Begin(MessageType.Query);
                query.Write(TitleTag);
                connection.Send(Message.End(query));
                BinaryReader answer = Message.Read(connection.Receive());
                if (answer == null || (MessageType)answer.ReadByte() != MessageType.Description)
                {
                    return null;
                }

                AvailableNetworkSession session = new AvailableNetworkSession(endPoint, localGamers);
                session.QualityOfService = new QualityOfService(Connection.Now - start);
                session.HostGamertag = answer.ReadString();
                session.CurrentGamerCount = answer.ReadInt32();
                session.OpenPublicGamerSlots = answer.ReadInt32();
                for (int i = 0; i < NetworkSessionProperties.Count; i++)
                {
                    bool hasValue = answer.ReadBoolean();
                    int value = answer.ReadInt32();
                    session.SessionProperties[i] = hasValue ? value : (int?)null;
                }
                return session;
            }
            catch (Exception)
            {
                // Whatever listens there does not host a session.
                return null;
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// True when every property set in the search has the same value in the session.
        /// </summary>
        static bool Matches(NetworkSessionProperties properties, NetworkSessionProperties search)
        {
            for (int i = 0; search != null && i < NetworkSessionProperties.Count; i++)
            {
                if (search[i].HasValue && search[i] != properties[i])
                {
                    return false;
                }
            }
            return true;
        }

        static Connection Connect(IPEndPoint endPoint, int timeoutMilliseconds)
        {
            TcpClient client = new TcpClient(endPoint.AddressFamily);
            try
            {
                if (client.ConnectAsync(endPoint.Address, endPoint.Port).Wait(timeoutMilliseconds))
                {
                    Connection connection = new Connection(client);
                    connection.SetReceiveTimeout(timeoutMilliseconds);
                    return connection;
                }
            }
            catch (AggregateException)
            {
            }
            client.Close();
            return null;
        }

        static byte[] DataFrame(byte from, byte to, byte[] packet)
        {
            BinaryWriter data = Message.Begin(MessageType.Data);
            data.Write(from);
            data.Write(to);
            data.Write(packet);
            return Message.End(data);
        }

        static SignedInGamer First(IEnumerable<SignedInGamer> gamers)
        {
            foreach (SignedInGamer gamer in gamers)
            {
                return gamer;
            }
            throw new ArgumentException("A session needs a signed-in gamer.");
        }

        static IPAddress Address()
        {
            string value = Environment.GetEnvironmentVariable(AddressVariable);
            if (string.IsNullOrEmpty(value))
            {
                return IPAddress.Loopback;
            }
            IPAddress address;
            if (!IPAddress.TryParse(value, out address))
            {
                throw new NetworkException(string.Format("{0} is not an IP address: {1}", AddressVariable, value));
            }
            return address;
        }

        /// <summary>
        /// SOLLEVIA_NET_PORTS is "first-last" or one port.
        /// </summary>
        static void Ports(out int first, out int last)
        {
            first = DefaultFirstPort;
            last = DefaultLastPort;
            string value = Environment.GetEnvironmentVariable(PortsVariable);
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            string[] parts = value.Split('-');
            if (parts.Length > 2 || !int.TryParse(parts[0], out first) || !int.TryParse(parts[parts.Length - 1], out last)
                || first < 1 || last > 65535 || first > last)
            {
                throw new NetworkException(string.Format("{0} is not a port range such as {1}-{2}: {3}", PortsVariable, DefaultFirstPort, DefaultLastPort, value));
            }
        }

        static Thread StartThread(ThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.IsBackground = true;
            thread.Name = "System Link";
            thread.Start();
            return thread;
        }
    }

    enum MessageType : byte
    {
        Query,
        Description,
        Join,
        Welcome,
        Refused,
        GamerJoined,
        GamerLeft,
        Data,
        GameStarted,
        GameEnded,
        SessionEnded,
        Ping,
        Pong,
    }

    /// <summary>
    /// Something that arrived, waiting for NetworkSession.Update: a received frame, or a gamer
    /// already added whose GamerJoined is still to be raised.
    /// </summary>
    class Message
    {
        public Message(byte[] frame)
        {
            Body = Read(frame);
            Type = (MessageType)Body.ReadByte();
        }

        public Message(MessageType type, NetworkGamer gamer)
        {
            Type = type;
            Gamer = gamer;
        }

        public MessageType Type { get; private set; }
        public BinaryReader Body { get; private set; }
        public NetworkGamer Gamer { get; private set; }

        /// <summary>
        /// Starts a frame: its length (filled in by End), then its type.
        /// </summary>
        public static BinaryWriter Begin(MessageType type)
        {
            BinaryWriter writer = new BinaryWriter(new MemoryStream());
            writer.Write(0);
            writer.Write((byte)type);
            return writer;
        }

        public static byte[] End(BinaryWriter writer)
        {
            byte[] frame = ((MemoryStream)writer.BaseStream).ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            return frame;
        }

        /// <summary>
        /// A reader over a frame without its length, or null for no frame.
        /// </summary>
        public static BinaryReader Read(byte[] frame)
        {
            if (frame == null)
            {
                return null;
            }
            return new BinaryReader(new MemoryStream(frame, 4, frame.Length - 4));
        }
    }

    /// <summary>
    /// One TCP connection carrying length-prefixed frames. Sending never throws: a failed
    /// connection is closed, which its reader sees as the end.
    /// </summary>
    class Connection
    {
        /// <summary>
        /// A peer that has sent nothing, not even a heartbeat, for this long is gone.
        /// </summary>
        static readonly TimeSpan SilenceTimeout = TimeSpan.FromSeconds(10);
        static readonly Stopwatch clock = Stopwatch.StartNew();
        const int MaximumFrameLength = 1 << 20;

        readonly TcpClient client;
        readonly Socket socket;
        readonly NetworkStream stream;
        long lastReceivedTicks;
        long roundtripTicks;
        volatile bool closed;

        public Connection(TcpClient client)
        {
            this.client = client;
            socket = client.Client;
            client.NoDelay = true;
            client.SendTimeout = 5000;
            stream = client.GetStream();
            lastReceivedTicks = Now.Ticks;
        }

        public static TimeSpan Now
        {
            get { return clock.Elapsed; }
        }

        public byte GamerId { get; set; }
        public string Gamertag { get; set; }

        /// <summary>
        /// True when the reading ended because the other end closed the connection.
        /// </summary>
        public bool ClosedByPeer { get; private set; }

        public TimeSpan RoundtripTime
        {
            get { return TimeSpan.FromTicks(Interlocked.Read(ref roundtripTicks)); }
            set { Interlocked.Exchange(ref roundtripTicks, value.Ticks); }
        }

        public bool Silent
        {
            get { return Now.Ticks - Interlocked.Read(ref lastReceivedTicks) > SilenceTimeout.Ticks; }
        }

        public void SetReceiveTimeout(int milliseconds)
        {
            client.ReceiveTimeout = milliseconds;
        }

        public void Send(byte[] frame)
        {
            lock (stream)
            {
                try
                {
                    stream.Write(frame, 0, frame.Length);
                }
                catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// The next whole frame, or null once the connection has ended.
        /// </summary>
        public byte[] Receive()
        {
            try
            {
                byte[] length = new byte[4];
                stream.ReadExactly(length);
                int bodyLength = BinaryPrimitives.ReadInt32LittleEndian(length);
                if (bodyLength < 1 || bodyLength > MaximumFrameLength)
                {
                    return null;
                }
                byte[] frame = new byte[4 + bodyLength];
                length.CopyTo(frame, 0);
                stream.ReadExactly(frame, 4, bodyLength);
                Interlocked.Exchange(ref lastReceivedTicks, Now.Ticks);
                return frame;
            }
            catch (EndOfStreamException)
            {
                ClosedByPeer = !closed;
                return null;
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Ends the connection after what was sent; the other end reads to the end and stops.
        /// Closing twice does nothing more.
        /// </summary>
        public void Close()
        {
            closed = true;
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
            }
            client.Close();
        }
    }
}
