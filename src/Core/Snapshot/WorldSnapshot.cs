/*
 * Holds one tick of the networked world: the entities present (network ID plus spawn ID), a
 * serializable state per entity and captured raw messages. It writes or reads that tick either in
 * full or as a delta against a previous snapshot. Instances come from ObjectPool through Get and
 * go back through Dispose, while Reset disposes the owned states and message buffers. The full
 * form is SerializeHeader then SerializeState, read by Deserialize; the delta form lists created
 * and destroyed entities relative to prev and is read by DeserializeDelta, which needs the same
 * prev to decode. Reading needs an EntityTable, since a state's concrete type comes from the
 * entity's spawn ID.
 */
using Neon.Core.Entities;
using Neon.Core.IO;
using Neon.Core.Server;
using Neon.Core.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Neon.Core.Snapshot
{
    public sealed class WorldSnapshot : IDisposable, IPoolable
    {
        /// <summary>
        /// Identity of one entity in a snapshot; an entry matches another only when both the
        /// network ID and the spawn ID agree, so a network ID that comes back with a new spawn ID
        /// counts as a different entity.
        /// </summary>
        public struct EntityInfo
        {
            public NetworkEntityID _entityID;
            public uint _spawnID;

            public bool Compare(EntityInfo other)
            {
                return _entityID == other._entityID && _spawnID == other._spawnID;
            }
        }

        /// <summary>
        /// One raw message recorded with this snapshot, kept with the time it was captured.
        /// </summary>
        public struct CapturedMessage
        {
            public double Timestamp;
            public ByteBuffer Message;
        }

        public struct EntityState
        {
            public NetworkEntityID _entityID;
            public ISerializable _state; // must match archetype (can't be object or writing checks will fail)
        }

        /// <summary>
        /// Entities present in this snapshot, in insertion order; the header and delta logic read
        /// from this list, and a state is written only for an entity that appears in it.
        /// </summary>
        private ExposableList<EntityInfo> _entityList;
        /// <summary>
        /// States owned by this snapshot; Reset, RemoveState and both Deserialize paths dispose
        /// them, so any entry added here must not also be disposed elsewhere.
        /// </summary>
        private ExposableList<EntityState> _states;
        private ExposableList<CapturedMessage> _capturedMessages;
        private SequenceNumber _sequence;

        /// <summary>
        /// Scratch lists reused across calls; GetNewStates and SerializeDeltaHeader both fill
        /// _tempCreateList, so a later call overwrites the previous call's contents.
        /// </summary>
        private List<EntityInfo> _tempCreateList;
        private List<NetworkEntityID> _tempDestroyList;

        public static WorldSnapshot Get()
        {
            return ObjectPool<WorldSnapshot>.Get();
        }

        /// <summary>
        /// Same as Get but also stamps the sequence, which SerializeHeader and SerializeDeltaHeader
        /// write as a UInt16.
        /// </summary>
        public static WorldSnapshot Get(SequenceNumber sequence)
        {
            WorldSnapshot snapshot = ObjectPool<WorldSnapshot>.Get();
            snapshot._sequence = sequence;
            return snapshot;
        }

        public SequenceNumber Sequence => _sequence;
        public ReadOnlyCollection<EntityInfo> EntityList => _entityList.ReadOnlyList;
        public ReadOnlyCollection<EntityState> States => _states.ReadOnlyList;
        public ReadOnlyCollection<CapturedMessage> CapturedMessages => _capturedMessages.ReadOnlyList;
        public double Timestamp { get; set; }

        public WorldSnapshot()
        {
            _entityList = new ExposableList<EntityInfo>();
            _states = new ExposableList<EntityState>();
            _tempCreateList = new List<EntityInfo>();
            _tempDestroyList = new List<NetworkEntityID>();
            _capturedMessages = new ExposableList<CapturedMessage>();
        }

        /// <summary>
        /// Copies another snapshot: EntityInfo entries are copied by value, each state is replaced
        /// with its Clone so the two snapshots can be disposed independently, and messages go
        /// through CaptureMessage so this copy gets its own ByteBuffer entries.
        /// </summary>
        public WorldSnapshot(WorldSnapshot other)
        {
            _sequence = other._sequence;
            Timestamp = other.Timestamp;

            _entityList = new ExposableList<EntityInfo>();
            _states = new ExposableList<EntityState>();
            _tempCreateList = new List<EntityInfo>();
            _tempDestroyList = new List<NetworkEntityID>();
            _capturedMessages = new ExposableList<CapturedMessage>();

            _entityList.AddRange(other._entityList);

            int numOtherStates = other._states._list.Count;
            for (int i = 0; i < numOtherStates; i++)
            {
                EntityState otherState = other._states[i];
                ISerializable clone = otherState._state.Clone();
                EntityState state = new EntityState()
                {
                    _entityID = otherState._entityID,
                    _state = clone,
                };
                _states.Add(state);
            }

            numOtherStates = other._capturedMessages._list.Count;
            for (int i = 0; i < numOtherStates; i++)
            {
                CaptureMessage(other._capturedMessages[i].Message, other._capturedMessages[i].Timestamp);
            }
        }

        /// <summary>
        /// Disposes every owned state and captured message buffer before clearing the lists;
        /// Sequence and Timestamp are left as they are.
        /// </summary>
        public void Reset()
        {
            int count = _states._list.Count;
            for (int i = 0; i < count; i++)
            {
                _states[i]._state.Dispose();
            }
            count = _capturedMessages._list.Count;
            for (int i = 0; i < count; i++)
            {
                _capturedMessages[i].Message.Dispose();
            }
            _capturedMessages.Clear();
            _entityList.Clear();
            _states.Clear();
        }

        /// <summary>
        /// Returns the instance to ObjectPool instead of releasing states here; the caller must not
        /// use the snapshot afterwards.
        /// </summary>
        public void Dispose()
        {
            ObjectPool<WorldSnapshot>.Return(this);
        }

        /// <summary>
        /// Stores a ByteBuffer obtained from ByteBuffer.Get over the caller's internal buffer and
        /// length; the caller's buffer is not disposed here and stays the caller's to handle, while
        /// the stored one is disposed by Reset.
        /// </summary>
        public void CaptureMessage(ByteBuffer message, double timestamp)
        {
            CapturedMessage capture = new CapturedMessage();
            capture.Message = ByteBuffer.Get(message.InternalBuffer, message.Length);
            capture.Timestamp = timestamp;
            _capturedMessages.Add(capture);
        }

        /// <summary>
        /// Linear search by the network ID value only, ignoring spawn ID; returns the first
        /// matching state or null when none exists.
        /// </summary>
        public ISerializable FindState(NetworkEntityID entityID)
        {
            int numStates = _states._list.Count;
            for(int i = 0; i < numStates; i++)
            {
                EntityState state = _states._list[i];
                if(state._entityID.Value == entityID.Value)
                {
                    return state._state;
                }
            }
            return null;
        }

        // for serializtion only
        public void GetNewStates(List<EntityState> outStates, WorldSnapshot prev)
        {
            // Created means present here but absent from prev by network and spawn ID; only those
            // entities that have a state in this snapshot are appended, and outStates is appended
            // to rather than cleared.
            GetCreatedEntities(prev, _tempCreateList);
            int numEntities = _tempCreateList.Count;
            for(int i = 0; i < numEntities; i++)
            {
                NetworkEntityID ent = _tempCreateList[i]._entityID;
                ISerializable state = FindState(ent);
                if (state != null)
                {
                    outStates.Add(new EntityState()
                    {
                        _state = state,
                        _entityID = ent,
                    });
                }
            }
        }

        /// <summary>
        /// Throws on a null entity; with addState false only the identity is recorded and no state
        /// is created.
        /// </summary>
        public void AddEntity(INetworkedEntity entity, IServerClient targetClient, bool addState, bool isInitialState)
        {
            if(entity == null)
            {
                throw new InvalidOperationException("Attempted to add null entity to snapshot!");
            }

            EntityInfo info = new EntityInfo()
            {
                _spawnID = entity.SpawnID,
                _entityID = entity.NetworkID,
            };
            _entityList.Add(info);
            if(addState)
            {
                AddState(entity, targetClient, isInitialState);
            }
        }

        // for the dynamic delta snapshots, we can't just send state on the end of the packet
        // we need to store it in a quick lookup list to use in delta serializations
        // for serialization only!
        public void AddState(INetworkedEntity entity, IServerClient targetClient, bool isInitialState)
        {
            // The returned state becomes owned by this snapshot and is disposed when the snapshot
            // is reset.
            ISerializable state = entity.GetState(targetClient, isInitialState);
            _states.Add(new EntityState()
            {
                _entityID = entity.NetworkID,
                _state = state,
            });
        }

        // for merging with local snapshots on clients, we just copy the state over and don't clone it because the snapshot is about to get discarded
        // only use when you know it's ok to copy state instead of cloning it
        public void MergeState(EntityState state)
        {
            //ensure state table does not have this state already from previous snaps - dynamic delta snaps messes this up
            EntityInfo? info = FindInfoByNetworkID(state._entityID);
            // A state is merged only when its entity is listed and no state with that network ID
            // exists yet; otherwise the call does nothing and the caller still owns the state.
            if (!info.HasValue)
            {
                return; // entity doesn't exist in this snapshot, ignore
            }
            if(FindState(state._entityID) != null)
            {
                return; // exists already. don't double add state
            }
            // Added without cloning, so from here this snapshot disposes it on Reset or
            // RemoveState.
            _states.Add(state);
        }

        public void RemoveState(INetworkedEntity entity)
        {
            // for interp snaps on client
            int numStates = _states._list.Count;
            // Removes and disposes only the first state with the entity's network ID, then stops;
            // the entity list entry is kept.
            for(int i = 0; i < numStates; i++)
            {
                if(_states[i]._entityID == entity.NetworkID)
                {
                    _states[i]._state.Dispose();
                    _states.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Clears targetList first, then adds every entry of this snapshot missing from previous.
        /// Example: previous holds (id 5, spawn 1), this holds (id 5, spawn 2) and (id 7, spawn 3);
        /// both entries here are reported as created, because the spawn IDs differ for id 5.
        /// </summary>
        public void GetCreatedEntities(WorldSnapshot previous, List<EntityInfo> targetList)
        {
            targetList.Clear();
            for(int i = 0; i < _entityList._list.Count; i++)
            {
                // if the previous snapshot doesn't contain this entity, we create!
                if(!EntityInfoListContains(previous._entityList, _entityList[i]))
                {
                    targetList.Add(_entityList[i]);
                }
            }
        }

        /// <summary>
        /// Mirror of GetCreatedEntities: reports network IDs of previous entries with no exact
        /// id-and-spawn match here, so in the example above id 5 is also reported destroyed.
        /// </summary>
        public void GetDestroyedEntities(WorldSnapshot previous, List<NetworkEntityID> targetList)
        {
            targetList.Clear();
            for(int i = 0; i < previous._entityList._list.Count; i++)
            {
                // if previous snapshot contains an entity which is not contained in this snapshot, we destroy!
                if(!EntityInfoListContains(_entityList, previous._entityList[i]))
                {
                    targetList.Add(previous._entityList[i]._entityID);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the first entry with this network ID, or null when none is listed.
        /// </summary>
        public EntityInfo? FindInfoByNetworkID(NetworkEntityID entityID)
        {
            for(int i = 0; i < _entityList._list.Count; i++)
            {
                if(_entityList[i]._entityID.Value == entityID.Value)
                {
                    return _entityList[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Removes only the first entry with this network ID; DeserializeDelta depends on that
        /// first-match order.
        /// </summary>
        public void RemoveInfoByNetworkID(NetworkEntityID entityID)
        {
            // used when a client request to remove a temporary entity from the snapshot only on the server
            for (int i = 0; i < _entityList._list.Count; i++)
            {
                if (_entityList[i]._entityID.Value == entityID.Value)
                {
                    _entityList.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Both the network ID and the spawn ID must match, the same rule as EntityInfo.Compare.
        /// </summary>
        private bool EntityInfoListContains(ExposableList<EntityInfo> list, EntityInfo info)
        {
            int count = list._list.Count;
            for(int i = 0; i < count; i++)
            {
                EntityInfo o = list._list[i];
                if (o._entityID.Value == info._entityID.Value)
                    if (o._spawnID == info._spawnID)
                        return true;
            }
            return false;
        }

        #region Serialization

        /// <summary>
        /// Full layout: UInt16 sequence, double timestamp, VarInt entity count, then a spawn ID and
        /// network ID per entity, then the state block from SerializeState.
        /// </summary>
        public void Serialize(IDataWriter writer)
        {
            SerializeHeader(writer);
            SerializeState(writer);
        }

        public void SerializeHeader(IDataWriter writer)
        {
            writer.WriteUInt16(_sequence.Value);
            writer.WriteDouble(Timestamp);
            int numEntities = _entityList._list.Count;
            writer.WriteVarInt32(numEntities);
            for (int i = 0; i < numEntities; i++)
            {
                writer.WriteUInt32(_entityList[i]._spawnID);
                writer.WriteUInt32(_entityList[i]._entityID.Value);
            }
        }

        /// <summary>
        /// Counts first so the VarInt written before the entries matches the number actually
        /// written by the second loop.
        /// </summary>
        public void SerializeState(IDataWriter writer)
        {
            // A state whose entity is not in the list is left out: a reader can't tell its type,
            // so it could not read past it.
            int numStates = _states._list.Count;
            int numListed = 0;
            for (int i = 0; i < numStates; i++)
            {
                if (FindInfoByNetworkID(_states._list[i]._entityID).HasValue)
                    numListed++;
            }
            writer.WriteVarInt32(numListed);
            for (int i = 0; i < numStates; i++)
            {
                EntityState state = _states._list[i];
                if (!FindInfoByNetworkID(state._entityID).HasValue)
                    continue;
                writer.WriteUInt32(state._entityID.Value);
                state._state.Serialize(writer);
            }
        }

        /// <summary>
        /// Delta layout: the delta header, a bool saying whether states are per-entry deltas, then
        /// either SerializeDeltaState's block or SerializeState's full block.
        /// </summary>
        public void SerializeDelta(WorldSnapshot prev, IDataWriter writer, bool deltaStates, bool serializeDestroy)
        {
            // delta serializes this snapshot against previous snapshot
            SerializeDeltaHeader(prev, writer, serializeDestroy);

            writer.WriteBool(deltaStates); // option to not delta against server-side states so we can use previous interp snap for differential
            if (deltaStates)
            {
                SerializeDeltaState(prev, writer);
            }
            else
            {
                // interp target snapshot has no previous snapshot, so we serialize entire states
                SerializeState(writer);
            }
        }

        /// <summary>
        /// Fills the shared scratch lists. Created entries are written before destroyed IDs;
        /// reading appends the created entries after prev's list and then removes the first match
        /// per destroyed ID. In the example above, the reader starts from [(5,1)], appends (5,2),
        /// then removing id 5 drops the earlier (5,1), leaving [(5,2)].
        /// </summary>
        public void SerializeDeltaHeader(WorldSnapshot prev, IDataWriter writer, bool serializeDestroy)
        {
            writer.WriteUInt16(_sequence.Value);
            writer.WriteDouble(Timestamp);

            GetCreatedEntities(prev, _tempCreateList);
            GetDestroyedEntities(prev, _tempDestroyList);

            int count = _tempCreateList.Count;
            writer.WriteVarInt32(count);
            for(int i = 0; i < count; i++)
            {
                writer.WriteUInt32(_tempCreateList[i]._spawnID);
                writer.WriteUInt32(_tempCreateList[i]._entityID.Value);
            }
            count = _tempDestroyList.Count;
            writer.WriteVarInt32(count);
            for(int i = 0; i < count; i++)
            {
                writer.WriteUInt32(_tempDestroyList[i].Value);
            }
        }

        /// <summary>
        /// Each entry is the network ID, then a bool: false followed by a full state when prev has
        /// no state for that ID, true followed by a delta against prev's state; DeserializeDelta
        /// reads the bool only when the deltaStates flag was true.
        /// </summary>
        public void SerializeDeltaState(WorldSnapshot prev, IDataWriter writer)
        {
            int numStates = _states._list.Count;
            writer.WriteVarInt32(numStates);
            for (int i = 0; i < numStates; i++)
            {
                writer.WriteUInt32(_states[i]._entityID.Value);

                ISerializable state = prev.FindState(_states[i]._entityID);
                if (state == null)
                {
                    writer.WriteBool(false);
                    _states[i]._state.Serialize(writer);
                }
                else
                {
                    writer.WriteBool(true);
                    _states[i]._state.DeltaSerialize(state, writer);
                }
            }
        }

        // for interpolation on the client
        public void DummySerializeDeltaState(INetworkedEntity entity, ISerializable prevState, IServerClient targetClient, WorldSnapshot prev, IDataWriter writer)
        {
            // Writes one entry in the same id, bool, state layout as SerializeDeltaState, so it
            // can sit among that method's entries; a null prevState requests an initial state and
            // a full write.
            writer.WriteUInt32(entity.NetworkID.Value);
            ISerializable state = entity.GetState(targetClient, prevState == null); // should always have prev

            if (prevState == null)
            {
                writer.WriteBool(false);
                state.Serialize(writer);
            }
            else
            {
                writer.WriteBool(true);
                state.DeltaSerialize(prevState, writer);
            }
            // The state is not stored in any snapshot, so it is disposed right after writing.
            state.Dispose();
        }

        // just for interpolation of interpolated entities (e.g. predicted 3rd party input states)
        public void DummySerializeState(INetworkedEntity entity, IServerClient targetClient, IDataWriter writer)
        {
            // Writes one entry in SerializeState's id-then-state layout, with no bool, so it fits
            // a block read with the deltaStates flag false.
            ISerializable state = entity.GetState(targetClient, true); // should never have a prev
            writer.WriteUInt32(entity.NetworkID.Value);
            state.Serialize(writer);
            state.Dispose();
        }


        public void Deserialize(SequenceNumber sequence, DataReader reader, EntityTable entityTable)
        {
            // The sequence comes from the caller; the stream is expected to continue at the
            // timestamp.
            _sequence = sequence;
            Timestamp = reader.ReadDouble();
            int numStates = _states._list.Count;
            // Old states are disposed before the lists are cleared, so reusing a snapshot for a
            // new read leaves no owned states behind.
            for(int i = 0; i < numStates; i++)
            {
                _states[i]._state.Dispose();
            }
            _entityList.Clear();
            _states.Clear();

            // Read entity list
            int numCreated = reader.ReadVarInt32();
            for (int i = 0; i < numCreated; i++)
            {
                uint spawnID = reader.ReadUInt32();
                uint netID = reader.ReadUInt32();
                EntityInfo info = new EntityInfo()
                {
                    _spawnID = spawnID,
                    _entityID = new NetworkEntityID(netID),
                };
                _entityList._list.Add(info);
            }
            
            // Read states
            int numStatesCreated = reader.ReadVarInt32();
            // An ID that is not listed reads no state bytes, which only stays aligned because
            // SerializeState writes states only for listed entities.
            for (int i = 0; i < numStatesCreated; i++)
            {
                NetworkEntityID networkID = new NetworkEntityID(reader.ReadUInt32());
                EntityInfo? info = FindInfoByNetworkID(networkID);
                if (info.HasValue)
                {
                    // The spawn ID selects the entity entry whose CreateState supplies the
                    // concrete state type to read into.
                    ISerializable state = entityTable.FindBySpawnID(info.Value._spawnID).CreateState();
                    state.Deserialize(reader);
                    _states._list.Add(new EntityState()
                    {
                        _entityID = networkID,
                        _state = state,
                    });
                }
            }
        }

        public void Deserialize(DataReader reader, EntityTable entityTable)
        {
            // Reads the UInt16 sequence that SerializeHeader writes first, then reads the rest.
            SequenceNumber id = reader.ReadUInt16();
            Deserialize(id, reader, entityTable);
        }

        /// <summary>
        /// The sequence comes from the caller, and prev must be the snapshot the writer used as its
        /// baseline, since both the entity list and the delta states are rebuilt from it.
        /// </summary>
        public void DeserializeDelta(SequenceNumber sequence, WorldSnapshot prev, DataReader reader, EntityTable entityTable)
        {
            _sequence = sequence;
            Timestamp = reader.ReadDouble();

            int numStates = _states._list.Count;
            for (int i = 0; i < numStates; i++)
            {
                _states._list[i]._state.Dispose();
            }
            _entityList.Clear();
            _states.Clear();

            _tempCreateList.Clear();
            _tempDestroyList.Clear();

            // Starts from prev's entity list, then applies created and destroyed entries in the
            // order SerializeDeltaHeader wrote them.
            _entityList.AddRange(prev._entityList);

            // Read entity list
            //      Created
            int numCreated = reader.ReadVarInt32();
            for (int i = 0; i < numCreated; i++)
            {
                uint spawnID = reader.ReadUInt32();
                uint netID = reader.ReadUInt32();
                EntityInfo info = new EntityInfo()
                {
                    _spawnID = spawnID,
                    _entityID = new NetworkEntityID(netID),
                };
                _entityList.Add(info);
            }
            //      Destroyed
            int numDestroyed = reader.ReadVarInt32();
            for (int i = 0; i < numDestroyed; i++)
            {
                NetworkEntityID networkID = new NetworkEntityID(reader.ReadUInt32());
                RemoveInfoByNetworkID(networkID);
            }
            
            // Read states
            bool deltaStates = reader.ReadBool();
            int numStatesCreated = reader.ReadVarInt32();
            for (int i = 0; i < numStatesCreated; i++)
            {
                NetworkEntityID networkID = new NetworkEntityID(reader.ReadUInt32());
                EntityInfo? info = FindInfoByNetworkID(networkID);
                if(!info.HasValue)
                {
                    // Every state must belong to an entity in the rebuilt list; any other ID
                    // throws, and the entries read so far stay in the snapshot.
                    throw new InvalidOperationException("State in snapshot with network ID " + networkID.Value + " not found in entity list");
                }
                ISerializable state = entityTable.FindBySpawnID(info.Value._spawnID).CreateState();
                // Short-circuit matters: with deltaStates false, ReadBool is skipped because
                // SerializeState wrote no bool; with true, the bool chooses delta or full as
                // SerializeDeltaState wrote it.
                if (deltaStates && reader.ReadBool())
                {
                    ISerializable prevState = prev.FindState(networkID);
                    if (prevState == null)
                    {
                        // A delta entry cannot be decoded without prev's state for the same ID, so
                        // this throws instead of reading bytes it cannot interpret.
                        throw new InvalidOperationException("Failed to delta entity state - previous state not found!");
                    }
                    state.DeltaDeserialize(prevState, reader);
                }
                else
                {
                    state.Deserialize(reader);
                }
                
                _states.Add(new EntityState()
                {
                    _entityID = networkID,
                    _state = state,
                });
            }
        }

        public void DeserializeDelta(WorldSnapshot prev, DataReader reader, EntityTable entityTable)
        {
            // Reads the UInt16 sequence written first by SerializeDeltaHeader, then decodes the
            // rest against prev.
            SequenceNumber id = reader.ReadUInt16();
            DeserializeDelta(id, prev, reader, entityTable);
        }

        #endregion
    }
}
