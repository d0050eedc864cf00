using System.Threading;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// A pool that runs queued work items on its own threads.
    /// </summary>
    internal interface IThreadPool
    {
        void QueueUserWorkItem(WaitCallback work);

        void QueueUserWorkItem(WaitCallback work, object obj);
    }
}
