using System.Collections.Generic;
using System.Collections.ObjectModel;
using Neon.Core.Client;
using Neon.Core.IO;
using Neon.Core.Entities;
using SBM.Logging;
using Neon.Debug;

namespace Neon.Core.Server
{
    public delegate void ServerApproveClient(ServerClientApproval approval);
    public delegate void ServerClientConnected(IServerClient client);
    public delegate void ServerClientDisconnected(IServerClient client);
    public delegate void ServerEndpointTick();

	public interface IGameServer
    {
        event ServerApproveClient OnApproveClient;
        event ServerClientConnected OnClientConnected;
        event ServerClientDisconnected OnClientDisconnected;
        event ServerEndpointTick OnEndpointTick;

        int Port { get; }
        EntityTable EntityTable { get; }

        ReadOnlyCollection<IServerClient> RemoteClients { get; }
        ReadOnlyCollection<IServerRoom> Rooms { get; }

        EndpointSimulator Simulator { get; }
        bool MonitorTraffic { get; set; }
        IDebugDrawer DebugDrawer { get; set; }
        ISBMLog DebugLogger { get; set; }
        bool EnableVerboseNetcodeLogs { get; set; }

        void AddMessageListener(ushort messageType, ServerMessageHandler handler);
        void RemoveMessageListener(ushort messageType, ServerMessageHandler handler);
        void DefineMessageName(ushort messageType, string name);

        /// <summary>
        /// Creates a room and adds it to the list of active rooms.  The returned room is not running and must be
        /// started using the Room.Start method.  If an output file is specified, the created room will write
        /// world snapshot data to that file.  This data can be replayed using the ReplayPlayer client.
        /// </summary>
        T AddRoom<T>(int tickrate, ISBMLog logger = null, string outputFile = null) where T : IServerRoom, new();
        void RemoveRoom(IServerRoom room);
        
        void DrawDebugDisplay();

        void Start();
        void Stop();

        DataWriter BeginMessage(ushort messageType);
        void EndMessage(IServerClient target, DataWriter writer, QoSChannel channel);
        void EndMessage(List<IServerClient> targets, DataWriter writer, QoSChannel channel);
        void EndMessage(DataWriter writer, QoSChannel channel);
    }
}
