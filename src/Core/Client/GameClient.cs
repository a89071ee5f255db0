/*
 * Runs the client side of a networked session: it connects with a token, carries messages over a
 * reliable endpoint layered on a netcode client, and turns server snapshots into spawned, updated
 * and despawned entities. Transport callbacks never touch game state directly; they enqueue status
 * changes and received payloads into concurrent queues. Tick is hooked to the EndpointSimulator's
 * OnTick and runs under _lock. It updates the endpoint, raises status events, then passes queued
 * messages through the built-in handlers and the registered listeners. Snapshots are kept in a
 * SnapshotBuffer so later deltas can be decoded against them. Outgoing messages are built with
 * BeginMessage and handed back to EndMessage, which sends the message and disposes the writer.
 */
using Neon.Core;
using Neon.Core.Entities;
using Neon.Core.GameEngine;
using Neon.Core.IO;
using Neon.Core.Messages;
using Neon.Core.Server;
using Neon.Core.Utils;
using Neon.Debug;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using NetcodeIO.NET;
using ReliableNetcode;
using SBM.Logging;
using Neon.Core.Snapshot;
using static Neon.Core.IO.DataReader;

namespace Neon.Core.Client
{
    public delegate void GameClientConnectHandler();
    /// <summary>
    /// streamBegin is the reader's state just after the initial snapshot, so handlers can read
    /// whatever the join message carries beyond it.
    /// </summary>
    public delegate void GameClientJoinedRoomHandler(ReaderState streamBegin, DataReader reader);
    public delegate void GameClientLeftRoomHandler();
    public delegate void GameClientConnectFailedHandler(ConnectionStatus status, string message);
    public delegate void GameClientDisconnected(ConnectionStatus status, string reason);
    public delegate void GameClientEntitySpawnHandler(INetworkedEntity entity);
    public delegate void GameClientPostEntitySpawnHandler(INetworkedEntity entity);
    public delegate void GameClientEntityDespawnHandler(INetworkedEntity entity);
    public delegate void GameClientEntitySnapshotReceivedHandler(INetworkedEntity entity);
    /// <summary>
    /// prevState is null when the snapshot that last updated the entity is no longer buffered or
    /// held no state for it.
    /// </summary>
    public delegate void GameClientPreSnapshotReceivedHandler(INetworkedEntity entity, ISerializable prevState, ISerializable newState);
    public delegate void GameClientMessageHandler(DataReader reader);
    
    public interface IGameClient
    {
        event GameClientConnectHandler OnConnected;
        event GameClientJoinedRoomHandler OnJoinedRoom;
        event GameClientLeftRoomHandler OnLeftRoom;
        event GameClientConnectFailedHandler OnConnectionFailed;
        event GameClientDisconnected OnDisconnected;
        event GameClientEntitySpawnHandler OnEntitySpawned;
        event GameClientPostEntitySpawnHandler OnPostEntitySpawned;
        event GameClientEntityDespawnHandler OnEntityDespawned;
        event GameClientEntitySnapshotReceivedHandler OnEntitySnapshotReceived;
        event GameClientPreSnapshotReceivedHandler OnPreSnapshotReceived;
        ConnectionStatus Status { get; }

        EndpointSimulator Simulator { get; }
        bool MonitorTraffic { get; set; }
        EntityTable EntityTable { get; }
        /// <summary>
        /// Changes only when UpdateNetworkTime is called or a room is joined; it does not advance
        /// on its own.
        /// </summary>
        double NetworkTime { get; }

        bool LogSnapshots { get; set; }
        bool DiscardSnapshots { get; set; }

        /// <summary>
        /// Round trip time to the server in milliseconds
        /// </summary>
        float RTT { get; }

        void AddMessageListener(ushort messageType, GameClientMessageHandler handler);
        void RemoveMessageListener(ushort messageType, GameClientMessageHandler handler);

        /// <summary>
        /// While stopped, Tick leaves received messages in the queue, in order, until running is
        /// set again.
        /// </summary>
        void SetMessageQueueRunning(bool running);
        void PumpMessageQueue();
        
        void UpdateNetworkTime();

        void Connect(byte[] connectToken);
        void Disconnect();

