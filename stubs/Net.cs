// PLACEHOLDER surface of Microsoft.Xna.Framework.Net (to be replaced by the working replacement).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }
    public enum NetworkSessionState { Lobby, Playing, Ended }
    public enum NetworkSessionEndReason { ClientSignedOut, HostEndedSession, RemovedByHost, Disconnected }
    [Flags]
    public enum SendDataOptions { None = 0, Reliable = 1, InOrder = 2, ReliableInOrder = 3, Chat = 4 }

    public class NetworkException : Exception
    {
        public NetworkException(string message) : base(message) { }
    }

    public class NetworkGamer : Gamer
    {
        public byte Id { get { throw new NotImplementedException(); } }
        public bool IsLocal { get { throw new NotImplementedException(); } }
        public bool IsTalking { get { return false; } }
        public bool HasVoice { get { return false; } }
        public TimeSpan RoundtripTime { get { throw new NotImplementedException(); } }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        public bool IsDataAvailable { get { throw new NotImplementedException(); } }
        public SignedInGamer SignedInGamer { get { throw new NotImplementedException(); } }
        public int ReceiveData(PacketReader data, out NetworkGamer sender) { throw new NotImplementedException(); }
        public void SendData(PacketWriter data, SendDataOptions options) { throw new NotImplementedException(); }
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient) { throw new NotImplementedException(); }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : NetworkGamer
    {
        public GamerCollection(IList<T> list) : base(list) { }
    }

    public class NetworkSessionProperties
    {
        public int? this[int index] { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    }

    public class QualityOfService
    {
        public TimeSpan AverageRoundtripTime { get { throw new NotImplementedException(); } }
    }

    public class AvailableNetworkSession
    {
        public int CurrentGamerCount { get { throw new NotImplementedException(); } }
        public int OpenPublicGamerSlots { get { throw new NotImplementedException(); } }
        public string HostGamertag { get { throw new NotImplementedException(); } }
        public QualityOfService QualityOfService { get { throw new NotImplementedException(); } }
        public NetworkSessionProperties SessionProperties { get { throw new NotImplementedException(); } }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        public AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list) : base(list) { }
        public void Dispose() { }
    }

    public class GamerJoinedEventArgs : EventArgs { public NetworkGamer Gamer { get { throw new NotImplementedException(); } } }
    public class GamerLeftEventArgs : EventArgs { public NetworkGamer Gamer { get { throw new NotImplementedException(); } } }
    public class HostChangedEventArgs : EventArgs
    {
        public NetworkGamer OldHost { get { throw new NotImplementedException(); } }
        public NetworkGamer NewHost { get { throw new NotImplementedException(); } }
    }
    public class GameStartedEventArgs : EventArgs { }
    public class GameEndedEventArgs : EventArgs { }
    public class NetworkSessionEndedEventArgs : EventArgs { public NetworkSessionEndReason EndReason { get { throw new NotImplementedException(); } } }
    public class InviteAcceptedEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get { throw new NotImplementedException(); } }
        public bool IsCurrentSession { get { throw new NotImplementedException(); } }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }
        public int Length { get { throw new NotImplementedException(); } }
        public int Position { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public Color ReadColor() { throw new NotImplementedException(); }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }
        public int Length { get { throw new NotImplementedException(); } }
        public int Position { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public void Write(Color value) { throw new NotImplementedException(); }
    }

    public class NetworkSession : IDisposable
    {
        public static NetworkSession Create(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties) { throw new NotImplementedException(); }
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, IEnumerable<SignedInGamer> localGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState) { throw new NotImplementedException(); }
        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result) { throw new NotImplementedException(); }
        public static NetworkSession Join(AvailableNetworkSession availableSession) { throw new NotImplementedException(); }
        public static NetworkSession JoinInvited(IEnumerable<SignedInGamer> localGamers) { throw new NotImplementedException(); }
        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;

        public bool IsHost { get { throw new NotImplementedException(); } }
        public NetworkSessionState SessionState { get { throw new NotImplementedException(); } }
        public bool AllowJoinInProgress { get; set; }
        public bool AllowHostMigration { get; set; }
        public NetworkSessionProperties SessionProperties { get { throw new NotImplementedException(); } }
        public GamerCollection<NetworkGamer> AllGamers { get { throw new NotImplementedException(); } }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get { throw new NotImplementedException(); } }
        public GamerCollection<NetworkGamer> RemoteGamers { get { throw new NotImplementedException(); } }
        public NetworkGamer FindGamerById(byte gamerId) { throw new NotImplementedException(); }
        public void StartGame() { throw new NotImplementedException(); }
        public void EndGame() { throw new NotImplementedException(); }
        public void Update() { throw new NotImplementedException(); }
        public void Dispose() { }

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<HostChangedEventArgs> HostChanged;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
    }
}
