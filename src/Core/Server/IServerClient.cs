using Neon.Core.Utils;
using Neon.Debug;
using System.Net;
using Neon.Core.Messages;
using Neon.Core.Snapshot;
using Neon.Core.Entities;
using System.Net.Sockets;

namespace Neon.Core.Server
{
	public delegate void ServerClientMessageHandler(IServerClient sender, byte[] payload, int size);
	
	public interface IServerClient
    {
        event ServerClientMessageHandler OnMessageReceived;

        byte[] UserData { get; }
        IServerRoom Room { get; set; }
        uint ClientID { get; set; } //This is the ID we assign for creating messages.

        EndPoint ClientEndpoint { get; }
        EndpointSimulator EndpointSim { get; set; }
        SequenceNumber LastAckedSnapshotSequence { get; set; }
        WorldSnapshot LastAckedSnapshot { get;  }
        float RTT { get; set; }
        float PacketLoss { get; }

        void SendPayload(byte[] payload, int size, QoSChannel channel);        
        void ReceivePacket(byte[] payload, int size, EndpointSimulator sim);
        void UpdateEndpoint();
        /// <summary>
        /// Passes a shared snapshot instance to the client. This snapshot should not be modified. Multiple clients
        /// receive the same snapshot instance to save memory.
        /// </summary>
        /// <param name="snapshot"></param>
        void AddSnapshot(WorldSnapshot snapshot);
        void ClearSnapshots();

        void PushEntityOntoQueue(INetworkedEntity entity, bool startsAtTop);
        void RemoveEntityFromQueue(INetworkedEntity entity);
        void UpdateQueue();

        bool DequeueEntity(out INetworkedEntity entity);
        void Disconnect(string reason = null);
    }
}
