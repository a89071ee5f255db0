/*
 * Keeps elements in a list, front first, ordered by a countdown, and guards every public call with
 * a lock on that list. Enqueue puts an element either straight at the front or in place by its
 * countdown. UpdateQueue is the tick that lowers every countdown by one and marks every element
 * ready. Dequeue gives out the front element only once it is both ready and at zero.
 */
namespace Neon.Core.Utils
{
    using System.Collections.Generic;

    public sealed class BubblingPriorityQueue<T>
    {
        /// <summary>
        /// A list entry; because it is a struct, any change must be written back into the list, as
        /// UpdateQueue does.
        /// </summary>
        struct QueueElement
        { 
            public bool _canDequeue;
            public int _currentPriority;
            public T _element; 
        }

        List<QueueElement> _queue;

        public BubblingPriorityQueue()
        {
            _queue = new List<QueueElement>();
        }

        public void Enqueue(T element, int priority, bool startsAtTop)
        {
            lock (_queue)
            {
                QueueElement queueElem = new QueueElement();

                // A top entry skips both the countdown and the wait for UpdateQueue, so the very
                // next Dequeue can return it.
                if (startsAtTop)
                {
                    queueElem._element = element;
                    queueElem._currentPriority = 0;
                    queueElem._canDequeue = true;
                    _queue.Insert(0, queueElem);
                    return;
                }

                // A negative priority counts as zero, and then one is added: priority 2 is stored
                // as 3 and needs three UpdateQueue calls before Dequeue returns it.
                if (priority < 0)
                {
                    priority = 0;
                }

                // Reserve room for the element we are about to insert at the end
                priority++; 

                queueElem._element = element;
                queueElem._currentPriority = priority;
                queueElem._canDequeue = false;
                _queue.Add(queueElem);

                // Moves the new entry forward past entries with a higher count, while ties keep
                // their insertion order.
                BubbleUp(_queue.Count - 1);
            }            
        }   

        /// <summary>
        /// Removes only the first entry equal to element under the default comparer, and does
        /// nothing if none matches.
        /// </summary>
        public void Remove(T element)
        {
            lock (_queue)
            {
                for(int i = 0; i < _queue.Count; i++)
                {
                    if(EqualityComparer<T>.Default.Equals(_queue[i]._element, element))
                    {
                        _queue.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A count stops at zero instead of going negative, so entries that are already due keep
        /// their current order.
        /// </summary>
        public void UpdateQueue()
        {
            lock (_queue)
            {
                for (int i = 0; i < _queue.Count; i++)
                {
                    QueueElement elem = _queue[i];
                    elem._canDequeue = true;
                    elem._currentPriority--;
                    if (elem._currentPriority < 0)
                    {
                        elem._currentPriority = 0;
                    }
                    _queue[i] = elem;
                }
            }
        }

        /// <summary>
        /// Only the front entry is checked: an empty list, or a front that is not yet ready or not
        /// at zero, returns false and leaves element at its default.
        /// </summary>
        public bool Dequeue(out T element)
        {
            lock (_queue)
            {
                element = default(T);
                if (_queue.Count == 0)
                {
                    return false;
                }

                if(!_queue[0]._canDequeue)
                {
                    return false;
                }

                if(_queue[0]._currentPriority > 0)
                {
                    return false;
                }

                QueueElement queueElem = _queue[0];
                element = queueElem._element;
                _queue.RemoveAt(0);
            }

            return true;
        }

        /// <summary>
        /// Each call swaps the entry with the one before it when its count is strictly lower. It
        /// stops at the front, or at a neighbour with an equal or lower count, and its caller holds
        /// the lock.
        /// </summary>
        void BubbleUp(int queueIndex)
        {
            if (queueIndex == 0)
            {
                return; // Top of queue, no where else to go
            }

            QueueElement curElem = _queue[queueIndex];
            QueueElement parentElem = _queue[queueIndex - 1];
            if (curElem._currentPriority < parentElem._currentPriority)
            {
                _queue[queueIndex - 1] = curElem;
                _queue[queueIndex] = parentElem;
                // Swap and move on down the chain
                BubbleUp(queueIndex - 1);
            }
        }
    }
}
