/*
 * Snapshot store contract: add snapshots or captured messages with a timestamp, look up by
 * sequence or by frames back, and clear.
 */
using Neon.Core.Utils;

namespace Neon.Core.Snapshot
{
    public interface ISnapshotBuffer
    {
        int SnapshotCount { get; }
        void AddSnapshot(WorldSnapshot snapshot);
        void CaptureMessage(ByteBuffer messageBuffer, double timestamp);

        WorldSnapshot FindRelative(int rewindFrames);
        WorldSnapshot FindBySequence(SequenceNumber sequence);
        void Clear();
    }
}
