/*
 * Gives derived classes a one-time dispose. The explicit IDisposable.Dispose marks the object as
 * disposing under SyncRoot, runs the abstract Dispose(true) outside that lock, and marks it
 * disposed only if that call returns. CheckDisposed lets members reject calls once disposal has
 * begun, and SyncRoot is the lock that this check and derived classes share.
 */
using System;
using CyneTro.Logging;

namespace Galvoza.Core
{
    internal abstract class BaseDisposable : IDisposable
    {
        private volatile bool m_disposed;
        private volatile bool m_disposing;
        private object m_lock;

        #region IDisposable Members

        protected abstract void Dispose(bool disposing);

        protected BaseDisposable()
        {
            m_lock = new object();
        }

        /// <summary>
        /// Lets several objects share one lock; a null lock is refused at once.
        /// </summary>
        protected BaseDisposable(object syncRoot)
        {
            if (syncRoot == null)
            {
                throw new ArgumentNullException("syncRoot");
            }

            m_lock = syncRoot;
        }

        protected void BaseDispose()
        {
            (this as IDisposable).Dispose();
        }

        /// <summary>
        /// To enable multiple threds use a single lock to access this object.
        /// </summary>
        protected object SyncRoot
        {
            get
            {
                return m_lock;
            }
        }

        protected void CheckDisposed()
        {
            using (TimedLock.Lock(this.SyncRoot))
            {
                // Disposing counts as disposed here, so calls made while Dispose(true) is still
                // running also get ObjectDisposedException.
                if ((this.IsDisposed == true) || (this.IsDisposing == true))
                {
                    throw (new ObjectDisposedException(this.GetType().FullName));
                }
            }
        }

        public bool IsDisposed
        {
            get { return m_disposed; }
        }

        public bool IsDisposing
        {
            get { return m_disposing; }
        }

        void IDisposable.Dispose()
        {
            LOG.INFO("Disposing of '{0}' object", this.GetType().FullName);
            using (TimedLock.Lock(this.SyncRoot))
            {
                if (this.IsDisposed)
                {
                    LOG.INFO("Object is already disposed");
                    return;
                }

                if (this.IsDisposing)
                {
                    LOG.INFO("Object is already disposing");
                    return;
                }

                // Set inside the lock so that a second concurrent caller sees it and returns
                // instead of running Dispose(true) twice.
                m_disposing = true;
            }

            try
            {
                this.Dispose(true);
                // Reached only if Dispose(true) returns; on an exception the object stays
                // disposing, not disposed, and every later Dispose call returns early.
                m_disposed = true;
            }
            catch (Exception ex)
            {
                LOG.ERROR("Failed to dispose heirachy", ex);
                throw;
            }
        }

        #endregion
    }
}
