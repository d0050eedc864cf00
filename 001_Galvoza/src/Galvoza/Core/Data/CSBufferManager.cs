/*
 * Keeps three shared pools of fixed-size byte segments and wraps a segment from one of them in a
 * reference-counted buffer. A buffer starts with one reference, taken by its constructor. Each
 * extra holder calls AddRef, and each holder calls Release once. The Release that brings the count
 * to zero checks the segment back into the pool chosen by the heap type given at construction, so
 * that type must match the pool the segment came from.
 */
using System;
using System.Threading;


namespace Galvoza.Core.Data
{
    static class CSBufferManager
    {
        public static readonly int SMALL_BUF_SIZE = 2048;
        public static readonly int MEDIUM_BUF_SIZE = 16384;
        public static readonly int LARGE_BUF_SIZE = 65536;
        public static readonly int MAX_SEGMENT_SIZE = 262144; //256K
        /// <summary>
        /// The first argument is the 256K segment size divided by the buffer size: 262144/2048 =
        /// 128 for small, 262144/16384 = 16 for medium, 262144/65536 = 4 for large.
        /// </summary>
        public static DataBufferPool SMALL_BUFFER_POOL = new DataBufferPool(MAX_SEGMENT_SIZE/SMALL_BUF_SIZE, SMALL_BUF_SIZE, 0);
        public static DataBufferPool MED_BUFFER_POOL = new DataBufferPool(MAX_SEGMENT_SIZE/MEDIUM_BUF_SIZE, MEDIUM_BUF_SIZE, 0);
        public static DataBufferPool LGR_BUFFER_POOL = new DataBufferPool(MAX_SEGMENT_SIZE/LARGE_BUF_SIZE, LARGE_BUF_SIZE, 0);
    }

    class CSDataBuffer
    { //Use CSDataBuffer to separate the semantic of the buffer from other data manipulation purpose
        int m_nrefCount = 0;
        BUFFER_HEAP_TYPE m_nHeapType;
        ArraySegment<byte> m_asData;
        int m_nDataLength = 0;

        public byte[] MediaData
        {
            get { return m_asData.Array; }
        }

        public int DataOffset
        {
            get { return m_asData.Offset; }
        }

        public int BufferLength
        {
            get { return m_asData.Count; }
        }
        /// <summary>
        /// Kept apart from BufferLength, the segment's count; the setter takes any value without
        /// checking it against that count.
        /// </summary>
        public int DataLength
        {
            get { return m_nDataLength; }
            set { m_nDataLength = value; }
        }

        public CSDataBuffer(BUFFER_HEAP_TYPE nHeapType, ArraySegment<byte> Data)
        {
            m_nHeapType = nHeapType;
            m_asData = Data;
            AddRef();
        }

        public int AddRef()
        {
            return Interlocked.Increment(ref m_nrefCount);
        }

        public void Release()
        {
            // Interlocked makes exactly one caller see zero, so the segment goes back to its pool
            // only once.
            if (Interlocked.Decrement(ref m_nrefCount) == 0) // Nobody use it so, we can release it now
            {
                // Decide which segment to release
                switch (m_nHeapType)
                {
                    case BUFFER_HEAP_TYPE.LBH:
                        CSBufferManager.LGR_BUFFER_POOL.CheckIn(m_asData);
                        break;
                    case BUFFER_HEAP_TYPE.MBH:
                        CSBufferManager.MED_BUFFER_POOL.CheckIn(m_asData);
                        break;
                    case BUFFER_HEAP_TYPE.SBH:
                        CSBufferManager.SMALL_BUFFER_POOL.CheckIn(m_asData);
                        break;
                }
            }
        }
    }
}