        /// <summary>
        /// The returned writer already holds the message type as a 16-bit value and must be passed
        /// to EndMessage, which sends and disposes it.
        /// </summary>
        DataWriter BeginMessage(ushort messageType);
        void EndMessage(DataWriter writer, QoSChannel channel);
    }

    /// <summary>
    /// Client which connects to a <see cref="GameServer"/>: a netcode connection, a reliable endpoint over it,
    /// and the built-in handling of rooms, snapshots and pings. Received messages are dispatched from
    /// <see cref="PumpMessageQueue"/>, which the client's own thread calls when it was created with one.
    /// </summary>
    public sealed class GameClient : IGameClient
    {
        /// <summary>
        /// Number of snapshots the buffer is created for; deltas are decoded only against snapshots
        /// it can still return.
        /// </summary>
        const int SnapshotHistory = 64;
        /// <summary>
        /// Fixed byte count added to each payload length when the monitors record traffic; it does
        /// not change what is sent.
        /// </summary>
        const int MessageOverhead = 58;

        readonly bool _ownThread;
        readonly ISBMLog _logger;
        /// <summary>
        /// Held by listener changes, Connect, Disconnect and the whole of Tick, so message handling
        /// never overlaps a reconnect or a listener change.
        /// </summary>
        readonly object _lock = new object();

        NetcodeIO.NET.Client _client;
        ReliableEndpoint _endpoint;
        EndpointSimulator _simulator;
        /// <summary>
        /// Volatile because TransportStateChanged writes it from transport callbacks while
        /// EndMessage and Tick read it.
        /// </summary>
        volatile ConnectionStatus _status = ConnectionStatus.Disconnected;
        /// <summary>
        /// Lets RaiseStatusEvent tell a failed connection attempt apart from losing an established
        /// connection.
        /// </summary>
        bool _wasConnected;
        bool _messageQueueRunning = true;
        /// <summary>
        /// Filled by TransportStateChanged and drained in order by Tick, so status events are
        /// raised on the ticking thread.
        /// </summary>
        ConcurrentQueue<ConnectionStatus> _statusEvents = new ConcurrentQueue<ConnectionStatus>();
        /// <summary>
        /// Buffers from the endpoint's receive callback; Tick disposes each one after processing
        /// it.
        /// </summary>
        ConcurrentQueue<ByteBuffer> _messages = new ConcurrentQueue<ByteBuffer>();
        ListTable<ushort, GameClientMessageHandler> _messageListeners = new ListTable<ushort, GameClientMessageHandler>();

        EntityTable _entityTable = new EntityTable();
        Dictionary<NetworkEntityID, INetworkedEntity> _entities = new Dictionary<NetworkEntityID, INetworkedEntity>();
        /// <summary>
        /// Entities are gathered here and removed afterwards, because removing from _entities while
        /// enumerating its values would throw.
        /// </summary>
        List<INetworkedEntity> _despawnList = new List<INetworkedEntity>();
        SnapshotBuffer _snapshots = new SnapshotBuffer(SnapshotHistory);

        /// <summary>
        /// Room time read from the join message; NetworkTime is this value plus the time _roomTimer
        /// has run since the join.
        /// </summary>
        double _roomTime;
        Stopwatch _roomTimer = new Stopwatch();
        float _rtt;

        bool _monitorTraffic;
        NetworkMonitor _monitorIn = new NetworkMonitor("Client [Received]");
        NetworkMonitor _monitorOut = new NetworkMonitor("Client [Sent]");
        /// <summary>
        /// Message type of each writer opened while monitoring was on, so EndMessage can record
        /// outgoing traffic by type; writers opened with monitoring off are never listed.
        /// </summary>
        Dictionary<DataWriter, ushort> _tempActiveWriters = new Dictionary<DataWriter, ushort>();

        public event GameClientConnectHandler OnConnected;
        public event GameClientJoinedRoomHandler OnJoinedRoom;
        public event GameClientLeftRoomHandler OnLeftRoom;
        public event GameClientConnectFailedHandler OnConnectionFailed;
        public event GameClientDisconnected OnDisconnected;
        public event GameClientEntitySpawnHandler OnEntitySpawned;
        public event GameClientPostEntitySpawnHandler OnPostEntitySpawned;
        public event GameClientEntityDespawnHandler OnEntityDespawned;
        public event GameClientEntitySnapshotReceivedHandler OnEntitySnapshotReceived;
        public event GameClientPreSnapshotReceivedHandler OnPreSnapshotReceived;

