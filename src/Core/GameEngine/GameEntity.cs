/*
 * GameEntityReference remembers an entity and its NetworkID at capture time, and Get gives the
 * entity back only while it is not destroyed and still has that ID. GameEntity is the base for
 * engine entities: the engine sets its back-reference and calls Start, PreUpdate, Update and
 * Release, while networking code uses the state and spawn hooks. GameEntity<T, U> binds an entity
 * type T to its state type U and draws clones and states from object pools, with Release returning
 * the entity to its pool.
 */
using System;

using Neon.Core.IO;
using Neon.Core.Server;
using Neon.Core.Entities;
using Neon.Core.Utils;
using Neon.Debug;

using SBM.Logging;

namespace Neon.Core.GameEngine
{
    public struct GameEntityReference<T> where T : GameEntity
    {
        T _entity;
        NetworkEntityID _entityID;
        
        /// <summary>
        /// Saves information on an entity.
        /// This information is used to perform validation in <see cref="Get"/>.
        /// </summary>
        public GameEntityReference(T entity)
        {
            if (entity != null)
            {
                _entity = entity;
                // The ID is kept so Get can notice when the same object now carries a different
                // NetworkID, such as after it has been pooled and reused.
                _entityID = entity.NetworkID;
            }
            else
            {
                _entity = null;
                // A null entity, like a default struct, makes Get return null.
                _entityID = new NetworkEntityID(0);
            }
        }

        /// <summary>
        /// Gets an entity reference.
        /// Returns <c>null</c> if the entity has been destroyed or isn't valid.
        /// </summary>
        public T Get()
        {
            if (GameEntity.IsValid(_entity) == false)
                return null;

            if (_entity.NetworkID != _entityID)
                return null;

            return _entity;
        }
    }

    public abstract class GameEntity : INetworkedEntity, IPoolable
    {
        #region Interface
        public uint SpawnID { get; set; }
        public string GUID { get; set; }
        public NetworkEntityID NetworkID { get; set; }
        public virtual bool SilenceDestruction { get { return false; } }
        public SequenceNumber LastReceivedSnapshot { get; set; }

        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool IsDestroyed { get; internal set; }
        internal GameEngine _engine;

        /// <summary>
        /// Logger and DebugDrawer come from the engine and are null until the entity is registered.
        /// </summary>
        public ISBMLog Logger { get { return _engine == null ? null : _engine.Logger; } }
        public IDebugDrawer DebugDrawer { get { return _engine == null ? null : _engine.DebugDrawer; } }
        public GameEngine Engine { get { return _engine; } }

        /// <summary>
        /// If the entity is not registered with a game engine, the context property is <see cref="GameContext.Client"/>.
        /// </summary>
        public GameContext Context
        {
            get 
            {
                if (_engine == null)
                    return GameContext.Client;

                return _engine.ContextType;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Only use for serialization, do not use for normal creation.
        /// Do not call this to create an entity. It must be created and controlled by a game engine.
        /// </summary>
        protected GameEntity() { }

        public abstract INetworkedEntity Clone();

        /// <summary>
        /// A reset entity reads as destroyed and disabled, so IsValid stays false until Register or
        /// Instantiate clears IsDestroyed.
        /// </summary>
        public virtual void Reset()
        {
            Enabled = false;
            IsDestroyed = true;
        }

        public abstract void Dispose();

        public static bool IsValid(GameEntity entity)
        {
            // Null and destroyed both count as invalid; GameEngine and GameEntityReference both
            // use this one test.
            if (entity == null)
                return false;

            return !entity.IsDestroyed;
        }
        #endregion

        /// <summary>
        /// Called by the network manager to spawn this entity for a client (on first snapshot the client recieved for this entity)
        /// before the first state is set.
        /// </summary>
        public virtual void OnSpawn()
        {
            
        }

        /// <summary>
        /// Called by the network manager to despawn this entity for a client
        /// </summary>
        public virtual void OnDespawn()
        {

        }

        /// <summary>
        /// Called by the network manager to despawn this entity for a client without calling destroy
        /// </summary>
        public virtual void OnSilentDespawn()
        {

        }

        /// <summary>
        /// Defaults: every client receives the entity, and all at the same priority 0.
        /// </summary>
        public virtual bool IsRelevantTo(IServerClient client)
        {
            return true;
        }

        public virtual int GetUpdatePriority(IServerClient client)
        {
            return 0;
        }

        /// <summary>
        /// Called when an entity is registered into a game engine.
        /// </summary>
        public virtual void Start()
        {
            
        }

        public virtual void PreUpdate(float dt)
        {
            
        }

        public virtual void Update(float dt)
        {

        }

        /// <summary>
        /// Called when an entity is destroyed.
        /// </summary>
        public void Destroy()
        {
            // Dispose runs first, then the flag is set. The entity stays in the engine's list
            // until the next Tick releases and removes it, and Enabled is left unchanged.
            Dispose();
            IsDestroyed = true;
        }

        public virtual void DrawDebugOverlay()
        {
            
        }

        public abstract ISerializable GetState(IServerClient targetClient, bool isInitialState);
        public abstract ISerializable CreateState();
        public abstract void SetState(ISerializable state, double timestamp);
        public abstract void Release();
    }

    /// <summary>
    /// T is the derived entity type itself, so Clone and Release can work with the concrete type. U
    /// is the state type and must be poolable.
    /// </summary>
    public abstract class GameEntity<T, U> : GameEntity where T : GameEntity<T, U>, new() where U : ISerializable, IPoolable, new()
    {
        #region Constructors

        /// <summary>
        /// Only use for serialization, do not use for normal creation.
        /// Do not call this to create an entity. It must be created and controlled by a game engine.
        /// </summary>
        protected GameEntity() { }

        public override INetworkedEntity Clone()
        {
            return CloneEntity<T>();
        }

        /// <summary>
        /// Clones this networked entity.
        /// </summary>
        public virtual CloneType CloneEntity<CloneType>() where CloneType : T, new()
        {
            // Only Name is copied onto the pooled instance here; overrides can copy more.
            CloneType c = ObjectPool<CloneType>.Get();
            c.Name = Name;
            return c;
        }

        public override void Dispose(){ }

        public override void Release()
        {
            // Called by GameEngine.Tick for destroyed entities; the object goes back to the pool
            // for T.
            ObjectPool<T>.Return((T)this);
        }

        #endregion

        public override ISerializable GetState(IServerClient targetClient, bool isInitialState)
        {
            // GetEntityState<U> by default returns a pooled U without filling it; derived entities
            // override it to write their state.
            return GetEntityState<U>(targetClient, isInitialState);
        }

        public override ISerializable CreateState()
        {
            return ObjectPool<U>.Get();
        }
        
        public override void SetState(ISerializable state, double timestamp)
        {
            // States of any other type are rejected before the typed SetEntityState, which does
            // nothing by default.
            if (!(state is U))
                throw new InvalidCastException();

            SetEntityState((U)state, timestamp);
        }

        public virtual StateType GetEntityState<StateType>(IServerClient targetClient, bool isInitialState) where StateType : U, new()
        {
            return ObjectPool<StateType>.Get();
        }

        public virtual void SetEntityState(U state, double timestamp)
        {
            
        }
    }
}
