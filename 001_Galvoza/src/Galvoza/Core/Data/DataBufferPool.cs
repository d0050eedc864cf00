using System;
using System.Collections.Generic;

namespace Galvoza.Core.Data
{
    /// <summary>
    /// Which pool a CSDataBuffer's segment came from; NONE is a plain array that goes back to no
    /// pool.
    /// </summary>
    enum BUFFER_HEAP_TYPE
    {
        NONE,
        SBH,
        MBH,
        LBH
    }

    /// <summary>
    /// Fixed size segments cut from one array. Checked in segments are kept for reuse, up to the
    /// first block's count plus nGrowCount; any more are left to the garbage collector.
    /// </summary>
    class DataBufferPool
    {
        private readonly Stack<ArraySegment<byte>> m_free = new Stack<ArraySegment<byte>>();
        private readonly int m_nMaxFree;

        public DataBufferPool(int nBufferCount, int nBufferSize, int nGrowCount)
        {
            m_nMaxFree = nBufferCount + nGrowCount;

            byte[] block = new byte[nBufferCount * nBufferSize];
            for (int i = 0; i < nBufferCount; i++)
            {
                m_free.Push(new ArraySegment<byte>(block, i * nBufferSize, nBufferSize));
            }
        }

        public void CheckIn(ArraySegment<byte> segment)
        {
            lock (m_free)
            {
                if (m_free.Count < m_nMaxFree)
                {
                    m_free.Push(segment);
                }
            }
        }
    }
}
