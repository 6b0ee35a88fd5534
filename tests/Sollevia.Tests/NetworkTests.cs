/*
 * Drives a host and a client System Link session inside one process to check finding, joining,
 * gamer ids, packets written and read by the game's extensions, game start, leaving, the host
 * ending the session and a full session refusing a join. Pump is the shared wait: it updates the
 * gamer services dispatcher and the given sessions in rounds until a condition holds or five
 * seconds pass. Receive builds on Pump to wait for and read one packet. Events and data only
 * arrive through these updates, so each wait names the sessions that have to move.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace Sollevia.Tests
{
    /// <summary>
    /// Two System Link sessions of this process, a host and a client, on 127.0.0.1.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Every session here is created and searched for with this one list, holding the gamer
        /// signed in at PlayerIndex.One; it is filled once, when the class is first used.
        /// </summary>
        static readonly List<SignedInGamer> gamers = new List<SignedInGamer> { Gamer.SignedInGamers[PlayerIndex.One] };

        /// <summary>
        /// xUnit makes a new instance for each test, so the port range is set again before every
        /// test.
        /// </summary>
        public NetworkTests()
        {
            // Ports of their own, so a copy of the game running on this machine is not found.
            Environment.SetEnvironmentVariable("SOLLEVIA_NET_PORTS", "31490-31493");
        }

        [Fact]
        public void HostFindJoinExchangeStartAndLeave()
        {
            // Eight slots with no private ones; the host's own gamer takes one, which is why the
            // search result below reports seven open public slots.
            using (NetworkSession host = NetworkSession.Create(NetworkSessionType.SystemLink, gamers, 8, 0, null))
            {
                // TeamDeathMatch here matches the search properties below; the version is read
                // back from the found session.
                host.SessionProperties[(int)SessionProperty.GameMode] = (int)GameModeType.TeamDeathMatch;
                host.SessionProperties[(int)SessionProperty.Version] = NetworkManager.Version;
                List<NetworkGamer> hostJoined = new List<NetworkGamer>();
                host.GamerJoined += (sender, e) => hostJoined.Add(e.Gamer);

                // Find: the callback comes later, on this thread, from the dispatcher.
                NetworkSessionProperties search = new NetworkSessionProperties();
                search[(int)SessionProperty.GameMode] = (int)GameModeType.TeamDeathMatch;
                bool called = false;
                // The callback only sets a flag; EndFind is called after Pump has run the
                // dispatcher until the flag is set.
                IAsyncResult find = NetworkSession.BeginFind(NetworkSessionType.SystemLink, gamers, search, result => called = true, null);
                Assert.False(called);
                Pump(() => called);
                AvailableNetworkSessionCollection found = NetworkSession.EndFind(find);
                AvailableNetworkSession available = Assert.Single(found);
                Assert.Equal(gamers[0].Gamertag, available.HostGamertag);
                Assert.Equal(1, available.CurrentGamerCount);
                Assert.Equal(7, available.OpenPublicGamerSlots);
                Assert.Equal(NetworkManager.Version, available.SessionProperties[(int)SessionProperty.Version]);

                // Right after Join the client already lists both gamers, while the host learns of
                // the client only through GamerJoined, so both sessions are pumped.
                using (NetworkSession client = NetworkSession.Join(available))
                {
                    // The search results are disposed while the joined client stays in use for the
                    // rest of the test.
                    found.Dispose();
                    Assert.False(client.IsHost);
                    Assert.Equal(2, client.AllGamers.Count);
                    // The host's own gamer is the first join it reports, so a count of two means
                    // the client has arrived, and hostJoined[1] is the client as the host sees it.
                    Pump(() => hostJoined.Count == 2, host, client);

                    // The ids agree and are not 0.
                    LocalNetworkGamer clientGamer = client.LocalGamers[0];
                    // Each side has a single remote gamer, so index 0 is the peer and the ids can
                    // be compared across the two sessions.
                    NetworkGamer clientOnHost = host.RemoteGamers[0];
                    Assert.Same(clientOnHost, hostJoined[1]);
                    Assert.NotEqual(0, clientGamer.Id);
                    Assert.Equal(clientGamer.Id, clientOnHost.Id);
                    Assert.Equal(host.LocalGamers[0].Id, client.RemoteGamers[0].Id);

                    // A packet each way, written and read by the game's extensions.
                    PacketWriter writer = new PacketWriter();
                    PacketReader reader = new PacketReader();
                    writer.Write(PacketType.PlayerUpdate);
                    writer.WriteVelocity(new Vector3(10, -20, 30));
                    // SendData empties the writer, as the Length check shows, so the same writer
                    // is reused for the reply below.
                    clientGamer.SendData(writer, SendDataOptions.InOrder);
                    Assert.Equal(0, writer.Length);
                    // Receive also pumps the client, which is the sender, and returns the gamer
                    // the host reports as sender, which must be the host's view of the client.
                    Assert.Same(clientOnHost, Receive(host, reader, client));
                    Assert.Equal(PacketType.PlayerUpdate, reader.ReadPacketType());
                    // Z is compared only to one decimal place; Position equal to Length shows the
                    // reader took exactly what was written.
                    Assert.Equal(30, reader.ReadVelocity().Z, 1);
                    Assert.Equal(reader.Length, reader.Position);

                    writer.Write(PacketType.GameSettings);
                    writer.WriteNormal(Vector3.Up);
                    // Sent only to the client gamer, reliably and in order; on the client the
                    // sender is its only remote gamer, the host.
                    host.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder, clientOnHost);
                    Assert.Same(client.RemoteGamers[0], Receive(client, reader, host));
                    Assert.Equal(PacketType.GameSettings, reader.ReadPacketType());
                    Assert.Equal(1, reader.ReadNormal().Y, 3);

                    // Start: once, in the Playing state on both.
                    int started = 0;
                    // The state is checked inside the handler, so Playing must already be set when
                    // GameStarted fires on either side.
                    EventHandler<GameStartedEventArgs> onStarted = (sender, e) =>
                    {
                        Assert.Equal(NetworkSessionState.Playing, ((NetworkSession)sender).SessionState);
                        started++;
                    };
                    host.GameStarted += onStarted;
                    client.GameStarted += onStarted;
                    // StartGame is called twice; the count must still be 2, one per session, after
                    // the extra pumping below.
                    host.StartGame();
                    host.StartGame();
                    Pump(() => started == 2, host, client);
                    // The sleep and one more unconditional round of updates give a duplicate event
                    // time to arrive before the count is checked.
                    Thread.Sleep(100);
                    Pump(() => true, host, client);
                    Assert.Equal(2, started);

                    // Leave.
                    NetworkGamer left = null;
                    host.GamerLeft += (sender, e) => left = e.Gamer;
                    // Disposing the client is how it leaves; only the host is pumped afterwards,
                    // since the client session is gone.
                    client.Dispose();
                    Pump(() => left != null, host);
                    Assert.Same(clientOnHost, left);
                    // Only the host's own gamer remains.
                    Assert.Single(host.AllGamers);
                }
            }
        }

        [Fact]
        public void PacketsFromANewGamerComeInOrderAfterItHasJoined()
        {
            using (NetworkSession host = NetworkSession.Create(NetworkSessionType.SystemLink, gamers, 8, 0, null))
            using (NetworkSession client = NetworkSession.Join(FindOne()))
            {
                PacketWriter writer = new PacketWriter();
                // Each packet carries only its index, since every SendData empties the writer.
                for (int i = 0; i < 200; i++)
                {
                    writer.Write(i);
                    client.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
                }

                bool dataBeforeJoin = true;
                // Starts true so the test fails if the join is never raised; registered before the
                // first Pump, it records whether the host already had a packet waiting when the
                // client's join was reported, which must be false.
                host.GamerJoined += (sender, e) => dataBeforeJoin = host.LocalGamers[0].IsDataAvailable;
                PacketReader reader = new PacketReader();
                // Each Receive pumps only the host and reads one packet whose int must equal the
                // loop index, so all 200 arrive once and in send order.
                for (int i = 0; i < 200; i++)
                {
                    Receive(host, reader);
                    Assert.Equal(i, reader.ReadInt32());
                }
                Assert.False(dataBeforeJoin);
            }
        }

        [Fact]
        public void HostLeavingEndsTheClientsSession()
        {
            // Both sessions are disposed by hand: the host to end the session, the client inside
            // its own SessionEnded handler.
            NetworkSession host = NetworkSession.Create(NetworkSessionType.SystemLink, gamers, 8, 0, null);
            NetworkSession client = NetworkSession.Join(FindOne());
            NetworkSessionEndReason? reason = null;
            client.SessionEnded += (sender, e) =>
            {
                reason = e.EndReason;
                // As the game does, from inside Update.
                client.Dispose();
            };
            host.Dispose();
            // Only the client is pumped; the host is already disposed, and the end reason reaches
            // the client through its Update.
            Pump(() => reason != null, client);
            Assert.Equal(NetworkSessionEndReason.HostEndedSession, reason);
        }

        [Fact]
        public void AFullSessionRefusesAJoin()
        {
            // Two slots: the host's gamer and one client fill them, so a second Join on the same
            // found session must throw NetworkException.
            using (NetworkSession host = NetworkSession.Create(NetworkSessionType.SystemLink, gamers, 2, 0, null))
            {
                AvailableNetworkSession available = FindOne();
                using (NetworkSession client = NetworkSession.Join(available))
                {
                    Assert.Throws<NetworkException>(() => NetworkSession.Join(available));
                }
            }
        }

        static AvailableNetworkSession FindOne()
        {
            // No property filter, so any session found counts; EndFind is called without Pump,
            // which by the IAsyncResult pattern waits for the search to finish.
            IAsyncResult find = NetworkSession.BeginFind(NetworkSessionType.SystemLink, gamers, null, null, null);
            return Assert.Single(NetworkSession.EndFind(find));
        }

        /// <summary>
        /// Updates the sessions and runs the dispatched callbacks until the condition holds.
        /// </summary>
        static void Pump(Func<bool> condition, params NetworkSession[] sessions)
        {
            // The five seconds cover the whole wait; the condition is tested after each full round
            // of updates, so even one already true costs a round, and a timeout fails the test
            // with "Timed out".
            Stopwatch time = Stopwatch.StartNew();
            while (true)
            {
                GamerServicesDispatcher.Update();
                foreach (NetworkSession session in sessions)
                {
                    session.Update();
                }
                if (condition())
                {
                    return;
                }
                Assert.True(time.Elapsed < TimeSpan.FromSeconds(5), "Timed out");
                Thread.Sleep(5);
            }
        }

        static NetworkGamer Receive(NetworkSession session, PacketReader reader, params NetworkSession[] others)
        {
            // The session being read is added to the others so the senders are updated too;
            // reading always goes through its first local gamer.
            List<NetworkSession> sessions = new List<NetworkSession>(others) { session };
            Pump(() => session.LocalGamers[0].IsDataAvailable, sessions.ToArray());
            NetworkGamer sender;
            session.LocalGamers[0].ReceiveData(reader, out sender);
            return sender;
        }
    }
}
