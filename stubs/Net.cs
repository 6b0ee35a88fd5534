// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Net, which MonoGame does not have: the gamers,
// packets, session properties and search results of a System Link session. Only the members the
// game calls exist. The session itself and its transport are in NetSession.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType
    {
        Local,
        SystemLink,
        PlayerMatch,
        Ranked,
    }

    public enum NetworkSessionState
    {
        Lobby,
        Playing,
    }

    public enum NetworkSessionEndReason
    {
        ClientSignedOut,
        HostEndedSession,
        RemovedByHost,
        Disconnected,
    }

    /// <summary>
    /// Every packet travels reliably and in order here, which meets all of these options.
    /// </summary>
    [Flags]
    public enum SendDataOptions
    {
        None = 0,
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = 3,
        Chat = 4,
    }

    public class NetworkException : Exception
    {
        public NetworkException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// A gamer in a session. There is one object per gamer per session; its Id is given by the
    /// host, is never 0 and is the same on every machine.
    /// </summary>
    public class NetworkGamer : Gamer
    {
        readonly bool isLocal;
        readonly Connection connection;

        internal NetworkGamer(byte id, string gamertag, bool isLocal, Connection connection)
        {
            Id = id;
            Gamertag = gamertag;
            this.isLocal = isLocal;
            this.connection = connection;
        }

        public byte Id { get; private set; }

        public bool IsLocal
        {
            get { return isLocal; }
        }

        public bool IsTalking
        {
            get { return false; }
        }

        public bool HasVoice
        {
            get { return false; }
        }

        /// <summary>
        /// The last measured round trip to this gamer's machine, or through the host to it.
        /// </summary>
        public TimeSpan RoundtripTime
        {
            get { return connection == null ? TimeSpan.Zero : connection.RoundtripTime; }
        }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        readonly NetworkSession session;
        readonly Queue<KeyValuePair<NetworkGamer, byte[]>> received = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, byte id, SignedInGamer signedInGamer)
            : base(id, signedInGamer.Gamertag, true, null)
        {
            this.session = session;
            SignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer { get; private set; }

        public bool IsDataAvailable
        {
            get { return received.Count > 0; }
        }

        /// <summary>
        /// Puts the oldest packet into the reader (position 0, length the packet's size).
        /// </summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            if (received.Count == 0)
            {
                throw new InvalidOperationException("No data is available.");
            }
            KeyValuePair<NetworkGamer, byte[]> packet = received.Dequeue();
            data.SetData(packet.Value);
            sender = packet.Key;
            return packet.Value.Length;
        }

        /// <summary>
        /// Sends the writer's contents to every other gamer and empties the writer.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            session.Send(data, null);
        }

        /// <summary>
        /// Sends the writer's contents to one gamer and empties the writer.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            session.Send(data, recipient);
        }

        internal void Deliver(NetworkGamer sender, byte[] data)
        {
            received.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, data));
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : NetworkGamer
    {
        internal GamerCollection(IList<T> list)
            : base(list)
        {
        }
    }

    /// <summary>
    /// Eight integer slots, each possibly unset. A host's properties are read by searches while
    /// the game changes them.
    /// </summary>
    public class NetworkSessionProperties
    {
        internal const int Count = 8;
        readonly int?[] values = new int?[Count];

        public int? this[int index]
        {
            get
            {
                lock (values)
                {
                    return values[index];
                }
            }
            set
            {
                lock (values)
                {
                    values[index] = value;
                }
            }
        }
    }

    public class QualityOfService
    {
        internal QualityOfService(TimeSpan averageRoundtripTime)
        {
            AverageRoundtripTime = averageRoundtripTime;
        }

        public TimeSpan AverageRoundtripTime { get; private set; }
    }

    /// <summary>
    /// A session found by NetworkSession.BeginFind, as its host described it.
    /// </summary>
    public class AvailableNetworkSession
    {
        internal AvailableNetworkSession(IPEndPoint endPoint, IList<SignedInGamer> localGamers)
        {
            EndPoint = endPoint;
            LocalGamers = localGamers;
            SessionProperties = new NetworkSessionProperties();
        }

        internal IPEndPoint EndPoint { get; private set; }
        internal IList<SignedInGamer> LocalGamers { get; private set; }

        public int CurrentGamerCount { get; internal set; }
        public int OpenPublicGamerSlots { get; internal set; }
        public string HostGamertag { get; internal set; }
        public QualityOfService QualityOfService { get; internal set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list)
            : base(list)
        {
        }

        /// <summary>
        /// Holds nothing open; a session joined from the list is not affected.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        internal GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    /// <summary>
    /// Never raised: the host does not migrate.
    /// </summary>
    public class HostChangedEventArgs : EventArgs
    {
        public NetworkGamer OldHost { get; private set; }
        public NetworkGamer NewHost { get; private set; }
    }

    public class GameStartedEventArgs : EventArgs
    {
    }

    public class GameEndedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        internal NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason)
        {
            EndReason = endReason;
        }

        public NetworkSessionEndReason EndReason { get; private set; }
    }

    /// <summary>
    /// Never raised: there are no invitations in System Link.
    /// </summary>
    public class InviteAcceptedEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
        public bool IsCurrentSession { get; private set; }
    }

    /// <summary>
    /// Reads one received packet. It is refilled by LocalNetworkGamer.ReceiveData.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        public PacketReader()
            : base(new MemoryStream())
        {
        }

        public int Length
        {
            get { return (int)BaseStream.Length; }
        }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public Color ReadColor()
        {
            Color color = new Color();
            color.PackedValue = ReadUInt32();
            return color;
        }

        internal void SetData(byte[] data)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }
    }

    /// <summary>
    /// Collects one packet. Sending it empties the writer. There is deliberately no Write(object)
    /// or generic Write, which would take the place of the game's own Write extensions.
    /// </summary>
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter()
            : base(new MemoryStream())
        {
        }

        public int Length
        {
            get { return (int)BaseStream.Length; }
        }

        public int Position
        {
            get { return (int)BaseStream.Position; }
            set { BaseStream.Position = value; }
        }

        public void Write(Color value)
        {
            Write(value.PackedValue);
        }

        /// <summary>
        /// Returns the packet written so far and empties the writer.
        /// </summary>
        internal byte[] TakeData()
        {
            Flush();
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] data = stream.ToArray();
            stream.SetLength(0);
            return data;
        }
    }
}
