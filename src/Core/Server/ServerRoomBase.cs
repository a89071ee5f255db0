/*
 * Runs one game room on its own high-priority background tick thread. Init must run first to
 * create buffers, listeners and command tables; Start then launches WorkThread. Each loop
 * iteration drains the leave queue, steps OnTick at a fixed rate while recording a global snapshot
 * per step, admits queued joiners once a snapshot exists, sends size-capped per-client snapshots
 * at the snapshot rate, and pings clients about once a second. Other threads may only queue client
 * joins and leaves; message, entity and state methods call AssertThread once the thread exists.
 * Shutdown clears the running flag, waits for the thread and then closes any snapshot output file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Neon.Core;
using Neon.Core.Entities;
using Neon.Core.IO;
using Neon.Core.Messages;
using Neon.Core.Server;
using Neon.Core.Server.CommandSystem;
using Neon.Core.Snapshot;
using SBM.Logging;

using Neon.Core.Utils;
using Neon.Debug;

namespace Neon.Core.Server
{
    /// <summary>
    /// Provides a base implementation for a game server game room
    /// </summary>
    public abstract class ServerRoomBase : IServerRoom
    {
        protected IGameServer _parentServer;
        /// <summary>
        /// Holds only clients the tick thread has admitted through HandleClientJoin; queued joiners
        /// are not in it yet.
        /// </summary>
        private ExposableList<IServerClient> _clients;
        private Thread _tickThread;
        private bool _isRunning;
        private bool _isPaused;
        private int _tickrate;
        private int _snapshotRate;
        /// <summary>
        /// Several handlers may share one message type; HandleMessage calls each in turn.
        /// </summary>
        private ListTable<ushort, ServerMessageHandler> _messageListeners;
        private ExposableList<INetworkedEntity> _networkedEntities;
        /// <summary>
        /// Next ID Spawn hands out; RestoreState can create entities with other IDs without moving
        /// it, so Spawn skips any ID already in use.
        /// </summary>
        private NetworkEntityID _nextEntityID;
        /// <summary>
        /// Incremented once per tick by the three-argument GenerateSnapshot; per-client and join
        /// snapshots reuse the sequence of the newest buffered snapshot instead.
        /// </summary>
        private SequenceNumber _nextSnapshotSequence;
        /// <summary>
        /// History of global per-tick snapshots used by RewindState, RestoreState, joins and
        /// broadcasts.
        /// </summary>
        private ISnapshotBuffer _snapshotFrameBuffer;
        /// <summary>
        /// File-backed buffer, set only when Init receives an output file, and closed in Shutdown.
        /// </summary>
        private SerializableSnapshotBuffer _savedSnapshots;
        /// <summary>
        /// Scratch lists reused by RestoreState and capped snapshot generation; both run only on
        /// the tick thread.
        /// </summary>
        private List<WorldSnapshot.EntityInfo> _tempCreateList;
        private List<NetworkEntityID> _tempDestroyList;
        /// <summary>
        /// Measures serialized size without sending, so capped snapshots can stop adding states
        /// before 2400.
        /// </summary>
        private DataWriteMeasurer _measurer;
        private CommandLexer _cmdLexer;
        /// <summary>
        /// Several handlers can listen to one command name; InvokeCommand calls each of them.
        /// </summary>
        private ListTable<string, ServerRoomCommandHandler> _cmdHandlers;
        /// <summary>
        /// Advanced by one fixed step per unpaused tick and stamped onto every generated snapshot.
        /// </summary>
        private double _roomTime;
        private ISBMLog _logger;
        /// <summary>
        /// Filled by AddClient and RemoveClient from any thread under a lock on each queue, and
        /// drained only by the tick thread.
        /// </summary>
        private Queue<IServerClient> _clientJoinQueue = new Queue<IServerClient>();
        private Queue<IServerClient> _clientLeaveQueue = new Queue<IServerClient>();
        /// <summary>
        /// Signalled when WorkThread exits, whether normally or after an exception.
        /// </summary>
        private AutoResetEvent _shutdownHandle = new AutoResetEvent(false);

        public int Tickrate
        {
            get
            {
                return this._tickrate;
            }
            set
            {
                // A zero rate would make the tick step 1/0 in WorkThread, so only positive values
                // are accepted.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value");

                this._tickrate = value;
            }
        }
        public int SnapshotRate
        {
            get
            {
                return this._snapshotRate;
            }
            set
            {
                // Like Tickrate, zero is rejected because the send interval is computed as
                // 1/SnapshotRate.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value");

                this._snapshotRate = value;
            }
        }
        public IGameServer Server
        {
            get
            {
                return this._parentServer;
            }
        }
        public ReadOnlyCollection<IServerClient> Clients
        {
            get
            {
                return this._clients.ReadOnlyList;
            }
        }
        /// <summary>
        /// While paused, WorkThread still consumes tick time and does not advance room time, call
        /// OnTick, record snapshots or broadcast.
        /// </summary>
        public bool IsPaused
        {
            get
            {
                return this._isPaused;
            }
            set
            {
                this._isPaused = value;
            }
        }
        public ISBMLog DebugLogger
        {
            get
            {
                return this._logger;
            }
            set
            {
                this._logger = value;
            }
        }
        public double RoomTime
        {
            get
            {
                return this._roomTime;
            }
            set
            {
                this._roomTime = value;
            }
        }
        public IDebugDrawer DebugDrawer
        {
            get
            {
                return this._parentServer.DebugDrawer;
            }
        }
        public WaitHandle ShutdownHandle
        {
            get
            {
                return this._shutdownHandle;
            }
        }

        public bool IsCommand(string input)
        {
            return this._cmdLexer.IsCommandString(input);
        }
        /// <summary>
        /// Unlike the CommandEngine path, the lexer's first token is matched against listeners
        /// added with AddCommandListener, and every listener runs.
        /// </summary>
        public void InvokeCommand(string input)
        {
            if (!IsCommand(input))
                throw new InvalidOperationException("Attempted to invoke command with non-command string");

            List<string> tokenList = new List<string>();
            this._cmdLexer.Tokenize(input, tokenList);

            // Input made only of a slash and whitespace yields no tokens, so there is nothing to
            // run.
            if (tokenList.Count == 0)
                return;

            List<ServerRoomCommandHandler> handlers = this._cmdHandlers.GetList(tokenList[0]);
            if (handlers.Count == 0)
                return;

            // The name is removed once, so every handler receives the same list holding only the
            // arguments.
            tokenList.RemoveAt(0);
            for (int i = 0; i < handlers.Count; i++)
            {
                handlers[i].Invoke(tokenList);
            }
        }
        public void AddCommandListener(string commandName, ServerRoomCommandHandler handler)
        {
            this._cmdHandlers.AddValue(commandName, handler);
        }
        public void RemoveCommandListener(string commandName, ServerRoomCommandHandler handler)
        {
            this._cmdHandlers.RemoveValue(commandName, handler);
        }
        public void AddMessageListener(ushort messageType, ServerMessageHandler handler)
        {
            this._messageListeners.AddValue(messageType, handler);
        }
        public void RemoveMessageListener(ushort messageType, ServerMessageHandler handler)
        {
            this._messageListeners.RemoveValue(messageType, handler);
        }

        /// <summary>
        /// The writer is passed to one of the EndMessage overloads once filled.
        /// </summary>
        public DataWriter BeginMessage(ushort messageType)
        {
            AssertThread();

            return this._parentServer.BeginMessage(messageType);
        }
        public void EndMessage(DataWriter writer, QoSChannel channel)
        {
            AssertThread();

            // Broadcasts to admitted clients only, not to clients still waiting in the join queue.
            this._parentServer.EndMessage(this._clients.InternalList, writer, channel);
        }
        public void EndMessage(IServerClient target, DataWriter writer, QoSChannel channel)
        {
            AssertThread();

            this._parentServer.EndMessage(target, writer, channel);
        }
        public void EndMessage(List<IServerClient> targets, DataWriter writer, QoSChannel channel)
        {
            AssertThread();

            this._parentServer.EndMessage(targets, writer, channel);
        }

        /// <summary>
        /// This method should be called before generating an initial snapshot
        /// or spawning any entities
        /// </summary>
        /// <param name="server"></param>
        /// <param name="tickrate"></param>
        public void Init(IGameServer server, int tickrate, string outputFile = null)
        {
            if (tickrate <= 0)
                throw new ArgumentOutOfRangeException("tickrate");

            this._tickrate = tickrate;
            this._snapshotRate = 15;

            this._nextEntityID = NetworkEntityID.Default;
            this._nextSnapshotSequence = 0;

            this._cmdLexer = new CommandLexer();
            this._cmdHandlers = new ListTable<string, ServerRoomCommandHandler>();
            this._networkedEntities = new ExposableList<INetworkedEntity>();

            if (outputFile != null)
            {
                // With an output file, the frame buffer is a container over a 256-capacity
                // in-memory buffer and the file-backed buffer (128), so each stored snapshot
                // reaches both.
                this._savedSnapshots = new SerializableSnapshotBuffer(new FileStream(outputFile, FileMode.Create), 128);
                ISnapshotBuffer normalBuffer = new SnapshotBuffer(256);
                this._snapshotFrameBuffer = new SnapshotBufferContainer(new ISnapshotBuffer[] { normalBuffer, this._savedSnapshots });
            }
            else
            {
                this._savedSnapshots = null;
                this._snapshotFrameBuffer = new SnapshotBuffer(256);
            }

            this._tempCreateList = new List<WorldSnapshot.EntityInfo>();
            this._tempDestroyList = new List<NetworkEntityID>();

            this._measurer = new DataWriteMeasurer();

            this._messageListeners = new ListTable<ushort, ServerMessageHandler>();

            if (server == null)
                throw new ArgumentNullException("server");

            this._parentServer = server;
            this._clients = new ExposableList<IServerClient>();

            AddMessageListener((ushort)BuiltinMessageTypes.AckSnapshot, HandleSnapshotAck);
            AddMessageListener((ushort)BuiltinMessageTypes.Ping, HandlePing);

            // Call room started event
            OnRoomStarted();
        }
        /// <summary>
        /// This method is called by the thread scheduler to create a thread for your server
        /// </summary>
        public void Start()
        {
            // The flag is set before the thread starts so the loop's first check sees it true; a
            // background thread does not keep the process alive.
            this._isRunning = true;
            this._tickThread = new Thread(WorkThread);
            this._tickThread.IsBackground = true;
            this._tickThread.Priority = ThreadPriority.Highest;
            this._tickThread.Start();
        }
        /// <summary>
        /// OnRoomStopped runs while the tick thread may still be looping. Joining is skipped when
        /// Shutdown runs on the tick thread itself, since it would wait for itself forever.
        /// </summary>
        public void Shutdown()
        {
            this._isRunning = false;

            // Call room stopped event
            OnRoomStopped();

            // The tick thread may still be adding snapshots, so the file is closed after it ends
            if (this._tickThread != null && this._tickThread != Thread.CurrentThread)
                this._tickThread.Join();

            if (this._savedSnapshots != null)
            {
                this._savedSnapshots.Close();
            }
        }

        /// <summary>
        /// The reader's position is saved and restored after each handler, so every listener reads
        /// the message from the same start.
        /// </summary>
        public void HandleMessage(IServerClient sender, ushort messageType, DataReader reader)
        {
            AssertThread();

            DataReader.ReaderState state = reader.GetState();
            List<ServerMessageHandler> handlers = this._messageListeners.GetList(messageType);
            if (handlers.Count > 0)
            {
                for (int i = 0; i < handlers.Count; i++)
                {
                    handlers[i].Invoke(sender, reader);
                    reader.SetState(state);
                }
            }
        }
        /// <summary>
        /// Room is set at once, so a second AddClient fails immediately even though the client only
        /// joins _clients later on the tick thread.
        /// </summary>
        public void AddClient(IServerClient client)
        {
            if (client.Room == this)
                throw new InvalidOperationException("Client is already in room");
            else if (client.Room != null)
                throw new InvalidOperationException("Client is already in a room");

            client.Room = this;

            // Add to queue
            lock (this._clientJoinQueue)
                this._clientJoinQueue.Enqueue(client);
        }
        /// <summary>
        /// Room is cleared at once; the tick thread removes the client from _clients at the start
        /// of its next loop.
        /// </summary>
        public void RemoveClient(IServerClient client)
        {
            if (client.Room != this)
                throw new InvalidOperationException("Cannot remove client from room it hasn't been added to");

            client.Room = null;

            // Add to queue
            lock (this._clientLeaveQueue)
                this._clientLeaveQueue.Enqueue(client);
        }
        public IServerClient FindClient(uint clientID)
        {
            AssertThread();

            int clientCount = this._clients._list.Count;
            for (int i = 0; i < clientCount; i++)
            {
                if (this._clients[i].ClientID == clientID)
                    return this._clients[i];
            }

            return null;
        }

        /// <summary>
        /// An ID value of 0 marks an unspawned entity. The loop advances past IDs already taken;
        /// with next ID 5 and an entity already holding 6, it moves to 6, finds it taken and stops
        /// at 7. Every client then queues the new entity before OnSpawn runs.
        /// </summary>
        public void Spawn(INetworkedEntity entity)
        {
            AssertThread();

            if (entity.NetworkID.Value != 0)
            {
                // Entity already spawned
                DebugLogger.LogWarning("Tried to spawn an entity which has already been spawned");
                return;
            }

            entity.NetworkID = this._nextEntityID;
            do
            {
                this._nextEntityID.Increment();
            } while (this.FindByNetworkID(this._nextEntityID) != null);

            this._networkedEntities.Add(entity);

            // Send creation message
            int clientCount = this._clients._list.Count;
            for (int i = 0; i < clientCount; i++)
            {
                this._clients[i].PushEntityOntoQueue(entity, true);
            }

            // Call event
            entity.OnSpawn();
        }
        public void Despawn(INetworkedEntity entity)
        {
            AssertThread();

            // Same 0 marker as Spawn; despawning an unspawned entity only logs a warning.
            if (entity.NetworkID.Value == 0)
            {
                DebugLogger.LogWarning("Tried to despawn inactive entity of type " + entity.GetType().Name);
                return;
            }

            int index = this._networkedEntities.IndexOf(entity);
            if (index == -1)
            {
                DebugLogger.LogError("Tried to despawn entity from room it does not exist in");
                return;
            }

            // The entity leaves the room list and every client's queue, then its ID is reset to 0
            // so it can be spawned again.
            this._networkedEntities.RemoveAt(index);

            int clientCount = this._clients._list.Count;
            for (int i = 0; i < clientCount; i++)
            {
                this._clients[i].RemoveEntityFromQueue(entity);
            }

            entity.NetworkID = new NetworkEntityID(0);

            // Call event
            entity.OnDespawn();
        }
        public INetworkedEntity FindByNetworkID(NetworkEntityID entityID)
        {
            AssertThread();

            int entityCount = this._networkedEntities._list.Count;
            for (int i = 0; i < entityCount; i++)
            {
                if (this._networkedEntities[i].NetworkID == entityID)
                    return this._networkedEntities[i];
            }

            return null;
        }
        /// <summary>
        /// Returns the newest buffered snapshot so the caller can pass it back to RestoreState
        /// after work on the rewound state. The target is found at relative offset ticksRewind in
        /// the frame buffer.
        /// </summary>
        public WorldSnapshot RewindState(int ticksRewind)
        {
            AssertThread();

            WorldSnapshot current = this._snapshotFrameBuffer.FindRelative(0);
            WorldSnapshot ws = this._snapshotFrameBuffer.FindRelative(ticksRewind);
            this.RestoreState(ws);
            return current;
        }
        /// <summary>
        /// With an empty frame buffer every entity is despawned and the snapshot's entities are
        /// built from scratch. Otherwise only the difference is applied. Either way, each state in
        /// the snapshot is then set on its entity at the current room time. Created entities keep
        /// the snapshot's IDs and bypass Spawn.
        /// </summary>
        public void RestoreState(WorldSnapshot snapshot)
        {
            AssertThread();

            if (this._snapshotFrameBuffer.SnapshotCount == 0)
            {
                // Deletion: Delete all entities not in snapshot first
                while (this._networkedEntities._list.Count > 0)
                {
                    this.Despawn(this._networkedEntities[0]);
                }

                // Creation: This is static, no previous snapshot, create all for the first time (according to entity states)
                for (int i = 0; i < snapshot.EntityList.Count; i++)
                {
                    WorldSnapshot.EntityInfo currentInfo = snapshot.EntityList[i];
                    INetworkedEntity entity = this.Server.EntityTable.Instantiate(currentInfo._spawnID);
                    entity.NetworkID = currentInfo._entityID;
                    this._networkedEntities.Add(entity);

                    entity.OnSpawn();

                    int clientCount = this._clients._list.Count;
                    for (int j = 0; j < clientCount; j++)
                    {
                        this._clients[j].PushEntityOntoQueue(entity, true);
                    }
                }
            }
            else
            {
                // Generate snapshot diff between current state and restore state and restore entity states accordingly
                // Despawn entities that don't exist in snapshot but exist now
                // Spawn entities that don't exist now but exist in snapshot
                this._tempCreateList.Clear();
                this._tempDestroyList.Clear();

                // This overload does not advance the sequence counter, and the temporary snapshot
                // is disposed right after diffing.
                WorldSnapshot current = this.GenerateSnapshot(null, this._nextSnapshotSequence, false, false);
                snapshot.GetCreatedEntities(current, this._tempCreateList);
                snapshot.GetDestroyedEntities(current, this._tempDestroyList);
                current.Dispose();

                int diffCount = this._tempDestroyList.Count;
                for (int i = 0; i < diffCount; i++)
                {
                    INetworkedEntity entity = this.FindByNetworkID(this._tempDestroyList[i]);
                    if (entity == null)
                    {
                        this.DebugLogger.LogError("Snapshot diff indicates deletion for entity that doesn't exist!");
                        continue;
                    }

                    this.Despawn(entity);
                }

                diffCount = this._tempCreateList.Count;
                for (int i = 0; i < diffCount; i++)
                {
                    WorldSnapshot.EntityInfo currentInfo = this._tempCreateList[i];
                    // Instantiated from the spawn ID stored in the snapshot, then queued for every
                    // client like Spawn does.
                    INetworkedEntity entity = this.Server.EntityTable.Instantiate(currentInfo._spawnID);
                    entity.NetworkID = currentInfo._entityID;
                    this._networkedEntities.Add(entity);

                    entity.OnSpawn();

                    int clientCount = this._clients._list.Count;
                    for (int j = 0; j < clientCount; j++)
                    {
                        this._clients[j].PushEntityOntoQueue(entity, true);
                    }
                }
            }

            // Restore states
            int stateCount = snapshot.States.Count;
            for (int i = 0; i < stateCount; i++)
            {
                WorldSnapshot.EntityState es = snapshot.States[i];
                INetworkedEntity entity = this.FindByNetworkID(es._entityID);
                if (entity == null)
                {
                    this.DebugLogger.LogError("Found entity state in snapshot not contained in snapshot header");
                    continue;
                }

                entity.SetState(es._state, (float)this._roomTime);
            }
        }

        /// <summary>
        /// Used for the per-tick global snapshot; each call consumes one sequence number.
        /// </summary>
        private WorldSnapshot GenerateSnapshot(IServerClient client, bool isDelta, bool capStates)
        {
            WorldSnapshot ws = this.GenerateSnapshot(client, _nextSnapshotSequence, isDelta, capStates);
            this._nextSnapshotSequence.Increment();
            return ws;
        }

        /// <summary>
        /// This method first fills a world snapshot header with entities relevant to the client.
        /// Then it takes states from the global queue of entity states until either the queue
        /// has no more entries or the total size of the snapshot together with the next available
        /// entity would exceed the maximum snapshot size of 2400 bytes
        /// </summary>
        /// <param name="client"></param>
        /// <returns></returns>
        private WorldSnapshot GenerateSnapshot(IServerClient client, SequenceNumber sequenceNumber, bool isDelta, bool capStates)
        {
            if (client == null && capStates)
                throw new NotImplementedException("Not implemented: generating global states with a state cap");

            WorldSnapshot snapshot = WorldSnapshot.Get(sequenceNumber);
            snapshot.Timestamp = this._roomTime;

            // Add entities relevant to the client to snapshot
            int entityCount = this._networkedEntities._list.Count;
            for (int i = 0; i < entityCount; i++)
            {
                if (!this._networkedEntities[i].IsRelevantTo(client))
                    continue;

                // With capStates the last two arguments are false, and states are added one by one
                // below within the size budget.
                snapshot.AddEntity(this._networkedEntities[i], client, !capStates, !capStates);
            }

            if (capStates)
            {
                // Begin generating states to fill in
                this._measurer.Reset();

                // First write whether this snapshot will be delta
                if (isDelta && client.LastAckedSnapshot != null)
                {
                    this._measurer.WriteBool(true);
                    this._measurer.WriteUInt16((ushort)client.LastAckedSnapshotSequence);
                } 
                else
                {
                    this._measurer.WriteBool(false);
                }

                // Final step: Calculating the deleted entities, writing the header to the fill measurer, and
                // begin filling at the position the header writer ended
                if (client.LastAckedSnapshot != null)
                {
                    // Resend created entities
                    this._tempCreateList.Clear();
                    snapshot.GetCreatedEntities(client.LastAckedSnapshot, this._tempCreateList);
                    for (int i = 0; i < this._tempCreateList.Count; i++)
                    {
                        INetworkedEntity createdEntity = this.FindByNetworkID(this._tempCreateList[i]._entityID);

                        // Remove from queue (first clear since otherwise, the entity would already exist
                        // in the client snapshot and nothing would be delta-serialized
                        client.RemoveEntityFromQueue(createdEntity);

                        // Push to queue with IsNonAck = true
                        client.PushEntityOntoQueue(createdEntity, true);
                    }
                }

                // Full header when nothing has been acked yet, otherwise a header relative to the
                // last acked snapshot.
                if (client.LastAckedSnapshot == null)
                {
                    this._measurer.WriteBool(false);
                    snapshot.SerializeHeader(this._measurer);
                } 
                else
                {
                    this._measurer.WriteBool(true);
                    snapshot.SerializeDeltaHeader(client.LastAckedSnapshot, this._measurer, true);
                }

                if (this._measurer.Position >= 2400)
                {
                    DebugLogger.LogWarning("Delete/create already exceeds max size!! Num entities: " + snapshot.EntityList.Count);
                }

                // Flag (whether state count is variable int or 16 bit for optimization)
                this._measurer.WriteBool(isDelta && client.LastAckedSnapshot != null);

                // Begin filling out with states
                DataWriteMeasurer.MeasureState writerState = this._measurer.GetState();

                // Each dequeued entity is pushed back first, so one cut off by the size limit
                // stays queued for a later snapshot.
                INetworkedEntity entity;
                while (client.DequeueEntity(out entity))
                {
                    // Abort if entity doesn't exist in the snapshot (don't re-queue it)
                    if (!snapshot.FindInfoByNetworkID(entity.NetworkID).HasValue)
                        continue;

                    client.PushEntityOntoQueue(entity, false);

                    // Check relevancy
                    if (client != null && !entity.IsRelevantTo(client))
                    {
                        // No-delta, this will get thrown away anyway
                        continue;
                    }

                    // Get the previous acked state for this entity
                    ISerializable previouslyAckedState = null;
                    if (client.LastAckedSnapshot != null)
                    {
                        previouslyAckedState = client.LastAckedSnapshot.FindState(entity.NetworkID);
                    }

                    // This code MUST pack a measurement that writes to the byte at the position of the 
                    // previous state once released, since the actual states.count variable which is written after
                    // the snapshot has been generated is NOT accounted for in the save state.
                    int prevPos = (int)this._measurer.Position;
                    this._measurer.SetState(writerState);

                    if (isDelta && client.LastAckedSnapshot != null)
                    {
                        snapshot.DummySerializeDeltaState(entity, previouslyAckedState, client, client.LastAckedSnapshot, this._measurer);
                    }
                    else
                    {
                        snapshot.DummySerializeState(entity, client, this._measurer);
                    }

                    DataWriteMeasurer.MeasureState measurerState = this._measurer.GetState();

                    // Write state count and calculate length
                    this._measurer.WriteVarInt32(snapshot.States.Count + 1);
                    this._measurer.Flush();

                    int dif = (int)this._measurer.Position - prevPos;

                    // If the measurer exceeds the limit at this point, the entity or its state was too large for the snapshot,
                    // abort and ignore this entity
                    if (this._measurer.Position >= 2400)
                    {
                        DebugLogger.Log("Reached max size at " + this._measurer.Position + ", " + dif + ". Attempted to pack states into snapshot: " + snapshot.States.Count + " (last acked snapshot: " + client.LastAckedSnapshotSequence + ")");
                        break;
                    }

                    // Add entity to the snapshot
                    snapshot.AddState(entity, client, previouslyAckedState == null);

                    // Only accepted states move the rewind point; a rejected one ends the loop.
                    writerState = measurerState;
                }

                // Flag client queue to update
                client.UpdateQueue();
            }
            
            return snapshot;
        }
        /// <summary>
        /// Without an acked snapshot the full snapshot is sent; otherwise the acked sequence, cut
        /// to 16 bits, tells the client which base to apply the delta to. The snapshot is recorded
        /// on the client before the unreliable send.
        /// </summary>
        private void SendSnapshot(WorldSnapshot snapshot, IServerClient client, bool delta)
        {
            DataWriter writer = this.BeginMessage((ushort)BuiltinMessageTypes.WorldSnapshot);

            WorldSnapshot last = client.LastAckedSnapshot;
            if (last == null)
            {
                writer.WriteBool(false);
                snapshot.Serialize(writer);
            }
            else
            {
                writer.WriteBool(true);
                writer.WriteUInt16((ushort)last.Sequence);
                snapshot.SerializeDelta(last, writer, delta, true);
            }

            client.AddSnapshot(snapshot);
            this.EndMessage(client, writer, QoSChannel.Unreliable);
        }

        private void HandleSnapshotAck(IServerClient sender, DataReader reader)
        {
            SequenceNumber ackedSnapshot = (SequenceNumber)reader.ReadUInt16();

            // Acks can arrive late or twice over the unreliable channel; only a newer sequence
            // replaces the stored one.
            if (ackedSnapshot > sender.LastAckedSnapshotSequence)
                sender.LastAckedSnapshotSequence = ackedSnapshot;
        }
        private void HandlePing(IServerClient sender, DataReader reader)
        {
            double T0 = reader.ReadDouble();
            double T1 = reader.ReadDouble();
            

            // T0 is taken as a time on this server's clock; sent at 100.000 s and handled at
            // 100.045 s gives an RTT of 45 ms.
            double rtt = (DateTimeEx.GetTotalSeconds(DateTime.UtcNow) - T0);
            sender.RTT = (float)(rtt * 1000.0);

            DataWriter writer = this.BeginMessage((ushort)BuiltinMessageTypes.Pong);
            // T1 is echoed back unchanged in the Pong.
            writer.WriteDouble(T1);

            this.EndMessage(sender, writer, QoSChannel.Unreliable);
        }

        /// <summary>
        /// Fixed-step loop driven by a Stopwatch. Elapsed seconds since the last iteration feed
        /// three accumulators. Ticks run one step of 1/Tickrate, capped at 0.05 s, while enough
        /// time has built up; at 60 per second with 0.04 s elapsed, two steps run and about 0.0067
        /// s carries over. Snapshots go out once the snapshot accumulator reaches 1/SnapshotRate,
        /// which then resets to zero instead of subtracting.
        /// </summary>
        private void WorkThread(object context)
        {
            #region Ticking and main loop code

            Stopwatch timer = new Stopwatch();
            double freqMultiplier = 1.0 / Stopwatch.Frequency;
            double roomTimeUpdateDifference = 0.0;
            double frameTimeUpdateDifference = 0.0;
            double keepAliveDifference = 0.0;
            double currentTime = 0.0;

            long lastMarker = timer.ElapsedTicks;

            timer.Start();

            try
            {
                while (this._isRunning)
                {
                    #region Room host things

                    // Handle joining/leaving of clients
                    lock (this._clientLeaveQueue)
                    {
                        // Leaves are handled first so departed clients get no endpoint update or
                        // snapshot this iteration.
                        while (this._clientLeaveQueue.Count > 0)
                        {
                            this.HandleClientLeave(this._clientLeaveQueue.Dequeue());
                        }
                    }

                    // Update clients
                    int endpointCount = this._clients._list.Count;
                    for (int i = 0; i < endpointCount; i++)
                    {
                        this._clients[i].UpdateEndpoint();
                    }

                    #endregion

                    #region Tick game hearbeats

                    // Converts raw Stopwatch ticks to seconds using 1/Frequency.
                    long tickTime = timer.ElapsedTicks;
                    double frameDif = (tickTime - lastMarker) * freqMultiplier;

                    roomTimeUpdateDifference += frameDif;
                    frameTimeUpdateDifference += frameDif;
                    keepAliveDifference += frameDif;

                    currentTime += frameDif;

                    double frameTimeDif = 1.0 / this._tickrate;
                    double snapTimeDif = 1.0 / this._snapshotRate;

                    // At least 20 updates (ticks) per second
                    if (frameTimeDif > 0.05)
                        frameTimeDif = 0.05;

                    while (roomTimeUpdateDifference >= frameTimeDif)
                    {
                        roomTimeUpdateDifference -= frameTimeDif;

                        if (!this._isPaused)
                        {
                            // Update time and call event
                            this._roomTime += (float)frameTimeDif;
                            this.OnTick((float)frameTimeDif);

                            // Create a snapshot and add it to the snapshot buffer
                            WorldSnapshot snapshot = this.GenerateSnapshot(null, false, false);
                            this._snapshotFrameBuffer.AddSnapshot(snapshot);
                        }
                    }

                    // Process join queue so they can be added to the snapshot history and received the initial ack after the tick
                    if (this._snapshotFrameBuffer.SnapshotCount > 0)
                    {
                        lock (this._clientJoinQueue)
                        {
                            while (this._clientJoinQueue.Count > 0)
                            {
                                this.HandleClientJoin(this._clientJoinQueue.Dequeue());
                            }
                        }
                    }

                    #endregion

                    #region Broadcast snapshots

                    if (frameTimeUpdateDifference >= snapTimeDif && !this._isPaused)
                    {
                        bool recycleDelta = false;
                        endpointCount = this._clients._list.Count;
                        for (int i = 0; i < endpointCount; i++)
                        {
                            WorldSnapshot before = this._snapshotFrameBuffer.FindRelative(0);

                            // Create a per-client snapshot
                            WorldSnapshot snapshot = this.GenerateSnapshot(this._clients[i], before.Sequence, !recycleDelta, true);

                            // Pack and send that snapshot
                            this.SendSnapshot(snapshot, this._clients[i], !recycleDelta);
                        }

                        frameTimeUpdateDifference = 0.0;
                    }

                    #endregion

                    #region Keep alive

                    // About once a second, every admitted client gets a Ping carrying the server's
                    // current UTC seconds, which HandlePing later reads back as T0.
                    if (keepAliveDifference >= 1.0)
                    {
                        DataWriter writer = this.BeginMessage((ushort)BuiltinMessageTypes.Ping);
                        writer.WriteDouble(DateTimeEx.GetTotalSeconds(DateTime.UtcNow));

                        this.EndMessage(writer, QoSChannel.Unreliable);

                        keepAliveDifference = 0.0;
                    }

                    #endregion

                    #region Sleep

                    // Sleep the leftover time, this is always at most 1 frame difference + whatever was added
                    // through ticking
                    lastMarker = tickTime;
                    // Sleeps one step minus the time the last iteration took; a slow iteration
                    // skips sleeping and the tick loop catches up next time.
                    double sleepTime = frameTimeDif - frameDif;
                    if (sleepTime > 0.0)
                    {
                        Thread.Sleep((int)(sleepTime * 1000.0));
                    }

                    #endregion
                }
            }
            catch(Exception ex)
            {
                // On an unhandled error every admitted client is disconnected, then the exception
                // is logged and passed to OnUnhandledRoomException.
                for (int i = 0; i < this._clients.InternalList.Count; i++)
                {
                    this._clients[i].Disconnect();
                }

                this.DebugLogger.LogException(ex);
                this.OnUnhandledRoomException(ex);
            }

            // Update threads
            timer.Stop();

            // Runs after the loop ends or after the catch, so waiters on ShutdownHandle are
            // released either way.
            this._shutdownHandle.Set();

            #endregion
        }

        protected void AssertThread()
        {
            // Before Start no thread is set, so setup code on any thread passes this check.
            if (this._tickThread != null && Thread.CurrentThread != this._tickThread)
                throw new InvalidOperationException("This method may not be called from outside of this room's own work thread!");
        }

        /// <summary>
        /// Runs on the tick thread. It admits the client, queues relevant entities, and builds a
        /// reliable ClientJoinedRoom message with the room time and a full snapshot. That snapshot
        /// is marked as acked, so the next broadcast can be a delta against it. OnClientJoined may
        /// append data before the message is sent.
        /// </summary>
        private void HandleClientJoin(IServerClient client)
        {
            this._clients.Add(client);

            // Push entities to client
            int entityCount = this._networkedEntities._list.Count;
            for (int i = 0; i < entityCount; i++)
            {
                if (!this._networkedEntities[i].IsRelevantTo(client))
                    continue;

                client.PushEntityOntoQueue(this._networkedEntities[i], true);
            }

            DataWriter writer = this._parentServer.BeginMessage((ushort)BuiltinMessageTypes.ClientJoinedRoom);

            // Push timestamp onto client
            writer.WriteSingle((float)this._roomTime);

            // Push snapshot
            WorldSnapshot lastSnapshot = this._snapshotFrameBuffer.FindRelative(0);
            WorldSnapshot snapshot = this.GenerateSnapshot(client, lastSnapshot.Sequence, false, false);
            client.LastAckedSnapshotSequence = snapshot.Sequence;
            snapshot.Serialize(writer);
            client.AddSnapshot(snapshot);

            this.OnClientJoined(client, writer);

            this._parentServer.EndMessage(client, writer, QoSChannel.Reliable);
        }
        /// <summary>
        /// Runs on the tick thread. It removes the client and its queued entities, calls
        /// OnClientLeft, clears its snapshot history and sends an empty reliable ClientLeftRoom
        /// message.
        /// </summary>
        private void HandleClientLeave(IServerClient client)
        {
            this._clients.Remove(client);

            // Take this room's entities out of the client's update queue
            int entityCount = this._networkedEntities._list.Count;
            for (int i = 0; i < entityCount; i++)
            {
                client.RemoveEntityFromQueue(this._networkedEntities[i]);
            }

            this.OnClientLeft(client);

            // Drop the snapshots this room sent, so the next room does not delta against them
            client.ClearSnapshots();

            // Send disconnect message
            DataWriter writer = this._parentServer.BeginMessage((ushort)BuiltinMessageTypes.ClientLeftRoom);
            this._parentServer.EndMessage(client, writer, QoSChannel.Reliable);
        }

        /// <summary>
        /// Called on the tick thread after all clients were disconnected and the exception was
        /// logged; the loop has already stopped.
        /// </summary>
        public virtual void OnUnhandledRoomException(Exception e)
        {
        }
        /// <summary>
        /// Called at the end of Init on the thread that called Init.
        /// </summary>
        public virtual void OnRoomStarted()
        {
        }
        public virtual void OnRoomStopped()
        {
        }
        /// <summary>
        /// The writer already holds the room time and join snapshot; anything written here follows
        /// them in the same message.
        /// </summary>
        public virtual void OnClientJoined(IServerClient client, DataWriter writer)
        {
        }
        public virtual void OnClientLeft(IServerClient client)
        {
        }
        /// <summary>
        /// Called once per fixed step with the step length in seconds, only while unpaused.
        /// </summary>
        public virtual void OnTick(float dt)
        {
        }
        public virtual void DrawDebugOverlay()
        {
        }
    }
}