        public ConnectionStatus Status { get { return _status; } }
        public EndpointSimulator Simulator { get { return _simulator; } }
        public EntityTable EntityTable { get { return _entityTable; } }
        public double NetworkTime { get; private set; }
        public bool LogSnapshots { get; set; }
        public bool DiscardSnapshots { get; set; }
        public float RTT { get { return _rtt; } }

        /// <summary>
        /// Only a change of value starts or stops the monitors; setting the current value again
        /// does nothing.
        /// </summary>
        public bool MonitorTraffic
        {
            get { return _monitorTraffic; }
            set
            {
                if (value == true && _monitorTraffic == false)
                {
                    _monitorIn.Start();
                    _monitorOut.Start();
                }
                else if (value == false && _monitorTraffic == true)
                {
                    _monitorIn.Stop();
                    _monitorOut.Stop();
                }
                _monitorTraffic = value;
            }
        }

        /// <param name="ownThread">True to run a thread that updates the client; false if the host calls <see cref="PumpMessageQueue"/>.</param>
        public GameClient(bool ownThread, ISBMLog logger)
        {
            if (logger == null) throw new ArgumentNullException(nameof(logger));
            _ownThread = ownThread;
            _logger = logger;
            _simulator = new EndpointSimulator();
            // All queued work is done in Tick, which the simulator invokes; nothing is dispatched
            // between ticks.
            _simulator.OnTick += Tick;
        }

        public void AddMessageListener(ushort messageType, GameClientMessageHandler handler)
        {
            lock (_lock)
                _messageListeners.AddValue(messageType, handler);
        }

        public void RemoveMessageListener(ushort messageType, GameClientMessageHandler handler)
        {
            lock (_lock)
                _messageListeners.RemoveValue(messageType, handler);
        }

        public void SetMessageQueueRunning(bool running)
        {
            // Not locked; Tick reads it before each message, so a change takes effect at the next
            // message.
            _messageQueueRunning = running;
        }

        public void PumpMessageQueue()
        {
            _simulator.PumpMessageQueue();
        }

        public void UpdateNetworkTime()
        {
            // Example: after joining at room time 12.5, with the timer at 0.25 s, NetworkTime
            // becomes 12.75; before any join it evaluates to 0.
            NetworkTime = _roomTime + _roomTimer.Elapsed.TotalSeconds;
        }

        public void Connect(byte[] connectToken)
        {
            // A null token throws before any connection state is touched.
            if (connectToken == null) throw new ArgumentNullException(nameof(connectToken));

            lock (_lock)
            {
                // Any previous connection is closed before its fields are replaced; its endpoint
                // is not reused.
                if (_client != null)
                    _client.Disconnect();

                var client = new NetcodeIO.NET.Client();
                var endpoint = new ReliableEndpoint();
                // Packets the reliable endpoint produces are sent through the netcode client.
                endpoint.TransmitCallback = client.Send;
                // Received messages are only queued here; they are processed later inside Tick
                // under _lock.
                endpoint.ReceiveCallback = (payload, size) => _messages.Enqueue(ByteBuffer.Get(payload, size));
                client.OnStateChanged += TransportStateChanged;
                // The handler captures this local endpoint, not the _endpoint field, so packets
                // from this client always reach its own endpoint even after a later Connect.
                client.OnMessageReceived += (payload, size) =>
                {
                    // With the simulator enabled, packets go through its queue instead of straight
                    // to the endpoint.
                    if (_simulator.Enabled)
                        _simulator.EnqueueMessage(endpoint, payload, size);
                    else
                        endpoint.ReceivePacket(payload, size);
                };

                _simulator.ClearMessageQueue();
                _client = client;
                _endpoint = endpoint;
                // Set before client.Connect so that a state the transport reports during the call
                // is not overwritten afterwards, and so that Tick does not stop the client's
                // thread.
                _status = ConnectionStatus.Connecting;
                client.Connect(connectToken);

                // Tick stops the simulator once a connection has ended, so each Connect with an
                // owned thread starts it again.
                if (_ownThread && !_simulator.Running)
                    _simulator.Start();
            }
        }

