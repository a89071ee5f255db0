/*
 * Contract for a room running at a tickrate on a game server. It holds a client list, spawns and
 * despawns entities, routes incoming messages to per-type listeners, and sends messages to all its
 * clients, one client or a list. Init binds it to a server with an optional output file, and
 * ShutdownHandle is a WaitHandle that can be waited on.
 */
using Neon.Core.Entities;
using Neon.Core.IO;
using Neon.Core.Snapshot;
using Neon.Core.GameEngine;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Neon.Core.Messages;
using Neon.Core.Utils;
using SBM.Logging;

namespace Neon.Core.Server
{
	/// <summary>
	/// Handlers receive the sending client and a reader over that client's message.
	/// </summary>
	public delegate void ServerMessageHandler(IServerClient sender, DataReader reader);
	public delegate void ServerRoomCommandHandler(List<string> commandArgs);
	
	public interface IServerRoom
    {
        int Tickrate { get; set; }
        IGameServer Server { get; }
        ISBMLog DebugLogger { get; set; }
        bool IsPaused { get; set; }
        double RoomTime { get; set; }

        ReadOnlyCollection<IServerClient> Clients { get; }

        WaitHandle ShutdownHandle { get; }
        
        void AddMessageListener(ushort messageType, ServerMessageHandler handler);
        void RemoveMessageListener(ushort messageType, ServerMessageHandler handler);

        /// <summary>
        /// Writers from BeginMessage are completed by one of the three EndMessage overloads, which
        /// target all clients, one client or a list.
        /// </summary>
        DataWriter BeginMessage(ushort messageType);

        void EndMessage(DataWriter writer, QoSChannel channel);
        void EndMessage(IServerClient target, DataWriter writer, QoSChannel channel);
        void EndMessage(List<IServerClient> targets, DataWriter writer, QoSChannel channel);

        void AddClient(IServerClient client);
        void RemoveClient(IServerClient client);
        IServerClient FindClient(uint clientID);

        void Spawn(INetworkedEntity entity);
        void Despawn(INetworkedEntity entity);
        
        void Start();

        void DrawDebugOverlay();
        
        void Init(IGameServer server, int tickrate, string outputFile = null);
        void Shutdown();
        void HandleMessage(IServerClient sender, ushort messageType, DataReader reader);
    }
}
