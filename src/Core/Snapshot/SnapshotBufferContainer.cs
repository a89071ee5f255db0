namespace Neon.Core.Snapshot
{
using Neon.Core.Utils;

    public class SnapshotBufferContainer : ISnapshotBuffer
    {
        public int SnapshotCount { get { return _buffers[0].SnapshotCount; } }


        /// <summary>
        /// Constructs a new instance of the snapshot buffer container with
        /// the given list of buffers.
        /// </summary>
        /// <param name="buffers">
        /// A list of WorldSnapshotBuffers
        /// </param>
        public SnapshotBufferContainer(ISnapshotBuffer[] buffers)
        {
            if(buffers == null || buffers.Length == 0)
            {
                throw new System.InvalidOperationException("Cannot initialize snapshot buffer container with null or empty array");
            }

            _buffers = buffers;
        }


        /// <summary>
        /// Adds the snapshot to every internal buffer. The memory 
        /// management thereof is handled by each explicit buffer, so
        /// each buffer after the first gets its own copy.
        /// </summary>
        /// <param name="snapshot">
        /// The snapshot to add.
        /// </param>
        public void AddSnapshot(WorldSnapshot snapshot)
        {
            for (int i = 0; i < _buffers.Length; i++)
            {
                _buffers[i].AddSnapshot(i == 0 ? snapshot : new WorldSnapshot(snapshot));
            }
        }

        /// <summary>
        /// Adds a message to be captured in all child buffers.
        /// </summary>
        /// <param name="messageBuffer">
        /// The serialized bytes of the message.
        /// </param>
        /// <param name="timestamp">
        /// The time at which the message was received.
        /// </param>
        public void CaptureMessage(ByteBuffer messageBuffer, double timestamp)
        {
            for (int i = 0; i < _buffers.Length; i++)
            {
                _buffers[i].CaptureMessage(messageBuffer, timestamp);
            }
        }

        /// <summary>
        /// Finds a snapshot by the sequence, using only the first 
        /// internal buffer.
        /// </summary>
        /// <param name="sequence">
        /// The sequence number to look for.
        /// </param>
        /// <returns>
        /// The matching snapshot of the first buffer.
        /// </returns>
        public WorldSnapshot FindBySequence(SequenceNumber sequence)
        {
            return _buffers[0].FindBySequence(sequence);
        }

        /// <summary>
        /// Finds a snapshot relative from our current frame by the specifed
        /// rewind frames. 0 corresponds to our last added snapshot.
        /// Only the first internal buffer is used.
        /// </summary>
        /// <param name="rewindFrames">
        /// The number of frames to rewind.
        /// </param>
        /// <returns>
        /// The snapshot from the first buffer.
        /// </returns>
        public WorldSnapshot FindRelative(int rewindFrames)
        {
            return _buffers[0].FindRelative(rewindFrames);
        }

        /// <summary>
        /// Clears all snapshots and resets the simulation.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _buffers.Length; i++)
            {
                _buffers[i].Clear();
            }
        }

        
        /// <summary>
        /// An array of world snapshot buffers. This is to 
        /// be used in cases where we need to store multiple buffers
        /// of state.
        /// </summary>
        ISnapshotBuffer[] _buffers;
    }
}