        public void Disconnect()
        {
            lock (_lock)
            {
                // Events for the resulting state change are raised later by Tick, not here.
                if (_client != null)
                    _client.Disconnect();
            }
        }

        public DataWriter BeginMessage(ushort messageType)
        {
            DataWriter writer = DataWriter.Get();
            // The type is the first field of every message; ProcessMessage reads it back first.
            writer.WriteUInt16(messageType);

            if (_monitorTraffic)
                lock (_tempActiveWriters)
                    _tempActiveWriters[writer] = messageType;

            return writer;
        }

        public void EndMessage(DataWriter writer, QoSChannel channel)
        {
            // Flush finalizes pending bits so that buffer.Length covers the whole message.
            writer.Flush();
            ByteBuffer buffer = writer.BaseWriter.InternalBuffer;

            lock (_tempActiveWriters)
                if (_monitorTraffic && _tempActiveWriters.TryGetValue(writer, out ushort messageType))
                {
                    _monitorOut.CaptureMessage(messageType, buffer.Length + MessageOverhead);
                    _tempActiveWriters.Remove(writer);
                }

            // Copied once so that a concurrent Connect swapping the endpoint cannot change it
            // between the check and the send.
            ReliableEndpoint endpoint = _endpoint;
            // When the client is not connected the message is not sent, but the writer is still
            // disposed below.
            if (endpoint != null && _status == ConnectionStatus.Connected)
                endpoint.SendMessage(buffer.InternalBuffer, buffer.Length, (QosType)channel);
            // The writer is disposed here; the caller must not use it after EndMessage.
            writer.Dispose();
        }

        // Called from the netcode thread, or from Connect/Disconnect; events are raised later by Tick.
        void TransportStateChanged(ClientState state)
        {
            ConnectionStatus status;
            // Any transport state other than the four listed is reported as Disconnected.
            switch (state)
            {
                case ClientState.Connecting: status = ConnectionStatus.Connecting; break;
                case ClientState.Connected: status = ConnectionStatus.Connected; break;
                case ClientState.Denied: status = ConnectionStatus.Denied; break;
                case ClientState.TimedOut: status = ConnectionStatus.TimedOut; break;
                default: status = ConnectionStatus.Disconnected; break;
            }
            // The field changes at once, for EndMessage's check, while the event waits in the
            // queue for Tick.
            _status = status;
            _statusEvents.Enqueue(status);
        }

