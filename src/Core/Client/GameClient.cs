using Neon.Core;
using Neon.Core.Entities;
using Neon.Core.GameEngine;
using Neon.Core.IO;
using Neon.Core.Messages;
using Neon.Core.Server;
using Neon.Core.Utils;
using Neon.Debug;
using System.Collections.Concurrent;
using static Neon.Core.IO.DataReader;

namespace Neon.Core.Client
{
    public delegate void GameClientConnectHandler();
    public delegate void GameClientJoinedRoomHandler(ReaderState streamBegin, DataReader reader);
    public delegate void GameClientLeftRoomHandler();
    public delegate void GameClientConnectFailedHandler(ConnectionStatus status, string message);
    public delegate void GameClientDisconnected(ConnectionStatus status, string reason);
    public delegate void GameClientEntitySpawnHandler(INetworkedEntity entity);
    public delegate void GameClientPostEntitySpawnHandler(INetworkedEntity entity);
    public delegate void GameClientEntityDespawnHandler(INetworkedEntity entity);
    public delegate void GameClientEntitySnapshotReceivedHandler(INetworkedEntity entity);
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
        double NetworkTime { get; }

        bool LogSnapshots { get; set; }
        bool DiscardSnapshots { get; set; }

        /// <summary>
        /// Round trip time to the server in milliseconds
        /// </summary>
        float RTT { get; }

        void AddMessageListener(ushort messageType, GameClientMessageHandler handler);
        void RemoveMessageListener(ushort messageType, GameClientMessageHandler handler);

        void SetMessageQueueRunning(bool running);
        void PumpMessageQueue();
        
        void UpdateNetworkTime();

        void Connect(byte[] connectToken);
        void Disconnect();

        DataWriter BeginMessage(ushort messageType);
        void EndMessage(DataWriter writer, QoSChannel channel);
    }
}
