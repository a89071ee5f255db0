namespace Neon.Core.Snapshot
{
using Neon.Core.Entities;
    using Neon.Core.IO;
    using Neon.Core.Utils;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Saves snapshots compressed in groups using delta
    /// compression and the known entity layouts.
    /// 
    /// Used mainly for flying backwards in time, but can be
    /// played back forward as well under special circumstances.
    /// The objects collected within the snapshots are used by
    /// the ClientSnapshotRenderer, so playing back the data requires
    /// sending snapshots repeatedly with changed relative tags.
    /// </summary>
    public class SerializableSnapshotBuffer : ISnapshotBuffer
    {
        /// <summary>
        /// Reads snapshot data from the given stream and places it into a
        /// snapshot buffer.
        /// </summary>
        /// <param name="inStream">
        /// The input stream containing our snapshot data.
        /// </param>
        /// <param name="entityTable">
        /// The registry of entity constructors.
        /// </param>
        public void Load(Stream inStream, EntityTable entityTable)
        {
            // Create a reader around the data stream.
            // We want this to be disposable so don't put this as 
            // a member variable.
            BinaryReader reader = new BinaryReader(inStream);

            while (inStream.Position < inStream.Length)
            {
                int flushSize = reader.ReadInt32();
                if (flushSize < 0 || flushSize > inStream.Length - inStream.Position)
                {
                    throw new InvalidDataException("Snapshot group size exceeds the remaining stream data.");
                }

                using (DataReader dataReader = DataReader.Get(reader.ReadBytes(flushSize), flushSize))
                {
                    int flushCount = dataReader.ReadVarInt32();
                    if (flushCount < 0 || flushCount > flushSize)
                    {
                        throw new InvalidDataException("Snapshot count exceeds the group size.");
                    }

                    WorldSnapshot baseSnapshot = WorldSnapshot.Get();
                    baseSnapshot.Deserialize(dataReader, entityTable);
                    _snapshots.Add(baseSnapshot);

                    int msgCount = dataReader.ReadVarInt32();
                    if (msgCount < 0 || msgCount > flushSize)
                    {
                        throw new InvalidDataException("Message count exceeds the group size.");
                    }

                    for (int j = 0; j < msgCount; j++)
                    {
                        int messageLength = dataReader.ReadVarInt32();
                        if (messageLength < 0 || messageLength > flushSize)
                        {
                            throw new InvalidDataException("Message length exceeds the group size.");
                        }

                        double timestamp = dataReader.ReadDouble();
                        byte[] messageBuffer = new byte[messageLength];
                        dataReader.ReadBytes(messageBuffer, messageLength);

                        ByteBuffer msgByteBuffer = ByteBuffer.Get(messageBuffer, messageLength);
                        baseSnapshot.CaptureMessage(msgByteBuffer, timestamp);
                    }

                    for (int i = 0; i < flushCount - 1; i++)
                    {
                        WorldSnapshot deltaSnapshot = WorldSnapshot.Get();
                        deltaSnapshot.DeserializeDelta(baseSnapshot, dataReader, entityTable);
                        _snapshots.Add(deltaSnapshot);

                        msgCount = dataReader.ReadVarInt32();
                        if (msgCount < 0 || msgCount > flushSize)
                        {
                            throw new InvalidDataException("Message count exceeds the group size.");
                        }

                        for (int j = 0; j < msgCount; j++)
                        {
                            int messageLength = dataReader.ReadVarInt32();
                            if (messageLength < 0 || messageLength > flushSize)
                            {
                                throw new InvalidDataException("Message length exceeds the group size.");
                            }

                            double timestamp = dataReader.ReadDouble();
                            byte[] messageBuffer = new byte[messageLength];
                            dataReader.ReadBytes(messageBuffer, messageLength);

                            ByteBuffer msgByteBuffer = ByteBuffer.Get(messageBuffer, messageLength);
                            deltaSnapshot.CaptureMessage(msgByteBuffer, timestamp);
                        }

                        baseSnapshot = deltaSnapshot;
                    }
                }
            }
        }

        /// <summary>
        /// The number of snapshots in this instance.
        /// </summary>
        public int SnapshotCount { get { return _snapshots.Count; } }


        /// <summary>
        /// Constructs a new instance of the snapshot buffer.
        /// </summary>
        /// <param name="outStream">
        /// Stream write the snapshot data.
        /// </param>
        /// <param name="maxFlushCount">
        /// Maximum number of snapshots to track before 
        /// flushing the data to disk.
        /// </param>
        public SerializableSnapshotBuffer(Stream outStream, int maxFlushCount)
        {
            _stream = outStream;
            _writer = new BinaryWriter(_stream);

            _maxFlushCount = maxFlushCount;
            _snapshots = new List<WorldSnapshot>(maxFlushCount);
        }

        /// <summary>
        /// Constructs a dummy serializable snapshot buffer.
        /// This is used for de-serialization.
        /// </summary>
        public SerializableSnapshotBuffer()
        {
            _stream = null;
            _writer = null;

            _maxFlushCount = 0;
            _snapshots = new List<WorldSnapshot>();
        }


        /// <summary>
        /// Writes all buffered snapshots to the output stream.
        /// </summary>
        public void Flush()
        {
            if (_snapshots.Count == 0)
            {
                _writer.Flush();
                return;
            }

            using (DataWriter dataWriter = DataWriter.Get())
            {
                dataWriter.WriteVarInt32(_snapshots.Count);

                // The first snapshot is non-delta
                var baseSnapshot = _snapshots[0];
                _snapshots.RemoveAt(0);
                baseSnapshot.Serialize(dataWriter);
                dataWriter.WriteVarInt32(baseSnapshot.CapturedMessages.Count);
                for (int j = 0; j < baseSnapshot.CapturedMessages.Count; j++)
                {
                    dataWriter.WriteVarInt32(baseSnapshot.CapturedMessages[j].Message.Length);
                    dataWriter.WriteDouble(baseSnapshot.CapturedMessages[j].Timestamp);
                    dataWriter.WriteBytes(
                        baseSnapshot.CapturedMessages[j].Message.InternalBuffer,
                        baseSnapshot.CapturedMessages[j].Message.Length);
                }

                while (_snapshots.Count > 0)
                {
                    var flushSnapshot = _snapshots[0];
                    _snapshots.RemoveAt(0);

                    // Don't dispose the snapshot when we're done!
                    // We need it for the next delta pass.

                    flushSnapshot.SerializeDelta(baseSnapshot, dataWriter, true, true);
                    dataWriter.WriteVarInt32(flushSnapshot.CapturedMessages.Count);

                    for (int j = 0; j < flushSnapshot.CapturedMessages.Count; j++)
                    {
                        dataWriter.WriteVarInt32(flushSnapshot.CapturedMessages[j].Message.Length);
                        dataWriter.WriteDouble(flushSnapshot.CapturedMessages[j].Timestamp);
                        dataWriter.WriteBytes(
                            flushSnapshot.CapturedMessages[j].Message.InternalBuffer,
                            flushSnapshot.CapturedMessages[j].Message.Length);
                    }

                    baseSnapshot.Dispose();
                    baseSnapshot = flushSnapshot;
                }

                baseSnapshot.Dispose();
                baseSnapshot = null;

                dataWriter.Flush();
                
                var buffer = dataWriter.BaseWriter.InternalBuffer;
                _writer.Write(buffer.Length);

                // Write each byte as we wrote each byte into the snapshots.
                // This is not feasible for optimal read/write speeds, but 
                // is necessary to maintain cohesion.
                for(int i = 0; i < buffer.Length; i++)
                {
                    _writer.Write(buffer[i]);
                }
            }

            _writer.Flush();
        }
        
        /// <summary>
        /// Cleans up things and shuts off further writes to the buffer.
        /// </summary>
        public void Close()
        {
            Flush();
            _writer.Close();
            _writer = null;
            _stream = null;
        }

        /// <summary>
        /// Adds a new snapshot to be buffered.
        /// NOTE: Makes a copy of the snapshot provided so 
        /// the original snapshot can be recycled.
        /// </summary>
        /// <param name="snapshot">
        /// The snapshot to buffer.
        /// </param>
        public void AddSnapshot(WorldSnapshot snapshot)
        {
            if (_writer == null)
            {
                throw new System.InvalidOperationException("Cannot write to closed SerializableSnapshotBuffer");
            }

            // A full group is written when the next snapshot comes, so the messages captured
            // for the newest one are still written with it.
            if (_snapshots.Count >= _maxFlushCount)
            {
                Flush();
            }

            _snapshots.Add(new WorldSnapshot(snapshot));
        }

        /// <summary>
        /// Captures a message into the last added snapshot.
        /// <paramref name="messageBuffer"/> can be recycled when this function returns.
        /// Internally if the message is valid for replay, this buffer will be deep copied into 
        /// the destination snapshot.
        /// </summary>
        /// <param name="messageBuffer">
        /// The actual serialized bytes of the message.
        /// </param>
        /// <param name="timestamp">
        /// The time at which the message was received.
        /// </param>
        public void CaptureMessage(ByteBuffer messageBuffer, double timestamp)
        {
            if (_snapshots.Count == 0)
            {
                return;
            }

            FindRelative(0).CaptureMessage(messageBuffer, timestamp);
        }

        /// <summary>
        /// Finds the snapshot with a matching sequence number.
        /// </summary>
        /// <param name="sequence">
        /// The sequence number to look for.
        /// </param>
        /// <returns>
        /// A snapshot if a match is found, null otherwise.
        /// </returns>
        public WorldSnapshot FindBySequence(SequenceNumber sequence)
        {
            // For now we check each snapshot for possible 
            // matches.
            for (int i = 0; i < _snapshots.Count; i++)
            {
                if (_snapshots[i].Sequence == sequence)
                {
                    return _snapshots[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Find a past snapshot relative to the last added snapshot.
        /// </summary>
        /// <param name="rewindFrames">
        /// The number of snapshots, with 0 being the last added snapshot.
        /// </param>
        /// <returns>
        /// The world snapshot at the given offset.
        /// </returns>
        public WorldSnapshot FindRelative(int rewindFrames)
        {
            // We're given the frames we want to rewind to find a snapshot,
            // so subtract our current frame by that number to rewind.
            var revIndex = _snapshots.Count - 1 - rewindFrames;
            return _snapshots[revIndex];
        }

        /// <summary>
        /// Clears all snapshots and resets the simulation.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _snapshots.Count; i++)
            {
                if (_snapshots[i] != null)
                {
                    _snapshots[i].Dispose();
                    _snapshots[i] = null;
                }
            }

            // Reset writing position
            _snapshots.Clear();
        }

        int _maxFlushCount;
        Stream _stream;
        BinaryWriter _writer;
        List<WorldSnapshot> _snapshots;
    }
}
