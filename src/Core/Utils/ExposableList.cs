/*
 * Wraps a List<T> and forwards each operation to it, while letting callers take the list itself or
 * a read-only view of it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Neon.Core.Utils
{
    /// <summary>
    /// A list whose backing <see cref="List{T}"/> callers may reach directly, to iterate or add without copies.
    /// </summary>
    public class ExposableList<T>
    {
        /// <summary>
        /// This field is public as well, so _list and InternalList hand out the same list object.
        /// </summary>
        public List<T> _list = new List<T>();

        private ReadOnlyCollection<T> _readOnlyList;

        public List<T> InternalList { get { return _list; } }
        /// <summary>
        /// The view is made once, on first use, and wraps the same list, so it shows later
        /// additions and removals.
        /// </summary>
        public ReadOnlyCollection<T> ReadOnlyList { get { return _readOnlyList ?? (_readOnlyList = _list.AsReadOnly()); } }
        public int Count { get { return _list.Count; } }

        public T this[int index]
        {
            get { return _list[index]; }
            set { _list[index] = value; }
        }

        public void Add(T item) { _list.Add(item); }
        public void AddRange(ExposableList<T> items) { _list.AddRange(items._list); }
        public bool Remove(T item) { return _list.Remove(item); }
        public void RemoveAt(int index) { _list.RemoveAt(index); }
        public int IndexOf(T item) { return _list.IndexOf(item); }
        public void Clear() { _list.Clear(); }
    }
}