        void Tick()
        {
            lock (_lock)
            {
                // The finally block stops an owned thread only once the status queue is empty, so
                // the last Disconnected or TimedOut event is raised before the thread ends.
                try
                {
                    // Monitor frames begin before any message of this tick is captured.
                    if (_monitorTraffic)
                    {
                        _monitorIn.BeginFrame();
                        _monitorOut.BeginFrame();
                    }

                    if (_endpoint != null)
                        _endpoint.Update();

                    // Status events are raised before messages, so OnConnected fires before
                    // messages already queued in the same tick are handled.
                    while (_statusEvents.TryDequeue(out ConnectionStatus status))
                        RaiseStatusEvent(status);

                    while (_messageQueueRunning && _messages.TryDequeue(out ByteBuffer message))
                    {
                        // A message that throws is still disposed by using; the exception ends
                        // this tick's processing and the remaining messages stay queued for the
                        // next tick.
                        using (message)
                            ProcessMessage(message);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
                finally
                {
                    // The client's own thread ends with the connection; Connect starts it again.
                    if (_ownThread && _status != ConnectionStatus.Connecting && _status != ConnectionStatus.Connected && _statusEvents.IsEmpty)
                        _simulator.Stop();
                }
            }
        }

        /// <summary>
        /// Example: TimedOut before any Connected raises OnConnectionFailed; after Connected it
        /// jumps to the Disconnected case with status still TimedOut, so OnDisconnected reports a
        /// timeout. Disconnected without an earlier Connected raises nothing, and Connecting is
        /// ignored.
        /// </summary>
        void RaiseStatusEvent(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.Connected:
                    _wasConnected = true;
                    OnConnected?.Invoke();
                    break;
                case ConnectionStatus.Denied:
                    OnConnectionFailed?.Invoke(status, "The server refused the connection");
                    break;
                case ConnectionStatus.TimedOut:
                    if (_wasConnected)
                        goto case ConnectionStatus.Disconnected;
                    OnConnectionFailed?.Invoke(status, "The connection timed out");
                    break;
                case ConnectionStatus.Disconnected:
                    if (!_wasConnected)
                        break;
                    _wasConnected = false;
                    OnDisconnected?.Invoke(status, status == ConnectionStatus.TimedOut ? "The connection timed out" : "Disconnected");
                    break;
            }
        }

        /// <summary>
        /// Built-in types are handled first, then any listeners registered for the same type,
        /// whether built-in or custom.
        /// </summary>
        void ProcessMessage(ByteBuffer message)
        {
            using (DataReader reader = DataReader.Get(message))
            {
                ushort messageType = reader.ReadUInt16();
                if (_monitorTraffic)
                    _monitorIn.CaptureMessage(messageType, message.Length + MessageOverhead);

                switch ((BuiltinMessageTypes)messageType)
                {
                    case BuiltinMessageTypes.ClientJoinedRoom:
                        // Room time is read as a single-precision value and restarts the local
                        // timer that NetworkTime builds on.
                        _roomTime = reader.ReadSingle();
                        _roomTimer.Restart();
                        NetworkTime = _roomTime;
                        // The join message carries a full snapshot; it is applied and then
                        // buffered so later deltas can use it as a base.
                        WorldSnapshot initial = WorldSnapshot.Get();
                        initial.Deserialize(reader, _entityTable);
                        ApplySnapshot(initial);
                        _snapshots.AddSnapshot(initial);
                        OnJoinedRoom?.Invoke(reader.GetState(), reader);
                        break;
                    case BuiltinMessageTypes.ClientLeftRoom:
                        // Every known entity is despawned and buffered snapshots are cleared, so
                        // no later delta can be decoded against the old room.
                        _despawnList.AddRange(_entities.Values);
                        DespawnListed();
                        _snapshots.Clear();
                        OnLeftRoom?.Invoke();
                        break;
                    case BuiltinMessageTypes.WorldSnapshot:
                        if (!DiscardSnapshots)
                            ReceiveSnapshot(reader);
                        break;
                    case BuiltinMessageTypes.Ping:
                        // The received value is echoed back, unreliably, together with this
                        // client's UTC time in seconds.
                        double T0 = reader.ReadDouble();
                        DataWriter writer = BeginMessage((ushort)BuiltinMessageTypes.Ping);
                        writer.WriteDouble(T0);
                        writer.WriteDouble(DateTimeEx.GetTotalSeconds(DateTime.UtcNow));
                        EndMessage(writer, QoSChannel.Unreliable);
                        break;
                    case BuiltinMessageTypes.Pong:
                        // T1 is taken as a time on this client's clock; for example, sent at
                        // 100.000 s and received at 100.045 s gives an RTT of 45 ms.
                        double T1 = reader.ReadDouble();
                        _rtt = (float)((DateTimeEx.GetTotalSeconds(DateTime.UtcNow) - T1) * 1000.0);
                        break;
                }

                // Tick holds _lock here, so listeners cannot be added or removed from another
                // thread while this list is walked.
                List<GameClientMessageHandler> handlers = _messageListeners.GetList(messageType);
                if (handlers.Count > 0)
                {
                    // A separate reader starts again at the message's beginning, independent of
                    // how far the built-in handling read.
                    using (DataReader listenerReader = DataReader.Get(message))
                    {
                        listenerReader.ReadUInt16();
                        DataReader.ReaderState state = listenerReader.GetState();
                        for (int i = 0; i < handlers.Count; i++)
                        {
                            handlers[i](listenerReader);
                            // Each listener sees the payload from just after the type, whatever
                            // the previous listener read.
                            listenerReader.SetState(state);
                        }
                    }
                }
            }
        }

        void ReceiveSnapshot(DataReader reader)
        {
            WorldSnapshot snapshot = WorldSnapshot.Get();
            // A leading false marks a full snapshot; true is followed by the 16-bit sequence of
            // the base the delta applies to.
            if (!reader.ReadBool())
            {
                snapshot.Deserialize(reader, _entityTable);
            }
            else
            {
                WorldSnapshot prev = _snapshots.FindBySequence(reader.ReadUInt16());
                if (prev == null)
                {
                    // The base was never received or has left the buffer; wait for a snapshot we can read.
                    snapshot.Dispose();
                    return;
                }
                snapshot.DeserializeDelta(prev, reader, _entityTable);
            }

            if (LogSnapshots)
                _logger.Log("Snapshot " + snapshot.Sequence + " at " + snapshot.Timestamp + ": " + snapshot.EntityList.Count + " entities, " + snapshot.States.Count + " states");

            ApplySnapshot(snapshot);
            // Stored after applying so it can serve as a base for later deltas.
            _snapshots.AddSnapshot(snapshot);

            // Only applied snapshots are acknowledged, so a dropped delta sends no ack; the
            // sequence is cut to 16 bits, like the base field.
            DataWriter writer = BeginMessage((ushort)BuiltinMessageTypes.AckSnapshot);
            writer.WriteUInt16((ushort)snapshot.Sequence);
            EndMessage(writer, QoSChannel.Unreliable);
        }

        /// <summary>
        /// Works in three passes: despawn entities that a newer snapshot no longer lists, spawn
        /// listed entities not yet known, then apply states newer than each entity's last update.
        /// Example: an entity last updated by snapshot 10 is despawned by snapshot 12 if 12 lacks
        /// it, but is kept when a late snapshot 9 lacks it.
        /// </summary>
        void ApplySnapshot(WorldSnapshot snapshot)
        {
            foreach (INetworkedEntity entity in _entities.Values)
            {
                if (snapshot.Sequence > entity.LastReceivedSnapshot && !snapshot.FindInfoByNetworkID(entity.NetworkID).HasValue)
                    _despawnList.Add(entity);
            }
            DespawnListed();

            for (int i = 0; i < snapshot.EntityList.Count; i++)
            {
                WorldSnapshot.EntityInfo info = snapshot.EntityList[i];
                if (_entities.ContainsKey(info._entityID))
                    continue;

                // New entities get their network ID and this snapshot's sequence before OnSpawn;
                // that sequence also makes the state pass below skip them, so their state is set
                // only once.
                INetworkedEntity entity = _entityTable.Instantiate(info._spawnID);
                entity.NetworkID = info._entityID;
                entity.LastReceivedSnapshot = snapshot.Sequence;
                entity.OnSpawn();
                _entities.Add(info._entityID, entity);
                OnEntitySpawned?.Invoke(entity);

                // The spawn state is applied after OnEntitySpawned, and OnPostEntitySpawned
                // follows it.
                ISerializable state = snapshot.FindState(info._entityID);
                if (state != null)
                    entity.SetState(state, snapshot.Timestamp);
                OnPostEntitySpawned?.Invoke(entity);
            }

            for (int i = 0; i < snapshot.States.Count; i++)
            {
                WorldSnapshot.EntityState state = snapshot.States[i];
                // Unknown entities and states not newer than the entity's last update are skipped,
                // so late or repeated snapshots never roll an entity back.
                if (!_entities.TryGetValue(state._entityID, out INetworkedEntity entity) || snapshot.Sequence <= entity.LastReceivedSnapshot)
                    continue;

                // The previous state comes from the buffered snapshot that last updated the
                // entity, looked up before the new snapshot is added to the buffer.
                ISerializable prevState = _snapshots.FindBySequence(entity.LastReceivedSnapshot)?.FindState(state._entityID);
                // Raised before SetState so handlers can compare the old and new states.
                OnPreSnapshotReceived?.Invoke(entity, prevState, state._state);
                entity.SetState(state._state, snapshot.Timestamp);
                entity.LastReceivedSnapshot = snapshot.Sequence;
                OnEntitySnapshotReceived?.Invoke(entity);
            }
        }

        /// <summary>
        /// SilenceDestruction picks OnSilentDespawn over OnDespawn; OnEntityDespawned is raised in
        /// both cases, and the list is emptied for the next use.
        /// </summary>
        void DespawnListed()
        {
            for (int i = 0; i < _despawnList.Count; i++)
            {
                INetworkedEntity entity = _despawnList[i];
                _entities.Remove(entity.NetworkID);
                if (entity.SilenceDestruction)
                    entity.OnSilentDespawn();
                else
                    entity.OnDespawn();
                OnEntityDespawned?.Invoke(entity);
            }
            _despawnList.Clear();
        }
    }
}
