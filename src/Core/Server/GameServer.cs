using NetcodeIO.NET;
using Neon.Core.Entities;
using Neon.Core.IO;
using Neon.Core.Messages;
using Neon.Core.Snapshot;
using Neon.Core.Utils;
using Neon.Debug;
using SBM.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace Neon.Core.Server
{
    /// <summary>
    /// Basic server which communicated with <see cref="GameClient"/> instances.
    /// </summary>
    public sealed class GameServer : IGameServer
    {
        EntityTable _entityTable;

        ExposableList<IServerClient> _clients;
        IServerClient[] _remoteClients;
        NetcodeIO.NET.Server _server;

        EndpointSimulator _endpointSimulator;

        ListTable<ushort, ServerMessageHandler> _messageListeners;
        List<ServerClientApproval> _pendingApprovals;

        ExposableList<IServerRoom> _rooms;
        ISBMLog _logger;

        bool _monitorTraffic;
        NetworkMonitor _monitorIn, _monitorOut;
        IDictionary<DataWriter, ushort> _tempActiveWriters = new ConcurrentDictionary<DataWriter, ushort>();

        /// <summary>
        /// Invoked when a client wishes to connect to the server. Handle this event to specify whether the client is approved to connect.
        /// </summary>
        public event ServerApproveClient OnApproveClient;
        /// <summary>
        /// Invoked when a client has connected to the server
        /// </summary>
        public event ServerClientConnected OnClientConnected;
        /// <summary>
        /// Invoked when a client has disconnect from the server
        /// </summary>
        public event ServerClientDisconnected OnClientDisconnected;
        /// <summary>
        /// Invoked when the server's internal reliable endpoint has updated and processed packet-level messages (i.e. ACKS)
        /// </summary>
        public event ServerEndpointTick OnEndpointTick;

        #region Accessors/Mutators/Properties

        /// <summary>
        /// Gets the port this server is running on
        /// </summary>
        public int Port { get { if (_server == null) return -1; return _server.Port; } }
        /// <summary>
        /// Gets a read-only collection of remote clients connected to the server
        /// </summary>
        public ReadOnlyCollection<IServerClient> RemoteClients
        {
            get
            {
                if (_clients == null) throw new NullReferenceException("Clients collection is null!");
                return _clients.ReadOnlyList;
            }
        }
        /// <summary>
        /// Gets a read-only collection of rooms on the server
        /// </summary>
        public ReadOnlyCollection<IServerRoom> Rooms
        {
            get
            {
                if (_rooms == null) throw new NullReferenceException("Rooms collection is null!");
                return _rooms.ReadOnlyList;
            }
        }

        /// <summary>
        /// Gets this server's endpoint simulator, which can be used to mimic bad network conditions
        /// </summary>
        public EndpointSimulator Simulator { get { return _endpointSimulator; } }

        /// <summary>
        /// Gets or sets whether to capture network traffic over brief periods of time for analysis in a debug console.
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

        /// <summary>
        /// Gets the entity table which stores all entities on this server
        /// </summary>
        public EntityTable EntityTable { get { return _entityTable; } }

        /// <summary>
        /// Gets or sets an <see cref="IDebugDrawer"/> object to help visualize server room state
        /// </summary>
        public IDebugDrawer DebugDrawer { get; set; }
        /// <summary>
        /// Gets or sets the <see cref="ISBMLog"/> object used for debug logging. Must be non-null
        /// </summary>
        public ISBMLog DebugLogger { get { return _logger; }
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                _logger = value;
            }
        }

        /// <summary>
        /// Gets or sets whether to receive verbose logs from the internal <see cref="NetcodeIO.NET.Server"/>
        /// </summary>
        public bool EnableVerboseNetcodeLogs
        {
            get { return _server.LogLevel == NetcodeLogLevel.Debug; }
            set
            {
                _server.LogLevel = value ? NetcodeLogLevel.Debug : NetcodeLogLevel.None;
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of <see cref="GameServer"/> using the specified connection parameters
        /// </summary>
        /// <param name="maxConnections">The maximum amount of connections the server can have. Must be greater than zero.</param>
        /// <param name="publicIP">The server's public IP address. Must be non-null.</param>
        /// <param name="port">The port to listen for connections on. Must be non-negative.</param>
        /// <param name="protocolID">The protocol ID number for the internal <see cref="NetcodeIO.NET.Server"/></param>
        /// <param name="privateKey">The key to use for securing netcode connections. Must be 32 bytes long.</param>
        public GameServer(int maxConnections, string publicIP, int port, ulong protocolID, byte[] privateKey)
        {
            if (privateKey == null) throw new ArgumentNullException(nameof(privateKey));
            if (privateKey.Length != 32) throw new ArgumentOutOfRangeException(nameof(privateKey));
            if (publicIP == null) throw new ArgumentNullException(nameof(publicIP));

            _entityTable = new EntityTable();

            _monitorIn = new NetworkMonitor("Server [Received]");
            _monitorOut = new NetworkMonitor("Server [Sent]");
            _clients = new ExposableList<IServerClient>();
            _remoteClients = new IServerClient[maxConnections];
            _server = new NetcodeIO.NET.Server(maxConnections, publicIP, port, protocolID, privateKey);
            
            _rooms = new ExposableList<IServerRoom>();

            _endpointSimulator = new EndpointSimulator();
            _endpointSimulator.OnTick += EndpointTick;

            _messageListeners = new ListTable<ushort, ServerMessageHandler>();
            _pendingApprovals = new List<ServerClientApproval>();

            _server.OnClientConnected += ServerOnClientConnected;
            _server.OnClientDisconnected += ServerOnClientDisconnected;
            _server.OnClientMessageReceived += ServerOnMessageReceived;

            _logger = new ConsoleLogger();

            DefineMessageName((ushort)BuiltinMessageTypes.AckSnapshot, "Snapshot Ack");
            DefineMessageName((ushort)BuiltinMessageTypes.ClientApproved, "ClientApproved");
            DefineMessageName((ushort)BuiltinMessageTypes.ClientJoinedRoom, "ClientJoinedRoom");
            DefineMessageName((ushort)BuiltinMessageTypes.ClientLeftRoom, "ClientLeftRoom");
            DefineMessageName((ushort)BuiltinMessageTypes.Ping, "Ping");
            DefineMessageName((ushort)BuiltinMessageTypes.WorldSnapshot, "Snapshot");
        }

        /// <summary>
        /// Adds a message handler on the server for client->server messages
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="handler"></param>
        public void AddMessageListener(ushort messageType, ServerMessageHandler handler)
        {
            _messageListeners.AddValue(messageType, handler);
        }

        /// <summary>
        /// Removes a message handler from the server for client->server messages
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="handler"></param>
        public void RemoveMessageListener(ushort messageType, ServerMessageHandler handler)
        {
            _messageListeners.RemoveValue(messageType, handler);
        }

        /// <summary>
        /// Defines a user-friendly name for a custom message type for debugging and logging purposes.
        /// </summary>
        /// <param name="messageType"></param>
        /// <param name="name"></param>
        public void DefineMessageName(ushort messageType, string name)
        {
            _monitorIn.DefineName(messageType, name);
            _monitorOut.DefineName(messageType, name);
        }

        /// <summary>
        /// Adds an <see cref="IServerRoom"/> instance to the <see cref="GameServer"/>
        /// </summary>
        /// <typeparam name="T">The type of <see cref="IServerRoom"/> to instantiate.</typeparam>
        /// <param name="tickrate">The tickrate of the room, in milliseconds. Must be greater than zero.</param>
        /// <param name="logger">The <see cref="ISBMLog"/> object to use for debug logging. Defaults to using the <see cref="GameServer"/>'s logger if null.</param>
        /// <param name="outputFile">The file the output room log (separate from the server log)</param>
        /// <returns>The room instance instantiated</returns>
        public T AddRoom<T>(int tickrate, ISBMLog logger = null, string outputFile = null) where T : IServerRoom, new()
        {
            if (tickrate <= 0) throw new ArgumentOutOfRangeException(nameof(tickrate));

            T room = new T();

            ISBMLog targetLogger = logger == null ? _logger : logger;
            room.DebugLogger = targetLogger;
            _rooms.Add(room);
            room.Init(this, tickrate, outputFile);
            return room;
        }

        /// <summary>
        /// Removes an <see cref="IServerRoom"/> instance to the <see cref="GameServer"/>
        /// </summary>
        /// <param name="room"></param>
        public void RemoveRoom(IServerRoom room)
        {
            if (room == null) throw new ArgumentNullException(nameof(room));

            if (room.Server != this)
                throw new InvalidOperationException("Cannot remove room from server it doesn't belong to");

            if (room.Clients.Count > 0)
            {
                for (int i = 0; i < room.Clients.Count; i++)
                {
                    room.Clients[i].Room = null;
                }
            }

            room.Shutdown();
            _rooms.Remove(room);
        }

        public void DrawDebugDisplay()
        {
            if (DebugDrawer == null) return;

            if (_rooms._list.Count > 0)
                _rooms[0].DrawDebugOverlay();
        }

        /// <summary>
        /// Starts the server.
        /// </summary>
        /// <exception cref="NullReferenceException">Thrown if internal server is null</exception>
        public void Start()
        {
            if (_server == null) throw new NullReferenceException("Internal server is null!");

            _endpointSimulator.Start();
            _server.Start();
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        /// <exception cref="NullReferenceException">Thrown if internal server is null</exception>
        public void Stop()
        {
            if (_endpointSimulator != null)
                _endpointSimulator.Stop();

            if (_server == null) throw new NullReferenceException("Internal server is null!");

            WaitHandle[] waitHandles = new WaitHandle[_rooms._list.Count];

            if (_rooms._list.Count > 0)
            {
                for (int i = 0; i < _rooms._list.Count; i++)
                {
                    waitHandles[i] = _rooms[i].ShutdownHandle;
                    _rooms[i].Shutdown();
                }
            }

            _server.Stop();

            _monitorIn.Stop();
            _monitorOut.Stop();

            if (waitHandles.Length > 0)
                WaitHandle.WaitAll(waitHandles);
        }

        /// <summary>
        /// Creates a new <see cref="DataWriter"/> and writes the specified message type as a <see cref="UInt16"/> at the start of the writer stream. 
        /// All payloads sent in the <see cref="GameServer"/>'s loop require a message type at the beginning of the byte stream.
        /// </summary>
        /// <param name="messageType"></param>
        /// <returns></returns>
        public DataWriter BeginMessage(ushort messageType)
        {
            DataWriter writer = DataWriter.Get();
            writer.WriteUInt16(messageType);

            // Record writer and message type if we're monitoring traffic.
            // Do not forget to remove the entry once the client calls EndMessage()
            if (_monitorTraffic)
            {
                _tempActiveWriters[writer] = messageType;
            }

            return writer;
        }

        /// <summary>
        /// Ends a message started by <see cref="BeginMessage(ushort)"/>. Disposes the <see cref="DataWriter"/> passed as a parameter and sends the message to the target <see cref="GameClient"/>
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="target"></param>
        public void EndMessage(IServerClient target, DataWriter writer, QoSChannel channel)
        {
            writer.Flush();
            ByteBuffer buffer = writer.BaseWriter.InternalBuffer;

            if (_monitorTraffic && _tempActiveWriters.ContainsKey(writer))
            {
                try
                {
                    int overhead = GetOverhead(channel);
                    _monitorOut.CaptureMessage(_tempActiveWriters[writer], buffer.Length + overhead);
                    _tempActiveWriters.Remove(writer);
                }
                catch (Exception ex)
                {
                    DebugLogger.LogError(ex.Message + "\n" + ex.StackTrace);
                    throw;
                }
            }

            target.SendPayload(buffer.InternalBuffer, buffer.Length, channel);
            writer.Dispose();
        }

        public void EndMessage(List<IServerClient> targets, DataWriter writer, QoSChannel channel)
        {
            writer.Flush();
            ByteBuffer buffer = writer.BaseWriter.InternalBuffer;

            if (_monitorTraffic && _tempActiveWriters.ContainsKey(writer))
            {
                try
                {
                    int overhead = GetOverhead(channel);
                    _monitorOut.CaptureMessage(_tempActiveWriters[writer], (buffer.Length + overhead) * targets.Count);
                    _tempActiveWriters.Remove(writer);
                }
                catch (Exception ex)
                {
                    DebugLogger.LogError(ex.Message + "\n" + ex.StackTrace);
                    throw;
                }
            }

            if (targets.Count > 0)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    targets[i].SendPayload(buffer.InternalBuffer, buffer.Length, channel);
                }
            }
            writer.Dispose();
        }

        /// <summary>
        /// Ends a message started by <see cref="BeginMessage(ushort)"/>. Disposes the <see cref="DataWriter"/> passed as a parameter and sends the message to all remote clients
        /// </summary>
        /// <param name="writer"></param>
        public void EndMessage(DataWriter writer, QoSChannel channel)
        {
            writer.Flush();
            ByteBuffer buffer = writer.BaseWriter.InternalBuffer;

            if (_monitorTraffic && _tempActiveWriters.ContainsKey(writer))
            {
                try
                {
                    int overhead = GetOverhead(channel);
                    _monitorOut.CaptureMessage(_tempActiveWriters[writer], (buffer.Length + overhead) * _clients._list.Count);
                    _tempActiveWriters.Remove(writer);
                }
                catch (Exception ex)
                {
                    DebugLogger.LogError(ex.Message + "\n" + ex.StackTrace);
                    throw;
                }
            }

            lock (_clients)
            if (_clients._list.Count > 0)
            {
                for (int i = 0; i < _clients._list.Count; i++)
                {
                    _clients[i].SendPayload(buffer.InternalBuffer, buffer.Length, channel);
                }
            }
            writer.Dispose();
        }

        int GetOverhead(QoSChannel channel)
        {
            return 58;
        }

        #region NetcodeIO.NET event handlers

        void ServerOnClientConnected(RemoteClient remoteClient)
        {
            ServerClient client = new ServerClient(remoteClient, _server);
            client.ClientID = (uint)remoteClient.ClientID;
            client.EndpointSim = new EndpointSimulator();
            client.EndpointSim.Enabled = true;
            client.EndpointSim.BaseLatency = _endpointSimulator.BaseLatency;
            client.EndpointSim.PingJitter = _endpointSimulator.PingJitter;
            client.EndpointSim.PacketLoss = _endpointSimulator.PacketLoss;
            client.EndpointSim.PacketDuplication = _endpointSimulator.PacketDuplication;

            ServerClientApproval approval = new ServerClientApproval(client, (int)remoteClient.ClientIndex);

            if (OnApproveClient != null)
            {
                OnApproveClient(approval);
            }

            // If approved (or nobody is listening for approval) then register the client
            if (approval.ApprovalState == ClientApprovalState.Approved || approval.ApprovalState == ClientApprovalState.Pending)
            {
                HandleApprovedClient(approval.Client, approval._clientSlot);
                return;
            }
            // If denied, then disconnect the client
            if (approval.ApprovalState == ClientApprovalState.Denied)
            {
                client.Disconnect("Server denied connection");
                return;
            }
            // Otherwise it is suspended, so add it to the pending approvals list
            lock (_pendingApprovals)
            {
                _pendingApprovals.Add(approval);
            }
        }

        internal void ServerOnClientDisconnected(RemoteClient remoteClient)
        {
            if (remoteClient == null) return;

            // Callback is executed from NetcodeIO thread
            // Remove it from the pending approvals and remote clients list if it's there.
            lock (_pendingApprovals)
                for (int i = 0; i < _pendingApprovals.Count; i++)
                {
                    if (_pendingApprovals[i]._clientSlot == remoteClient.ClientIndex)
                    {
                        _pendingApprovals.RemoveAt(i);
                        break;
                    }
                }

            // Get the client from the internal array
            IServerClient client = _remoteClients[remoteClient.ClientIndex];
            if (client == null) return;

            // Remove client from any present rooms
            if (client.Room != null)
            {
                client.Room.RemoveClient(client);
            }

            // Handle disconnect callback and remove client from array
            if (OnClientDisconnected != null)
            {
                OnClientDisconnected(client);
            }
            _remoteClients[remoteClient.ClientIndex] = null;
            lock (_clients)
            {
                _clients.Remove(client);
            }
        }

        void ServerOnMessageReceived(RemoteClient remoteClient, byte[] payload, int size)
        {
            if (remoteClient == null) return;

            // Callback is executed from NetcodeIO thread
            // Get the client from the internal array
            IServerClient client = _remoteClients[remoteClient.ClientIndex];
            if (client == null) return;

            client.ReceivePacket(payload, size, client.EndpointSim);
        }

        void ProcessClientMessage(IServerClient sender, byte[] payload, int size)
        {
            using (DataReader stream = DataReader.Get(payload, size))
            {
                // Read the message type first and capture it if necessary
                ushort messageType = stream.ReadUInt16();
                if (_monitorTraffic)
                {
                    try
                    {
                        _monitorIn.CaptureMessage(messageType, size + GetOverhead(QoSChannel.Unreliable));
                    }
                    catch (Exception ex)
                    {
                        DebugLogger.LogError(ex.Message + "\n" + ex.StackTrace);
                        throw;
                    }
                }
                DataReader.ReaderState state = stream.GetState();

                List<ServerMessageHandler> handlers = _messageListeners.GetList(messageType);

                // First allow any listeners on the GameServer to handle the message
                if (handlers.Count > 0)
                {
                    for (int i = 0; i < handlers.Count; i++)
                    {
                        handlers[i](sender, stream);
                        stream.SetState(state);
                    }
                }

                // Then allow the IServerRoom to handle it
                if (sender.Room != null)
                {
                    sender.Room.HandleMessage(sender, messageType, stream);
                }
            }
        }

        void HandleApprovedClient(IServerClient client, int slot)
        {
            client.OnMessageReceived += ProcessClientMessage;
            _remoteClients[slot] = client;
            lock (_clients)
            {
                _clients.Add(client);
            }

            // Let the client know its ID
            DataWriter writer = BeginMessage((ushort)BuiltinMessageTypes.ClientApproved);
            writer.WriteUInt32(client.ClientID);
            EndMessage(client, writer, QoSChannel.Reliable);

            if (OnClientConnected != null)
            {
                OnClientConnected(client);
            }
        }

        #endregion

        void EndpointTick()
        {
            // Update monitor
            if (_monitorTraffic)
            {
                try
                {
                    _monitorIn.BeginFrame();
                    _monitorOut.BeginFrame();
                }
                catch (Exception ex)
                {
                    DebugLogger.LogError(ex.Message + "\n" + ex.StackTrace);
                    throw;
                }
            }

            // Process approvals on main thread so that we don't execute the handler (which the user may write) from the netcode thread.
            lock (_pendingApprovals)
                if (_pendingApprovals.Count > 0)
                {
                    for (int i = 0; i < _pendingApprovals.Count; i++)
                    {
                        // If approved, then register the client with the server and start listening from its messages
                        if (_pendingApprovals[i].ApprovalState == ClientApprovalState.Approved)
                        {
                            HandleApprovedClient(_pendingApprovals[i].Client, _pendingApprovals[i]._clientSlot);
                        }
                        // Otherwise, if it was denied, the disconnect the client and send a payload
                        else if (_pendingApprovals[i].ApprovalState == ClientApprovalState.Denied)
                        {
                            _pendingApprovals[i].Client.Disconnect("Server denied connection");
                        }
                    }
                    // Remove all approved and denied clients
                    _pendingApprovals.RemoveAll(ApprovalHandled);
                }

            // Process the reliable endpoint for connected clients
            lock (_clients)
                if (_clients._list.Count > 0)
                {
                    for (int i = 0; i < _clients._list.Count; i++)
                    {
                        if (_clients[i].Room == null) // Room handles its own clients
                        {
                            _clients[i].UpdateEndpoint();
                        }
                    }
                }

            // Invoke the endpoint tick event
            if (OnEndpointTick != null)
            {
                OnEndpointTick();
            }
        }

        #region Private Helper Methods 

        bool ApprovalHandled(ServerClientApproval approval)
        {
            return approval.ApprovalState > ClientApprovalState.Pending;
        }

        #endregion
    }
}
