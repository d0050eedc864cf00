using System;
using System.Runtime.Remoting;
using System.Runtime.Serialization;
using System.Threading;
using CyneTro.Logging;

namespace Galvoza.Core
{
    /// <summary>
    /// An implementation of locking with a timeout.
    /// </summary>
    /// <example>
    /// using (TimedLock.Lock(obj, timeout))
    /// {
    ///     // .... do work that will be synchronized ...
    /// }
    /// </example>
    /// <example>
    /// using (TimedLock.Lock(obj))
    /// {
    ///     // .... do work that will be synchronized ...
    /// }
    /// </example>
    internal struct TimedLock
        : IDisposable
    {
        /// <summary>
        /// Shared by every TimedLock in the process. Lock(object) waits up to this long, which is
        /// 30 seconds unless changed.
        /// </summary>
        private static TimeSpan sm_maxWait = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Gets or sets the max wait time.
        /// </summary>
        /// <value>The max wait time.</value>
        public static TimeSpan MaxWait
        {
            get { return sm_maxWait; }
            set { sm_maxWait = value; }
        }

        #region Allocators

        /// <summary>
        /// Allocates the specified sync using the default wait time.
        /// </summary>
        /// <param name="sync">The synchronize object.</param>
        /// <returns></returns>
        public static TimedLock Lock(object sync)
        {
            // MaxWait is read at call time, so changing it affects only later calls.
            return Lock(sync, MaxWait);
        }

        /// <summary>
        /// Creates a TimedLock for the specified object, with a timeout.
        /// </summary>
        /// <param name="sync">The synchronize object.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        /// <exception cref="TimedLockException">If the lock could not be 
        /// acquired before the timeout expired.</exception>
        public static TimedLock Lock(object sync, TimeSpan timeout)
        {
            return Lock(sync, timeout, true);
        }

        /// <summary>
        /// Creates a TimedLock for the specified object, with a timeout.
        /// </summary>
        /// <param name="sync">The synchronize object.</param>
        /// <param name="timeout">The timeout interval in milliseconds.</param>
        /// <returns></returns>
        /// <exception cref="TimedLockException">If the lock could not be 
        /// acquired before the timeout expired.</exception>
        public static TimedLock Lock(object sync, int timeout)
        {
            // Timeout.Infinite is -1, so -1 ms reaches Monitor.TryEnter, which then waits without
            // limit. Any other negative value is rejected there with ArgumentOutOfRangeException.
            if (timeout == Timeout.Infinite) return Lock(sync, TimeSpan.FromMilliseconds(Timeout.Infinite));

            return Lock(sync, TimeSpan.FromMilliseconds(timeout));
        }

        /// <summary>
        /// Creates a TimedLock for the specified object, with a timeout.
        /// </summary>
        /// <param name="sync">The synchronize object.</param>
        /// <param name="timeout">The timeout interval in milliseconds.</param>
        /// <param name="throwOnError">if set to <c>true</c> [throw on error].</param>
        /// <returns></returns>
        public static TimedLock Lock(object sync, int timeout, bool throwOnError)
        {
            if (timeout == Timeout.Infinite) return Lock(sync, TimeSpan.FromMilliseconds(Timeout.Infinite), throwOnError);

            return Lock(sync, TimeSpan.FromMilliseconds(timeout), throwOnError);
        }

        /// <summary>
        /// Creates a TimedLock for the specified object, with a timeout.
        /// </summary>
        /// <param name="sync">The synchronize object.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="throwOnError">if set to <c>true</c> [throw on error].</param>
        /// <returns></returns>
        public static TimedLock Lock(object sync, TimeSpan timeout, bool throwOnError)
        {
            // These checks run before any monitor is touched, so a rejected argument never leaves
            // a lock held.
            if (sync == null)
            {
                LOG.ERROR("Cannot lock on <null>");
                throw new ArgumentNullException("sync");
            }

            // A value type is boxed anew on each call, so two callers would lock different boxes
            // and never exclude each other.
            if (sync is ValueType)
            {
                LOG.ERROR("Cannot lock on a valuetype: {0}", sync.ToString());
                throw new ArgumentException("Cannot lock on a valuetype");
            }

            // Strings may be interned and shared across the whole process, so unrelated code
            // locking the same text would contend for this monitor.
            if (sync is String)
            {
                LOG.ERROR("Cannot lock on a string: {0}", sync.ToString());
                throw new ArgumentException("Cannot lock on a string");
            }

            // The struct is built before the attempt so that the failure path below can hand back
            // an instance whose Success is false.
            var obj = new TimedLock(sync);
            if (!TryToEnterLock(sync, timeout))
            {
                // With throwOnError false the caller gets no exception and must check Success.
                if (throwOnError)
                {
                    // Nothing is held at this point, so nothing needs releasing before the throw.
                    throw new TimedLockException(timeout);
                }
                //
                // Since we can't throw when we get back, zero out the sync object
                // so that the dtor is neutered.
                //
                obj.m_sync = null;
                return obj;
            }

            return obj;
        }

        /// <summary>
        /// Tries the enter lock.
        /// </summary>
        /// <param name="sync">The synchronize object.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns></returns>
        private static bool TryToEnterLock(object sync, TimeSpan timeout)
        {
            return Monitor.TryEnter(sync, timeout);
        }

        #endregion

        /// <summary>
        /// C'Tor.
        /// </summary>
        /// <param name="sync">The object to lock on.</param>
        private TimedLock(object sync)
        {
            if (sync == null)
            {
                throw new ArgumentNullException();
            }

            m_sync = sync;
        }

        /// <summary>
        /// Actual release
        /// </summary>
        private void DoDispose()
        {
            // After a failed attempt m_sync is null, so Monitor.Exit is skipped. Exiting a monitor
            // this thread does not own throws SynchronizationLockException.
            if (!Success)
            {
                LOG.WARN("Montior was not successfully obtained");
                return;
            }

            // Each successful Lock must be released exactly once, through Release or a using
            // block. Copies of this struct share m_sync, and each copy would exit the monitor
            // again.
            Monitor.Exit(m_sync);
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="TimedLock"/> is success.
        /// </summary>
        /// <value><c>true</c> if success; otherwise, <c>false</c>.</value>
        public bool Success
        {
            get { return (m_sync != null); }
        }

        /// <summary>
        /// Releases this instance.
        /// </summary>
        public void Release()
        {
            DoDispose();
        }

        /// <summary>
        /// This is an explicit implementation, so a using block releases the lock, while direct
        /// callers use Release.
        /// </summary>
        void IDisposable.Dispose()
        {
            DoDispose();
        }

        private object m_sync;
    }

    /// <summary>
    /// An exception that happens when we cannot get a lock on the specified timeout.
    /// </summary>
    [Serializable]
    internal class TimedLockException
        : Exception
    {
        /// <summary>
        /// Kept so that a handler can see how long the caller was prepared to wait.
        /// </summary>
        private TimeSpan m_timeout;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimedLockException"/> class.
        /// </summary>
        /// <param name="timeout">The timeout.</param>
        public TimedLockException(TimeSpan timeout)
            : base("Timeout waiting for TimedLock")
        {
            m_timeout = timeout;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimedLockException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="timeout">The timeout.</param>
        public TimedLockException(string message, TimeSpan timeout)
            : base(message)
        {
            m_timeout = timeout;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimedLockException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="innerException">The inner exception.</param>
        public TimedLockException(string message, TimeSpan timeout, Exception innerException)
            : base(message, innerException)
        {
            m_timeout = timeout;
        }

        /// <summary>
        /// Gets the timeout.
        /// </summary>
        /// <value>The timeout.</value>
        public TimeSpan Timeout
        {
            get { return m_timeout; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimedLockException"/> class.
        /// </summary>
        /// <param name="info">The object to populate with serialized data.</param>
        /// <param name="context">Describes the source and destination of the serialized stream specified by info.</param>
        /// <exception cref="ArgumentNullException"><para><paramref name="info">info</paramref> is null.</para></exception>
        /// <exception cref="SerializationException">The class name is null or <see cref="P:System.Exception.HResult"></see> is equal to zero.</exception>
        protected TimedLockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
