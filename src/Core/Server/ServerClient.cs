using Neon.Core.Entities;
using Neon.Core.IO;
using Neon.Core.Snapshot;
using Neon.Core.Utils;
using Neon.Debug;
using NetcodeIO.NET;
using System;
using System.Collections.Generic;
using System.Net;
using ReliableNetcode;
using NetcodeIO.NET.Utils.IO;

namespace Neon.Core.Server
{
    /// <summary>
    /// A non-serialized instance of a remote client used internally by the server. Contains all server-relevant data, and is presented to the game
    /// through custom implementations of IServerRoom
    /// </summary>
    public sealed class ServerClient : IServerClient
    {
        struct EntityDestruction
        {
            public NetworkEntityID EntityID;
            public SequenceNumber SnapshotSequence;
        }

        #region Accessors/Mutators/Properties

        /// <summary>
        /// Gets the user data of this client as an array of bytes
        /// </summary>
        public byte[] UserData
        {
            get
            {
                if (RemoteClient == null)
                    throw new NullReferenceException("Internal client is null!");
                return RemoteClient.UserData;
            }
        }

        /// <summary>
        /// Gets or sets the room this client is currently a part of
        /// </summary>
        public IServerRoom Room { get; set; }
        /// <summary>
        /// Gets the sequence number of the last snapshot acknowledged by this remote client
        /// </summary>
        public SequenceNumber LastAckedSnapshotSequence { get; set; }
        /// <summary>
        /// Gets a reference to the last acknowledged snapshot by this remote client, or null if none actually exist
        /// </summary>
        public WorldSnapshot LastAckedSnapshot { get { return _snapshotBuffer.FindBySequence(LastAckedSnapshotSequence); } }
        /// <summary>
        /// Gets the client ID associated with this remote client. This value is assigned by the server upon approving the connection.
        /// </summary>
        public uint ClientID { get; set; }
        /// <summary>
        /// Gets the endpoint of this client
        /// </summary>
        public EndPoint ClientEndpoint { get { return RemoteClient.RemoteEndpoint; } }
        /// <summary>
        /// Gets the average round-trip time for this client in milliseconds
        /// </summary>
        public float RTT { get; set; }
        /// <summary>
        /// Gets the packet loss for this client
        /// </summary>
        public float PacketLoss { get { return ReliableEndpoint.PacketLoss; } }

        // Events
        /// <summary>
        /// Adds or sets a delegate triggered when this client has received message data from the internal reliable endpoint
        /// </summary>
        public event ServerClientMessageHandler OnMessageReceived;

        // Internal accessors
        internal RemoteClient RemoteClient { get; set; }
        internal ReliableEndpoint ReliableEndpoint { get; set; }
        internal NetcodeIO.NET.Server Server { get; set; }
        public EndpointSimulator EndpointSim { get; set; }

        #endregion

        SnapshotBuffer _snapshotBuffer;
        BubblingPriorityQueue<INetworkedEntity> _entityUpdateQueue;

        public ServerClient(RemoteClient remoteClient, NetcodeIO.NET.Server server)
        {
            RemoteClient = remoteClient;
            Server = server;

            _snapshotBuffer = new SnapshotBuffer(64);
            _entityUpdateQueue = new BubblingPriorityQueue<INetworkedEntity>();

            ReliableEndpoint = new ReliableEndpoint();
            ReliableEndpoint.TransmitCallback = TransmitPacket;
            ReliableEndpoint.ReceiveCallback = ReceiveMessage;
        }

        /// <summary>
        /// Sends a payload of a specified length over the internal reliable endpoint
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="size"></param>
        /// <param name="channel"></param>
        public void SendPayload(byte[] payload, int size, QoSChannel channel)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            if (payload.Length < size) throw new ArgumentOutOfRangeException(nameof(payload));
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            if (RemoteClient == null) throw new NullReferenceException("Internal client is null!");

            ReliableEndpoint.SendMessage(payload, size, (QosType)channel);
        }

        /// <summary>
        /// Receives a packet into the internal reliable endpoint and processes
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="size"></param>
        public void ReceivePacket(byte[] payload, int size, EndpointSimulator sim)
        {
            if (sim == null || sim.Enabled == false)
                ReliableEndpoint.ReceivePacket(payload, size);
            else
                sim.EnqueueMessage(ReliableEndpoint, payload, size);
        }

        /// <summary>
        /// Updates the internal reliable endpoint
        /// </summary>
        public void UpdateEndpoint()
        {
            ReliableEndpoint.Update();
            if (EndpointSim != null)
                EndpointSim.PumpMessageQueue();
        }

        /// <summary>
        /// Disconnects this client from the server
        /// </summary>
        /// <param name="reason"></param>
        public void Disconnect(string reason = null)
        {
            Server.Disconnect(RemoteClient, reason);
        }

        #region Snapshot

        public void AddSnapshot(WorldSnapshot snapshot)
        {
            _snapshotBuffer.AddSnapshot(snapshot);
        }

        public void ClearSnapshots()
        {
            _snapshotBuffer.Clear();
        }

        public void PushEntityOntoQueue(INetworkedEntity entity, bool startsAtTop)
        {
            if (startsAtTop)
            {
                _entityUpdateQueue.Enqueue(entity, 0, true);
                return;
            }

            int relevance = entity.GetUpdatePriority(this);

            if (relevance == -1) return;

            _entityUpdateQueue.Enqueue(entity, relevance, false);
        }

        public void RemoveEntityFromQueue(INetworkedEntity entity)
        {
            _entityUpdateQueue.Remove(entity);
        }

        public void UpdateQueue()
        {
            _entityUpdateQueue.UpdateQueue();
        }

        public bool DequeueEntity(out INetworkedEntity entity)
        {
            return _entityUpdateQueue.Dequeue(out entity);
        }

        #endregion

        #region Private Methods

        void TransmitPacket(byte[] payload, int size)
        {
            RemoteClient.SendPayload(payload, size);
        }

        void ReceiveMessage(byte[] payload, int size)
        {
            if (OnMessageReceived != null)
            {
                OnMessageReceived(this, payload, size);
            }
        }

        #endregion
    }
}
