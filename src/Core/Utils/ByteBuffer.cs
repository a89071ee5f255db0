namespace Neon.Core.Utils
{
    using System;

    /// <summary>
    /// A utility wrapper over a managed array for incremental 
    /// writes/reads
    /// </summary>
    public sealed class ByteBuffer : IDisposable, IPoolable
    {
        /// <summary>
        /// Gets an instance of a byte buffer from the pool.
        /// </summary>
        /// <returns>
        /// A byte buffer instance.
        /// </returns>
        public static ByteBuffer Get()
        {
            return ObjectPool<ByteBuffer>.Get();
        }

        /// <summary>
        /// Gets an instance of a byte buffer and copies a subset of data into it.
        /// </summary>
        /// <param name="source">
        /// Source array to copy.
        /// </param>
        /// <param name="size">
        /// How many elements, in bytes, to copy from the source array.
        /// </param>
        /// <returns>
        /// Returns an instance of a byte array containing a partial of 
        /// sources's elements.
        /// </returns>
        public static ByteBuffer Get(byte[] source, int size)
        {
            if (size < 0 || size > source.Length)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            var buffer = ObjectPool<ByteBuffer>.Get();
            buffer.SetSize(size);
            System.Buffer.BlockCopy(source, 0, buffer._internalBuffer, 0, size);
            
            return buffer;
        }

        /// <summary>
        /// Length of this buffer in bytes.
        /// </summary>
        public int Length { get { return _count; } }
        
        /// <summary>
        /// The internal buffer used within this byte buffer. NOTE: This is 
        /// the base buffer which contains data.
        /// Modifying this array alone does not affect the global count.
        /// Always perform writes/adds via the corresponding class functions.
        /// </summary>
        public byte[] InternalBuffer { get { return _internalBuffer; } }
        
        /// <summary>
        /// Effective indexer.
        /// NOTE: This does not modify the size of the internal buffer to 
        /// account for this write. May result in an exception being thrown* 
        /// if the operation exceeds the bounds of the array.
        /// Use AppendByte for adding a new byte buffer.
        /// </summary>
        /// <param name="index">
        /// 0 based index of the byte to read/write.
        /// </param>
        /// <returns>
        /// The byte at the specified index.
        /// </returns>
        public byte this[int index]
        {
            get
            {
                if (index < 0 || index >= _count)
                {
                    throw new IndexOutOfRangeException();
                }

                return _internalBuffer[index];
            }

            set
            {
                if (index < 0 || index >= _count)
                {
                    throw new IndexOutOfRangeException();
                }

                _internalBuffer[index] = value;
            }
        }


        /// <summary>
        /// Creates a new byte array based on defaults.
        /// </summary>
        public ByteBuffer()
        {
            _internalBuffer = null;
            _count = 0;
        }

        /// <summary>
        /// Creates a new byte array of a specified size.
        /// </summary>
        /// <param name="size">
        /// The number of bytes this array should be.
        /// </param>
        public ByteBuffer(int size)
        {
            _internalBuffer = new byte[size];
            _count = size;
        }

        /// <summary>
        /// Creates a new byte array of a specified size and capacity.
        /// </summary>
        /// <param name="size">
        /// The initial active element count.
        /// </param>
        /// <param name="capacity">
        /// The size of the backing buffer in bytes.
        /// </param>
        public ByteBuffer(int size, int capacity)
        {
            if (capacity < size)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }

            _internalBuffer = new byte[capacity];
            _count = size;
        }

        /// <summary>
        /// Sets the size of the buffer.
        /// </summary>
        /// <param name="size">
        /// The at least, size in bytes, of the buffer.
        /// A size larger than the current allocation will force 
        /// a reallocation.
        /// </param>
        public void SetSize(int size)
        {
            EnsureCapacity(size);
            _count = size;            
        }

        /// <summary>
        /// Ensures the internal buffer is valid and of the specified size.
        /// If the buffer is null or smaller than the specified size, 
        /// it creates a bigger buffer and copies the current contents into it.
        /// </summary>
        /// <param name="capacity">
        /// The minimum capacity of the buffer.
        /// </param>
        public void EnsureCapacity(int capacity)
        {
            if(_internalBuffer == null || _internalBuffer.Length < capacity)
            {
                var oldBuffer = _internalBuffer;

                _internalBuffer = new byte[capacity];

                if(oldBuffer != null)
                {
                    System.Buffer.BlockCopy(oldBuffer, 0, _internalBuffer, 0, _count);
                }
            }
        }

        /// <summary>
        /// Removes any unnecessary excess bits at the end of the buffer.
        /// </summary>
        public void TrimExcess()
        {
            if (_count == 0)
            {
                _internalBuffer = null;
                return;
            }

            if (_count < _internalBuffer.Length)
            {
                var oldBuffer = _internalBuffer;
                _internalBuffer = new byte[_count];
                System.Buffer.BlockCopy(oldBuffer, 0, _internalBuffer, 0, _count);
            }
        }

        /// <summary>
        /// Appends a specified number of bytes to the end of the buffer.
        /// </summary>
        /// <param name="bytes">
        /// The number of bytes to append.
        /// </param>
        public void AppendSize(int bytes)
        {
            for (var i = 0; i < bytes; i++)
            {
                IncrementSize();
            }
        }

        /// <summary>
        /// Increments the size of the buffer by 1.
        /// </summary>
        public void IncrementSize()
        {
            var newSize = _count + 1;
            if(_internalBuffer == null || _internalBuffer.Length == 0)
            {
                EnsureCapacity(4);
            }
            else if(_internalBuffer.Length < newSize)
            {
                EnsureCapacity(_internalBuffer.Length * 2);
            }

            _count = newSize;
        }

        /// <summary>
        /// Appends a byte to the buffer.
        /// </summary>
        /// <param name="val">
        /// The value to append to the buffer.
        /// </param>
        public void AppendByte(byte val)
        {
            IncrementSize();
            _internalBuffer[_count - 1] = val;
        }

        /// <summary>
        /// Clears the buffer and resets the size to zero.
        /// </summary>
        public void Reset()
        {
            SetSize(0);
            Array.Clear(_internalBuffer, 0, _internalBuffer.Length);
        }

        /// <summary>
        /// Returns this instance to the object pool.
        /// </summary>
        public void Dispose()
        {
            ObjectPool<ByteBuffer>.Return(this);
        }

        
        /// <summary>
        /// The backing array of managed memory to hold our buffer.
        /// </summary>
        byte[] _internalBuffer;

        /// <summary>
        /// The current size of the buffer.
        /// </summary>
        int _count;
    }
}
