namespace Neon.Core.Utils
{
    using System.Collections.Generic;

    /// <summary>
    /// Maps various keys of arbitrary type to lists of arbitrary values.
    /// </summary>
    /// <typeparam name="T">
    /// The type of key to use.
    /// </typeparam>
    /// <typeparam name="U">
    /// The type of value to map to.
    /// </typeparam>
    internal class ListTable<T, U>
    {
        /// <summary>
        /// Our internal table of key value mappings.
        /// </summary>
        private Dictionary<T, List<U>> _listTable;


        /// <summary>
        /// Constructs a new instance of the list.
        /// </summary>
        public ListTable()
        {
            _listTable = new Dictionary<T, List<U>>();
        }


        /// <summary>
        /// Adds the value to the list mapped to the given key.
        /// </summary>
        /// <param name="key">
        /// The key to add the value under.
        /// </param>
        /// <param name="value">
        /// The value to add to the key's list.
        /// </param>
        public void AddValue(T key, U value)
        {
            GetList(key).Add(value);
        }

        /// <summary>
        /// Attempts to remove the specified value from the given key.
        /// Throws InvalidOperationException if the list does not 
        /// contain the value.
        /// </summary>
        /// <param name="key">
        /// The key to remove the value from.
        /// </param>
        /// <param name="value">
        /// The value to remove from the key's list.
        /// </param>
        public void RemoveValue(T key, U value)
        {
            var list = GetList(key);

            if (!list.Contains(value))
            {
                throw new System.InvalidOperationException("Cannot remove value from list it was not added to");
            }

            list.Remove(value);
        }

        /// <summary>
        /// Gets the list reference for the specified key.
        /// </summary>
        /// <param name="key">
        /// The key whose list we wish to acquire.
        /// </param>
        /// <returns>
        /// The list referenced by the specified key, or
        /// a new one, if the key doesn't exist.
        /// </returns>
        public List<U> GetList(T key)
        {
            if (!_listTable.ContainsKey(key))
            {
                _listTable.Add(key, new List<U>());
            }

            return _listTable[key];
        }
    }
}
