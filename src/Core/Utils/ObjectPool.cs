namespace Neon.Core.Utils
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A global queue of object instances.
    /// </summary>
    /// <typeparam name="T">
    /// The type of object this pool contains.
    /// </typeparam>
    public static class ObjectPool<T> where T : IPoolable, new()
    {
        /// <summary>
        /// Internal management queue.
        /// </summary>
        private static Queue<T> _queue = new Queue<T>();
        

        /// <summary>
        /// Gets an available instance of an IPoolable class.
        /// </summary>
        /// <returns>
        /// An instance of a poolable object.
        /// </returns>
        public static T Get()
        {
            lock (_queue)
            {
                if (_queue.Count > 0)
                {
                    return _queue.Dequeue();
                }
            }

            return new T();
        }

        /// <summary>
        /// Returns a poolable object to the pool for use later.
        /// </summary>
        /// <param name="obj">
        /// The object instance to return to the pool.
        /// </param>
        public static void Return(T obj)
        {
            // If we used the base class as the pool, we basically just 
            // filled the pool with instances of the derived class 
            // type. The original object is basically lost and we don't 
            // get the benefit of constructing this type of object anymore
            if (obj.GetType() != typeof(T))
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Attempted to put object type {0} onto pool of type {1}. Consider a manual override of Release() to correct this.",
                        obj.GetType().Name,
                        typeof(T).Name));
            }

            // Reset object before putting it into the queue
            obj.Reset();

            lock(_queue)
            {
                _queue.Enqueue(obj);
            }
        }
    }
}
