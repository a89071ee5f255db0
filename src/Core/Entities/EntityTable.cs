/*
 * Holds the registry of entity templates, where each template's position in the list is also its
 * spawn ID. Templates are added either through LoadTypes, which reads a JSON manifest, or directly
 * through RegisterEntityTemplate. The lookups by spawn ID, GUID or name return the registered
 * template object itself. Instantiate first checks the template or ID, then returns a clone
 * stamped with the template's spawn ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Neon.Core.Utils;

namespace Neon.Core.Entities
{
    /// <summary>
    /// The entity table on both the server
    /// and the client
    /// </summary>
    public class EntityTable
    {
        /// <summary>
        /// A template's index here equals its SpawnID, and no member removes entries, so indices
        /// stay stable once assigned.
        /// </summary>
        private List<INetworkedEntity> _entityTable;

        public EntityTable()
        {
            _entityTable = new List<INetworkedEntity>();
        }

        /// <summary>
        /// Automatically loads all networked entities from the 
        /// manifest data
        /// </summary>
        public void LoadTypes(string inputManifestData)
        {
            // The manifest is a JSON array of strings, and each string is itself a JSON document
            // describing one template.
            var typeManifest = JsonConvert.DeserializeObject<string[]>(inputManifestData);

            foreach (var entity in typeManifest)
            {
                // The declared target is only the interface, so TypeNameHandling.Auto takes the
                // concrete type from the type name embedded in each entry; registration follows
                // manifest order, so the nth entry gets spawn ID n.
                var result = (INetworkedEntity)JsonConvert.DeserializeObject(entity, typeof(INetworkedEntity), new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.Auto,
                    Binder = new AssemblyAgnosticTypeBinder()
                });
                RegisterEntityTemplate(result);
            }
        }

        /// <summary>
        /// Register an entity template in the entity table.
        /// </summary>
        public void RegisterEntityTemplate(INetworkedEntity entityTemplate)
        {
            // The ID is the count before the add, so templates get 0, 1, 2 in registration order;
            // with two already registered, the next gets SpawnID 2. Registering the same object
            // again moves its SpawnID to the new slot.
            entityTemplate.SpawnID = (uint)_entityTable.Count;
            _entityTable.Add(entityTemplate);
        }

        /// <summary>
        /// Find an entity by its spawn ID (template ID)
        /// </summary>
        public INetworkedEntity FindBySpawnID(uint spawnID)
        {
            // The ID is unsigned, so this single comparison also covers what would otherwise be
            // negative values.
            if (spawnID >= _entityTable.Count)
            {
                throw new ArgumentOutOfRangeException("Invalid spawn ID");
            }

            return _entityTable[(int)spawnID];
        }

        /// <summary>
        /// Linear scan; with duplicate GUIDs the earliest registered template wins, and no match
        /// returns null instead of throwing.
        /// </summary>
        public INetworkedEntity FindByGUID(string guid)
        {
            for (int i = 0; i < _entityTable.Count; i++)
            {
                if (_entityTable[i].GUID == guid)
                {
                    return _entityTable[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Same first-match linear scan as FindByGUID, comparing names instead.
        /// </summary>
        public INetworkedEntity FindByName(string name)
        {
            for (int i = 0; i < _entityTable.Count; i++)
            {
                if (_entityTable[i].Name == name)
                {
                    return _entityTable[i];
                }
            }

            return null;
        }

        /// <summary>
        /// A missing GUID yields null, but a found template whose runtime type isn't T throws
        /// InvalidCastException.
        /// </summary>
        public T FindByGUID<T>(string guid) where T : class,INetworkedEntity
        {
            var castResult = FindByGUID(guid);

            if (castResult == null)
            {
                return null;
            }

            if (!IsAssignable<T>(castResult))
            {
                throw new InvalidCastException();
            }

            return (T)castResult;
        }

        public T FindByName<T>(string name) where T: class,INetworkedEntity
        {
            var castResult = FindByName(name);

            if (castResult == null)
            {
                return null;
            }

            if (!IsAssignable<T>(castResult))
            {
                throw new InvalidCastException();
            }

            return (T)castResult;
        }

        public INetworkedEntity Instantiate(INetworkedEntity template)
        {
            if (template.SpawnID >= _entityTable.Count)
            {
                throw new InvalidOperationException("Invalid spawn template");
            }
            // Reference check: the object must be the very template stored at its SpawnID, so a
            // clone, which carries the same SpawnID, is rejected here.
            if (_entityTable[(int)template.SpawnID] != template)
            {
                throw new InvalidOperationException("Invalid spawn template");
            }

            return Instantiate(template.SpawnID);
        }

        public T Instantiate<T>(INetworkedEntity template) where T : INetworkedEntity
        {
            // The type check runs before the template checks, so a mismatched T throws even for a
            // template that isn't registered.
            if (!IsAssignable<T>(template)) { throw new InvalidOperationException("Cannot instantiate source type as destination type"); }
            if (template.SpawnID >= _entityTable.Count)
            {
                throw new InvalidOperationException("Invalid spawn template");
            }
            if (_entityTable[(int)template.SpawnID] != template)
            {
                throw new InvalidOperationException("Invalid spawn template");
            }

            return (T)Instantiate(template.SpawnID);
        }

        /// <summary>
        /// Instantiate a specific entity from a template ID.
        /// </summary>
        public INetworkedEntity Instantiate(uint spawnID)
        {
            if (spawnID >= _entityTable.Count)
            {
                throw new ArgumentOutOfRangeException("Invalid spawn ID");
            }

            INetworkedEntity template = _entityTable[(int)spawnID];
            // The clone takes the template's spawn ID so it stays linked to its template, and the
            // exact-type comparison below rejects a Clone that returns a different type.
            INetworkedEntity result = template.Clone();

            result.SpawnID = spawnID;

            if (result.GetType() != template.GetType()) { throw new InvalidOperationException(string.Format("Instantiate function returned different entity type than source template! Source type is {0}, instantiated type is {1}", template.GetType().Name, result.GetType().Name)); }

            return result;
        }

        public T Instantiate<T>(uint spawnID) where T : INetworkedEntity
        {
            if (spawnID >= _entityTable.Count)
            {
                throw new ArgumentOutOfRangeException("Invalid spawn ID");
            }

            INetworkedEntity template = _entityTable[(int)spawnID];
            // T is checked against the template before cloning; this overload does not compare the
            // clone's type with the template's.
            if (!IsAssignable<T>(template)) { throw new InvalidOperationException("Cannot instantiate source type as destination type"); }
            INetworkedEntity result = template.Clone();

            result.SpawnID = spawnID;

            return (T)result;
        }

        static bool IsAssignable<T>(object src)
        {
            // Uses the runtime type of src, so a subclass or implementer of T passes.
            return typeof(T).IsAssignableFrom(src.GetType());
        }
    }
}
