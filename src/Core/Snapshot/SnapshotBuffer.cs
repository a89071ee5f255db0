namespace Neon.Core.Snapshot
{
    using Neon.Core.Utils;
    using System;

    /// <summary>
    /// This is a buffer of snapshots. It simply tracks the 
    /// specified number of snapshots and provides retrieval
    /// methods for accessing them.
    /// </summary>
    public sealed class SnapshotBuffer : ISnapshotBuffer
    {
        /// <summary>
        /// The number of snapshots this instance is tracking.
        /// </summary>
        public int SnapshotCount { get { return _numSnapshots; } }


        /// <summary>
        /// Deep copies another snapshot buffer into a new buffer.
        /// </summary>
        /// <param name="other">
        /// The other snapshot buffer to copy.
        /// </param>
        public SnapshotBuffer(SnapshotBuffer other)
        {
            _snapshots = new WorldSnapshot[other._snapshots.Length];
            _numSnapshots = other._numSnapshots;
            _writePos = other._writePos;
            _currentPos = other._currentPos;

            for (int i = 0; i < _snapshots.Length; i++)
            {
                if (other._snapshots[i] != null)
                {
                    _snapshots[i] = new WorldSnapshot(other._snapshots[i]);
                }
            }
        }

        /// <summary>
        /// Constructs a new instance of the snapshot buffer tracking 
        /// the specified number of snapshots.
        /// </summary>
        /// <param name="historyCount">
        /// The number of snapshots that this instance can track.
        /// </param>
        public SnapshotBuffer(int historyCount)
        {
            _snapshots = new WorldSnapshot[historyCount];
            _numSnapshots = 0;
            _writePos = 0;
            _currentPos = 0;
        }


        /// <summary>
        /// Since snapshots are simulation events, they can have messages
        /// attached to them. Each message is time stamped*, meaning it 
        /// was received at different points of the simulation.
        /// 
        /// We may also get messages directly from the renderer, 
        /// so handle that as well.
        /// 
        /// NOTE: Since this message is only relevant when the snapshot is 
        /// transferred over the network (this is what client snapbuffer 
        /// already does), I am placing this message here, so we have 
        /// to only ever perform 1 copy operation of the messageBuffer 
        /// into our snapshot.
        /// </summary>
        /// <param name="messageBuffer">
        /// The messageBuffer received with this message.
        /// </param>
        /// <param name="timestamp">
        /// The timestamp at which the message was received.
        /// </param>
        public void CaptureMessage(ByteBuffer messageBuffer, double timestamp)
        {
            if (_numSnapshots == 0)
            {
                return;
            }

            FindRelative(0).CaptureMessage(messageBuffer, timestamp);
        }

        public void AddSnapshot(WorldSnapshot snapshot)
        {
            if (_snapshots[_writePos] != null)
            {
                _snapshots[_writePos].Dispose();
            }

            _currentPos = _writePos;

            _snapshots[_writePos++] = snapshot;
            _writePos %= _snapshots.Length;

            if (_numSnapshots < _snapshots.Length)
            {
                _numSnapshots++;
            }
        }

        /// <summary>
        /// Finds a snapshot relative to our current process frame 
        /// or backwards frames.
        /// </summary>
        /// <param name="rewindFrames">
        /// The number of frames to rewind from the current process frame.
        /// 0 corresponds to the last snapshot added. 
        /// </param>
        /// <returns>
        /// A snapshot specified backwards from the current frame. Throws
        /// InvalidOperationException if fewer snapshots are tracked.
        /// </returns>
        public WorldSnapshot FindRelative(int rewindFrames)
        {
            if (rewindFrames >= _numSnapshots)
            {
                throw new InvalidOperationException();
            }

            if (rewindFrames == 0)
            {
                return _snapshots[_currentPos];
            }

            int index = _currentPos - rewindFrames;
            index %= _snapshots.Length;

            if (index < 0)
            {
                index += _snapshots.Length;
            }

            return _snapshots[index];
        }

        /// <summary>
        /// Attempts to find a snapshot with the specified sequence number.
        /// </summary>
        /// <param name="sequence">
        /// The sequence number to look for.
        /// </param>
        /// <returns>
        /// A snapshot if the match was found, null otherwise.
        /// </returns>
        public WorldSnapshot FindBySequence(SequenceNumber sequence)
        {
            for (int i = 0; i < _snapshots.Length; i++)
            {
                if (_snapshots[i] != null && _snapshots[i].Sequence == sequence)
                {
                    return _snapshots[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Clears all snapshots and resets the simulation.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _snapshots.Length; i++)
            {
                if (_snapshots[i] != null)
                {
                    _snapshots[i].Dispose();
                    _snapshots[i] = null;
                }
            }

            // Reset writing position
            _numSnapshots = 0;
            _writePos = 0;
            _currentPos = 0;
        }

        /// <summary>
        /// Keeps track of the snapshots so far generated.
        /// </summary>
        int _writePos;
        int _numSnapshots;
        int _currentPos;
        WorldSnapshot[] _snapshots;
    }
}
