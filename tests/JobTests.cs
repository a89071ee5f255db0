/*
 * Runs jobs end to end over loopback, plus direct calls into the serializers, snapshot buffers,
 * command lexer, engine and entity table. StartServer builds a GameServer with a Ball template and
 * one started room that each connecting client joins, and Connect builds a client with the same
 * template and a connect token signed with a chosen key. Each network test registers event
 * handlers that set locals, then polls those locals with WaitFor. RewindRoom and RestoreRoom call
 * the room's rewind methods from OnTick at fixed tick counts. Most tests stop the server in a
 * finally block; RecordedSnapshotsLoadBack stops it before reading the file back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using NetcodeIO.NET;
using Neon.Core;
using Neon.Core.Client;
using Neon.Core.Entities;
using Neon.Core.GameEngine;
using Neon.Core.IO;
using Neon.Core.Server;
using Neon.Core.Server.CommandSystem;
using Neon.Core.Snapshot;
using Neon.Core.Utils;
using Neon.Debug;
using Neon.Example;
using Xunit;

namespace Neon.Tests
{
    // The jobs the routines of src/Debug/Tests.cs do not reach, through a server, room and client joined as the example joins them.
    public class JobTests
    {
        /// <summary>
        /// Shared by the server and every token from Connect; ForeignTokenFailsToConnect changes
        /// one byte of a copy to get a key the server rejects.
        /// </summary>
        static readonly byte[] Key = new byte[32];

        /// <summary>
        /// Polls every 10 ms until the condition holds or the time runs out, then checks the
        /// condition once more, so the result is the state at the end. Assert.False(WaitFor(...,
        /// 1)) uses this to show that something did not happen within a second.
        /// </summary>
        static bool WaitFor(Func<bool> condition, double seconds = 5)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(10);
            return condition();
        }

        /// <summary>
        /// Connect reads the port back from server.Port instead of assuming one.
        /// </summary>
        static GameServer StartServer<TRoom>(out TRoom room, string outputFile = null) where TRoom : ServerRoomBase, new()
        {
            var server = new GameServer(4, "127.0.0.1", 0, 1, Key);
            server.EntityTable.RegisterEntityTemplate(new Ball());
            room = server.AddRoom<TRoom>(30, null, outputFile);
            // C# lambdas cannot capture an out parameter, so the handler below captures this local
            // copy.
            TRoom joined = room;
            // Attached before Start, so the first client to connect is already routed into the
            // room.
            server.OnClientConnected += client => joined.AddClient(client);
            server.Start();
            room.Start();
            return server;
        }

        static GameClient Connect(GameServer server, byte[] key = null)
        {
            // The client registers Ball in the same order as the server, so spawn ID 0 names Ball
            // on both sides.
            var client = new GameClient(true, new ConsoleLogger());
            client.EntityTable.RegisterEntityTemplate(new Ball());
            client.Connect(new TokenFactory(1, key ?? Key).GenerateConnectToken(
                new[] { new IPEndPoint(IPAddress.Loopback, server.Port) }, 30, 1, 7, 0, new byte[256]));
            return client;
        }

        [Fact]
        public void RoomJoinReplicatesEntityAndLeaveDespawnsIt()
        {
            var server = StartServer(out BallRoom room);
            var client = Connect(server);
            Ball ball = null;
            float firstX = 0, lastX = 0;
            bool joined = false, left = false, despawned = false;
            client.OnJoinedRoom += (state, reader) => joined = true;
            client.OnPostEntitySpawned += e => { ball = (Ball)e; firstX = ball.X; };
            client.OnEntitySnapshotReceived += e => lastX = ((Ball)e).X;
            client.OnLeftRoom += () => left = true;
            client.OnEntityDespawned += e => despawned = e == ball;
            try
            {
                // lastX must pass firstX by more than 0.2, which proves that snapshot updates
                // arrived after the spawn and not just the spawn itself.
                Assert.True(WaitFor(() => joined && ball != null && lastX > firstX + 0.2f), "no join or no snapshot updates");
                Assert.Equal(1u, ball.NetworkID.Value);
                // Removal is driven from the server side; the client must see both OnLeftRoom and
                // the despawn of the same entity it spawned.
                room.RemoveClient(server.RemoteClients[0]);
                Assert.True(WaitFor(() => left && despawned), "leaving the room did not despawn the entity");
            }
            finally { client.Disconnect(); server.Stop(); }
        }

        [Fact]
        public void ClientMovedToAnotherRoomReceivesThatRoomsStates()
        {
            var server = StartServer(out BallRoom first);
            // This room gets no OnClientConnected handler, so clients enter it only through the
            // explicit AddClient below; its ball is moved to 100 before it starts.
            var second = server.AddRoom<BallRoom>(30);
            second.Ball.X = 100f;
            second.Start();
            var client = Connect(server);
            bool left = false;
            Ball ball = null;
            client.OnPostEntitySpawned += e => ball = (Ball)e;
            client.OnLeftRoom += () => left = true;
            try
            {
                Assert.True(WaitFor(() => ball != null));
                first.RemoveClient(server.RemoteClients[0]);
                Assert.True(WaitFor(() => left));
                Assert.Null(server.RemoteClients[0].LastAckedSnapshot); // no base for the next room's deltas
                second.AddClient(server.RemoteClients[0]);
                // The spawn handler runs again after the move and replaces ball, so X above 100.5
                // can only come from the second room's ball advancing.
                Assert.True(WaitFor(() => ball.X > 100.5f), "the second room sends no updates");
                // The states the second room sends hold its own ball alone.
                WorldSnapshot sent = server.RemoteClients[0].LastAckedSnapshot;
                // Each state in the newest acked snapshot lies between 100 and the second room's
                // current X, so none of the first room's states leaked into it.
                Assert.All(sent.States, s => Assert.InRange(((BallState)s._state).X, 100f, second.Ball.X));
            }
            finally { client.Disconnect(); server.Stop(); }
        }

        [Fact]
        public void PingMeasuresRoundTripOnBothSides()
        {
            var server = StartServer(out BallRoom room);
            var client = Connect(server);
            try
            {
                Assert.True(WaitFor(() => client.RTT > 0 && server.RemoteClients.Count == 1 && server.RemoteClients[0].RTT > 0));
                // A loose upper bound, so a broken measurement that reports a huge value fails the
                // test.
                Assert.True(client.RTT < 1000);
            }
            finally { client.Disconnect(); server.Stop(); }
        }

        [Fact]
        public void ForeignTokenFailsToConnect()
        {
            var server = StartServer(out BallRoom room);
            var wrongKey = new byte[32];
            wrongKey[0] = 1;
            var client = Connect(server, wrongKey);
            ConnectionStatus? failed = null;
            // The handler is attached after Connect, so the test relies on the failure being
            // raised later, not inside Connect.
            client.OnConnectionFailed += (status, message) => failed = status;
            try
            {
                Assert.True(WaitFor(() => failed.HasValue));
                // A wrong key is expected to show up as a timeout, with the server never
                // registering a client.
                Assert.Equal(ConnectionStatus.TimedOut, client.Status);
                Assert.Empty(server.RemoteClients);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void SuspendedClientThatLeftIsNotRegisteredButApprovedOneDisconnects()
        {
            var server = StartServer(out BallRoom room);
            ServerClientApproval held = null;
            var connected = new List<IServerClient>();
            IServerClient disconnected = null;
            // Only the first approval is suspended and kept; any later client is approved at once
            // because held is then set.
            server.OnApproveClient += approval => { if (held == null) { approval.Suspend(); held = approval; } };
            server.OnClientConnected += c => connected.Add(c);
            server.OnClientDisconnected += c => disconnected = c;
            var suspended = Connect(server);
            try
            {
                Assert.True(WaitFor(() => held != null));
                suspended.Disconnect();
                // Gives the server time to notice the client has gone before the held approval is
                // released.
                Thread.Sleep(500);
                held.Approve();
                // Asserted false: approving a client that has already left must not raise
                // OnClientConnected within a second.
                Assert.False(WaitFor(() => connected.Count > 0, 1), "a client that left was registered");
                Assert.Empty(server.RemoteClients);

                var approved = Connect(server);
                Assert.True(WaitFor(() => connected.Count == 1));
                approved.Disconnect();
                // The disconnect event must name the very client that connected, and the server's
                // list must be empty again.
                Assert.True(WaitFor(() => disconnected == connected[0] && server.RemoteClients.Count == 0));
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void RecordedSnapshotsLoadBack()
        {
            string file = Path.GetTempFileName();
            // The room records its snapshots to the temporary file; about half a second of ticks
            // must yield more than five.
            var server = StartServer(out BallRoom room, file);
            Thread.Sleep(500);
            server.Stop();

            var buffer = new SerializableSnapshotBuffer();
            var table = new EntityTable();
            table.RegisterEntityTemplate(new Ball());
            using (var stream = File.OpenRead(file))
                buffer.Load(stream, table);
            File.Delete(file);

            Assert.True(buffer.SnapshotCount > 5);
            WorldSnapshot last = buffer.FindRelative(0);
            Assert.Single(last.EntityList);
            // Offset 0 is treated as the newest and SnapshotCount - 1 as the oldest; BallRoom's
            // ball moves forward, so the newest X is larger.
            Assert.True(((BallState)last.States[0]._state).X > ((BallState)buffer.FindRelative(buffer.SnapshotCount - 1).States[0]._state).X);

            // A state whose entity was taken out of the list is not written, so the states after it still read back.
            var snapshot = WorldSnapshot.Get((ushort)1);
            foreach (uint id in new uint[] { 1, 2 })
                snapshot.AddEntity(new Ball { NetworkID = new NetworkEntityID(id), X = id }, null, true, true);
            snapshot.RemoveInfoByNetworkID(new NetworkEntityID(1));
            var writer = DataWriter.Get();
            snapshot.Serialize(writer);
            writer.Flush();
            var read = WorldSnapshot.Get();
            read.Deserialize(DataReader.Get(writer.BaseWriter.InternalBuffer), table);
            // Only entity 2's state comes back; had entity 1's orphaned state been written, the
            // read would have gone wrong.
            Assert.Equal(2f, ((BallState)Assert.Single(read.States)._state).X);
        }

        [Fact]
        public void CapturedMessageIsCopiedIntoEachBuffer()
        {
            var stream = new MemoryStream();
            // The recording buffer writes to an in-memory stream so the test can load the bytes
            // back without a file.
            var recording = new SerializableSnapshotBuffer(stream, 2);
            var plain = new SnapshotBuffer(8);
            var other = new SnapshotBuffer(8);
            var buffers = new SnapshotBufferContainer(new ISnapshotBuffer[] { plain, other, recording });
            buffers.AddSnapshot(WorldSnapshot.Get((ushort)1));
            var message = ByteBuffer.Get(new byte[] { 1, 2, 3 }, 3);
            buffers.CaptureMessage(message, 0.5);
            // Disposed right after capture, so each buffer must keep its own copy; the bytes are
            // compared after this point.
            message.Dispose();
            buffers.AddSnapshot(WorldSnapshot.Get((ushort)2)); // fills the recording buffer's group
            buffers.CaptureMessage(ByteBuffer.Get(new byte[] { 4 }, 1), 0.75);
            recording.Close();

            var loaded = new SerializableSnapshotBuffer();
            loaded.Load(new MemoryStream(stream.ToArray()), new EntityTable());
            // Snapshot 2, the newest, holds only the message captured after it was added.
            Assert.Equal(0.75, Assert.Single(loaded.FindRelative(0).CapturedMessages).Timestamp);
            // Each plain buffer holds its own snapshot, so each holds the message once.
            foreach (var captured in new ISnapshotBuffer[] { plain, other, loaded }.Select(b => Assert.Single(b.FindRelative(1).CapturedMessages)))
            {
                Assert.Equal(0.5, captured.Timestamp);
                // InternalBuffer can be longer than the message, so only its first Length bytes
                // are compared.
                Assert.Equal(new byte[] { 1, 2, 3 }, captured.Message.InternalBuffer.Take(captured.Message.Length));
            }
        }

        /// <summary>
        /// Moves its ball by 1 each tick and, on the 20th tick, records X, rewinds 10 snapshots and
        /// records X again. If the ball starts at 0, Before is 20 and Rewound is 9.
        /// </summary>
        public sealed class RewindRoom : ServerRoomBase
        {
            public Ball Ball;
            public float Before, Rewound;
            int _ticks;

            public override void OnRoomStarted()
            {
                Ball = Server.EntityTable.Instantiate<Ball>(0);
                Spawn(Ball);
            }

            public override void OnTick(float dt)
            {
                Ball.X += 1;
                if (++_ticks == 20)
                {
                    Before = Ball.X;
                    RewindState(10);
                    Rewound = Ball.X;
                }
            }
        }

        [Fact]
        public void RoomRewindRestoresEarlierState()
        {
            var server = StartServer(out RewindRoom room);
            try
            {
                Assert.True(WaitFor(() => room.Rewound > 0));
                // The newest snapshot is the previous tick's, so ten back is eleven ticks before now.
                Assert.Equal(room.Before - 11, room.Rewound);
            }
            finally { server.Stop(); }
        }

        public sealed class RestoreRoom : ServerRoomBase
        {
            public string Before, Restored;
            int _ticks;

            Ball Find(uint id) { return (Ball)FindByNetworkID(new NetworkEntityID(id)); }

            /// <summary>
            /// Lists "id:X" for each of IDs 1 to 5 still present, so both the set of entities and
            /// their positions must match for two calls to return the same text.
            /// </summary>
            string Holding()
            {
                var held = new List<string>();
                for (uint id = 1; id <= 5; id++)
                    if (Find(id) != null) held.Add(id + ":" + Find(id).X);
                return string.Join(" ", held);
            }

            public override void OnRoomStarted()
            {
                for (int i = 0; i < 3; i++)
                    Spawn(Server.EntityTable.Instantiate<Ball>(0));
            }

            public override void OnTick(float dt)
            {
                // Despawn on tick 5 and spawn on tick 8 put both changes inside the rewound
                // window; the three balls spawned at start get IDs 1 to 3, and this one gets 4.
                if (++_ticks == 5) Despawn(Find(2));
                if (_ticks == 8) Spawn(Server.EntityTable.Instantiate<Ball>(0));
                // Waits for a connected client, so the client's view covers the rewind and
                // restore. Before == null makes this run once; at tick 12 it rewinds 9 snapshots,
                // to before tick 5.
                if (_ticks >= 12 && Before == null && Clients.Count > 0)
                {
                    // Entity 2 was despawned and entity 4 spawned inside the rewound window.
                    Before = Holding();
                    // RewindState's result is passed straight to RestoreState, which must bring
                    // back the present state exactly.
                    RestoreState(RewindState(_ticks - 3));
                    Restored = Holding();
                }
                // Each ball moves by its own ID each tick, so positions differ per entity and per
                // tick and any wrongly restored X shows up in Holding.
                for (uint id = 1; id <= 5; id++)
                    if (Find(id) != null) Find(id).X += id;
            }
        }

        [Fact]
        public void RoomRestoreAfterRewindReturnsToThePresent()
        {
            var server = StartServer(out RestoreRoom room);
            var client = Connect(server);
            var held = new SortedSet<uint>();
            client.OnPostEntitySpawned += e => held.Add(e.NetworkID.Value);
            client.OnEntityDespawned += e => held.Remove(e.NetworkID.Value);
            try
            {
                Assert.True(WaitFor(() => room.Restored != null));
                Assert.Equal(room.Before, room.Restored);
                Thread.Sleep(500);
                // After the restore, the client must still hold 1, 3 and 4: the rewind must
                // neither respawn 2 nor despawn 4 on the client.
                Assert.Equal(new uint[] { 1, 3, 4 }, held);
            }
            finally { client.Disconnect(); server.Stop(); }
        }

        [Fact]
        public void RoomCommandsAreLexedAndDispatched()
        {
            var tokens = new List<string>();
            new CommandLexer().Tokenize("  /say  \"hello world\" now 2", tokens);
            // Leading spaces and the slash are dropped, runs of spaces split tokens, and the
            // quoted phrase stays one token without its quotes.
            Assert.Equal(new[] { "say", "hello world", "now", "2" }, tokens);

            var server = StartServer(out BallRoom room);
            try
            {
                List<string> received = null;
                room.AddCommandListener("roll", args => received = args);
                // Without the leading slash, text is not a command, and InvokeCommand throws on it
                // instead of ignoring it.
                Assert.False(room.IsCommand("roll 2"));
                Assert.Throws<InvalidOperationException>(() => room.InvokeCommand("roll 2"));
                room.InvokeCommand("/roll 2 3");
                // The listener receives only the arguments after the command name.
                Assert.Equal(new[] { "2", "3" }, received);
            }
            finally { server.Stop(); }
        }

        sealed class Commands
        {
            public int Rolled;
            /// <summary>
            /// Private methods; the engine finds them through the Command attribute. Roll takes an
            /// int so that a non-numeric argument can be tested.
            /// </summary>
            [Command("roll", CommandContext.Client)] void Roll(int by) { Rolled += by; }
            [Command("serve", CommandContext.Server)] void Serve() { Rolled = -1; }
        }

        sealed class Ghost : GameEntity<Ghost, BallState>, IRewindableEntity
        {
            public bool WasDisabled { get; set; }
            /// <summary>
            /// Rewind always returns false, which the engine is expected to treat as the entity not
            /// existing at that time.
            /// </summary>
            public bool Rewind(double toTime) { return false; }
            public void Restore() { }
        }

        [Fact]
        public void GameEngineTicksReleasesAndRunsCommands()
        {
            // Built around a GameClient and no server, so the test expects Server-context commands
            // not to run on it.
            var engine = new GameEngine(null, null, new GameClient(false, new ConsoleLogger()));
            engine.EntityTable.RegisterEntityTemplate(new Ball());
            var ball = engine.Instantiate<Ball>(engine.EntityTable.FindBySpawnID(0));
            var other = engine.Instantiate<Ball>(engine.EntityTable.FindBySpawnID(0));
            ball.NetworkID = new NetworkEntityID(5);
            other.Destroy();
            engine.Tick(0.5f);
            // The destroyed entity is gone after one tick, and only the entity given a network ID
            // is found by it.
            Assert.Equal(new GameEntity[] { ball }, engine.Entities);
            Assert.Same(ball, engine.FindByID<Ball>(new NetworkEntityID(5)));
            Assert.Equal(0.5, engine.NetworkTime);

            var commands = new Commands();
            engine.BindCommands(commands);
            engine.ExecuteCommand("/roll 3");
            engine.ExecuteCommand("roll", new List<string> { "x" });
            engine.ExecuteCommand("/serve");
            // Only "/roll 3" counts: "x" cannot be read as an int, and "/serve" would have set
            // Rolled to -1.
            Assert.Equal(3, commands.Rolled);

            // Rewinding to before an entity existed disables it, and Restore enables only those it disabled.
            var hidden = new Ghost();
            var shown = new Ghost();
            // Registered disabled, so Restore must not enable it, as the rewind did not disable
            // it.
            engine.Register(hidden, false);
            engine.Register(shown);
            engine.Rewind(0);
            Assert.False(shown.Enabled);
            engine.Restore();
            Assert.False(hidden.Enabled);
            Assert.True(shown.Enabled);
        }

        [Fact]
        public void EntityTableLoadsTypesFromManifest()
        {
            var table = new EntityTable();
            // A JSON array of JSON strings, each an object with a $type and a Name. The assembly
            // named in $type is not Ball's own, and the test still expects Ball to be resolved and
            // registered at spawn ID 0 under the name "ball".
            table.LoadTypes("[\"{\\\"$type\\\":\\\"Neon.Example.Ball, SomeOtherAssembly\\\",\\\"Name\\\":\\\"ball\\\"}\"]");
            Assert.Same(table.FindBySpawnID(0), table.FindByName("ball"));
            Assert.IsType<Ball>(table.Instantiate(0));
        }

        [Fact]
        public void TrafficMonitorsCountMessages()
        {
            var server = StartServer(out BallRoom room);
            server.MonitorTraffic = true;
            var client = Connect(server);
            client.MonitorTraffic = true;
            try
            {
                // Monitors are found by name in a static list; all four, one per side and
                // direction, must have counted traffic.
                Func<string, bool> counted = name => NetworkMonitor.ActiveMonitors.Exists(m => m.Name == name && m.TotalMessagesPerSecond > 0);
                Assert.True(WaitFor(() => counted("Server [Sent]") && counted("Server [Received]") && counted("Client [Received]") && counted("Client [Sent]")));
            }
            finally { client.MonitorTraffic = false; server.MonitorTraffic = false; client.Disconnect(); server.Stop(); }
        }

        [Fact]
        public void DataReaderReadsBackEdgeValues()
        {
            var writer = DataWriter.Get();
            writer.WriteVarInt32(-70000);
            writer.WriteVarInt16(short.MinValue);
            // The reads below must repeat the writes' order and arguments, because the reader is
            // handed the raw buffer with nothing else to guide it.
            writer.WriteInt32Delta(10, 10, true);
            writer.WriteInt32Delta(10, 3);
            writer.WriteString("");
            writer.WriteBool(true);
            writer.WriteBytes(new byte[] { 1, 2, 3 }, 3);
            writer.WriteDouble(-0.1);
            writer.WriteSingle(-511f, 1f);
            writer.Flush();

            var reader = DataReader.Get(writer.BaseWriter.InternalBuffer);
            Assert.Equal(-70000, reader.ReadVarInt32());
            Assert.Equal(short.MinValue, reader.ReadVarInt16());
            Assert.Equal(10, reader.ReadInt32Delta(10, true));
            Assert.Equal(3, reader.ReadInt32Delta(10));
            Assert.Equal("", reader.ReadString());
            Assert.True(reader.ReadBool());
            var bytes = new byte[3];
            reader.ReadBytes(bytes, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            Assert.Equal(-0.1, reader.ReadDouble());
            // ReadSingle is given the same precision argument as WriteSingle, and the value is
            // compared to 0 decimal places.
            Assert.Equal(-511f, reader.ReadSingle(1f), 0);
            // All written bits have been read, so asking for 32 more must throw instead of
            // returning padding.
            Assert.Throws<EndOfStreamException>(() => reader.ReadBits(32));
        }
    }
}
