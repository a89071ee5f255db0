using Neon.Core.IO;
using Neon.Core.Messages;
using Neon.Core.Utils;
using Neon.Core.Server;

namespace Neon.Core.Entities
{
    public interface INetworkedEntity
    {
        //Internal Spawn ID given by the network engine
        uint SpawnID { get; set; }

        //GUID provided by the server-side implementation.
        string GUID { get; set; }

        //Name provided by the server-side implementation.
        string Name { get; set; }

        //If this is true calls to OnDespawn will not happen.
        bool SilenceDestruction { get; }

        //The assigned ID of the entity over the network.
        NetworkEntityID NetworkID { get; set; }

        //Sequence number of the last snapshot received by the client to update this instance.
        SequenceNumber LastReceivedSnapshot { get; set; }

        ISerializable CreateState();
        ISerializable GetState(IServerClient client, bool isInitialState);
        void SetState(ISerializable state, double timestamp);
        void OnSilentDespawn();

        INetworkedEntity Clone();
        void Dispose();

        void OnSpawn();
        void OnDespawn();

        bool IsRelevantTo(IServerClient client);
        int GetUpdatePriority(IServerClient client);
    }
}
