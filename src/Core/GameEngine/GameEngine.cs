/*
 * Holds the entity list for one client or one server room and drives it. Tick runs PreUpdate on
 * each live enabled entity, then Update, then removes destroyed entities and hands them to
 * Release, and finally advances NetworkTime by the step. Register and Instantiate add entities,
 * point them back at the engine and call Start, and FindByID searches the same list. Rewind and
 * Restore work as a pair: Rewind disables and flags entities that report they did not exist at the
 * target time, and Restore re-enables the flagged ones. Console commands go to a CommandEngine
 * with the client or server context, and failures are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Neon.Core.Client;
using Neon.Core.Server;
using Neon.Core.Entities;
using Neon.Core.Server.CommandSystem;
using Neon.Core.Utils;
using Neon.Debug;

using SBM.Logging;

namespace Neon.Core.GameEngine
{
    public sealed class GameEngine
    {
        #region VARIABLES
        /// <summary>
        /// Backing list; Entities is a read-only view of it, and the loops below read the count of
        /// its inner _list directly.
        /// </summary>
        private ExposableList<GameEntity> _entities;
        private CommandEngine _cmdEngine;
        private ISBMLog _logger;
        private IDebugDrawer _debugDrawer;

        public ReadOnlyCollection<GameEntity> Entities;
        /// <summary>
        /// Taken from the client, or from the room's server, at construction.
        /// </summary>
        public EntityTable EntityTable;
        /// <summary>
        /// Advanced only by Tick, by the sum of the dt values passed in.
        /// </summary>
        public double NetworkTime;
        public GameContext ContextType;

        /// <summary>
        /// Only the field matching ContextType is set; the other stays null.
        /// </summary>
        public IGameClient ClientContext;
        public IServerRoom ServerContext;

        #region PROPERTIES
        public ISBMLog Logger
        {
            get { return _logger; }
        }

        public IDebugDrawer DebugDrawer
        {
            get { return _debugDrawer; }
        }
        #endregion
        #endregion

        #region Constructors
        public GameEngine(ISBMLog logger, IDebugDrawer debugDrawer, IGameClient client)
        {
            _logger = logger;
            _debugDrawer = debugDrawer;

            // A null logger is replaced, so Logger is never null after construction. A null debug
            // drawer is kept, and DrawDebugOverlay then does nothing.
            if (_logger == null)
                _logger = new ConsoleLogger();

            _entities = new ExposableList<GameEntity>();
            Entities = _entities.ReadOnlyList;

            EntityTable = client.EntityTable;

            ClientContext = client;
            ContextType = GameContext.Client;

            //Command Callbacks
            _cmdEngine = new CommandEngine();
        }

        public GameEngine(ISBMLog logger, IDebugDrawer debugDrawer, IServerRoom room)
        {
            _logger = logger;
            _debugDrawer = debugDrawer;

            if (_logger == null)
                _logger = new ConsoleLogger();

            _entities = new ExposableList<GameEntity>();
            Entities = _entities.ReadOnlyList;

            EntityTable = room.Server.EntityTable;

            ServerContext = room;
            ContextType = GameContext.Server;

            //Command Callbacks
            _cmdEngine = new CommandEngine();
        }
        #endregion

        #region GameEngine
        public void Tick(float dt)
        {
            //Update active entities
            int ActiveEntities = _entities._list.Count;
            // The count is read once, so entities added during PreUpdate or Update wait until the
            // next Tick. The second pass reuses the same count, so an entity added during
            // PreUpdate also gets no Update.
            for (int i = 0; i < ActiveEntities; ++i)
            {
                // Destroyed entities not yet removed are skipped, so one destroyed during
                // PreUpdate gets no Update.
                if (_entities[i].Enabled && !IsEntityDestroyed(_entities[i]))
                    _entities[i].PreUpdate(dt);
            }
            for (int i = 0; i < ActiveEntities; ++i)
            {
                if (_entities[i].Enabled && !IsEntityDestroyed(_entities[i]))
                    _entities[i].Update(dt);
            }

            //Post Update
            ActiveEntities = _entities._list.Count;
            // The count is read again to include entities added this tick. Walking backward keeps
            // RemoveAt from shifting entries not yet checked.
            for (int i = ActiveEntities - 1; i >= 0; --i)
            {
                if (IsEntityDestroyed(_entities[i]))
                {
                    // Release runs before removal; for GameEntity<T, U> it returns the object to
                    // its pool.
                    _entities[i].Release();
                    _entities.RemoveAt(i);
                }
            }

            NetworkTime += dt;
        }

        public void Rewind(double toTime)
        {
            // Entities not implementing IRewindableEntity are left untouched, while disabled
            // rewindable ones are still rewound.
            for (int i = 0; i < _entities._list.Count; ++i)
            {
                GameEntity entity = _entities[i];

                //Rewind entities that support rewinding
                var rewindable = entity as IRewindableEntity;
                if (rewindable != null)
                {
                    //Rewind logic returns true if the entity was affected by rewind
                    //when rewound to a point in time before this entity existed, it then returns false, and we disable it.
                    if (rewindable.Rewind(toTime) == false)
                    {
                        // The flag lets Restore re-enable the entities turned off here, so it is
                        // set only for those that were enabled. An entity disabled before Rewind
                        // stays disabled.
                        rewindable.WasDisabled = entity.Enabled;
                        entity.Enabled = false;
                    }
                    continue;
                }
            }
        }

        public void Restore()
        {
            for (int i = 0; i < _entities._list.Count; ++i)
            {
                GameEntity entity = _entities[i];
                var rewindable = entity as IRewindableEntity;

                if (rewindable != null)
                {
                    // Restore runs on every rewindable entity, and the flag is cleared so the next
                    // Rewind starts clean.
                    if (rewindable.WasDisabled)
                        entity.Enabled = true;

                    rewindable.Restore();
                    rewindable.WasDisabled = false;
                    continue;
                }
            }
        }

        public void DrawDebugOverlay()
        {
            if (_debugDrawer == null)
                return;

            for (int i = 0; i < _entities._list.Count; ++i)
            {
                // Colour is reset to white before each entity so one entity's colour does not
                // carry into the next. Every entity is drawn, enabled or not.
                DebugDrawer.SetColor(1.0f, 1.0f, 1.0f, 1.0f);
                _entities[i].DrawDebugOverlay();
            }
        }
        #endregion

        #region Entities
        public void Register(INetworkedEntity entity, bool enable = true)
        {
            if(!(entity is GameEntity))
                throw new InvalidOperationException("Attempted to register non-GameEntity-derived type with game engine");
            
            Register((GameEntity)entity, enable);
        }

        public void Register(GameEntity entity, bool enable = true)
        {
            if (enable)
                entity.Enabled = true;
            else entity.Enabled = false;

            // Clearing IsDestroyed undoes the destroyed state that Reset leaves, so IsValid is
            // true again.
            entity.IsDestroyed = false;
            entity._engine = this;
            _entities.Add(entity);
            // Start runs after the entity is in the list and has its engine, so Engine, Logger and
            // Context already work inside it.
            entity.Start();
        }

        /// <summary>
        /// Instantiates a copy of the source entity.
        /// </summary>
        public T Instantiate<T>(T source, bool enable = true) where T : GameEntity
        {
            // The copy comes from Clone, which for GameEntity<T, U> is a pooled instance. Name,
            // GUID and SpawnID are copied here, while NetworkID is left as the clone has it.
            T copy = source.Clone() as T;
            copy.Name = source.Name;
            copy.GUID = source.GUID;
            copy.SpawnID = source.SpawnID;
            copy.IsDestroyed = false;

            if (enable)
                copy.Enabled = true;
            else copy.Enabled = false;

            copy._engine = this;
            _entities.Add(copy);
            copy.Start();
            return copy;
        }

        /// <summary>
        /// Instantiates a copy of the source entity.
        /// Throws an exception if the entity is not castable to the requested type.
        /// </summary>
        public T Instantiate<T>(INetworkedEntity source, bool enable = true) where T : GameEntity
        {
            if (!(source is T))
                throw new InvalidCastException();

            return Instantiate<T>((T)source, enable);
        }

        /// <summary>
        /// Finds the first instance of an entity with the requested network id.
        /// </summary>
        public GameEntity FindByID(NetworkEntityID networkID)
        {
            // Linear scan in list order, including disabled entities and destroyed ones that Tick
            // has not yet removed.
            for (int i = 0; i < _entities._list.Count; ++i)
            {
                if (_entities[i].NetworkID == networkID)
                    return _entities[i];
            }

            return null;
        }

        /// <summary>
        /// Finds the first instance of an entity with the requested network id and type.
        /// Throws an exception if the entity is found but not the correct type.
        /// </summary>
        public T FindByID<T>(NetworkEntityID networkID) where T : GameEntity
        {
            GameEntity entity = FindByID(networkID);

            if (entity == null)
                return null;

            // A match of the wrong type throws instead of returning null, so null means no entity
            // has that ID.
            if (!(entity is T))
                throw new InvalidCastException();

            return entity as T;
        }
        #endregion

        #region Commands
        public void BindCommands(object context)
        {
            _cmdEngine.BindAll(context);
        }

        public void ExecuteCommand(string commandName, List<string> args)
        {
            try
            {
                // The engine's context picks the command context. Any exception is logged as a
                // warning with the command name, so callers never see it.
                _cmdEngine.Execute(commandName, args, ContextType == GameContext.Client ? CommandContext.Client : CommandContext.Server);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to execute command {0}: {1}", commandName, ex.Message);
            }
        }

        public void ExecuteCommand(string commandName)
        {
            try
            {
                _cmdEngine.Execute(commandName, ContextType == GameContext.Client ? CommandContext.Client : CommandContext.Server);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to execute command {0}: {1}", commandName, ex.Message);
            }
        }

        public bool IsCommandString(string commandName)
        {
            return _cmdEngine.IsCommandString(commandName);
        }
        #endregion

        private bool IsEntityDestroyed(GameEntity entity)
        {
            // Null counts as destroyed.
            return !GameEntity.IsValid(entity);
        }
    }
}
