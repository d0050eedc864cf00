using System;
using System.Runtime.CompilerServices;
using System.Threading;
using CyneTro.Logging;

namespace Galvoza.Core.Utilities
{
    // Basic message to a message node
    class BaseNodeMessage
    {
        public BaseNodeMessage()
        {
        }

        public BaseNodeMessage(object obj)
        {
            m_MsgData = obj;
        }

        public object MessageData
        {
            get { return m_MsgData; }
            set { m_MsgData = value; }
        }

        private object m_MsgData;       // Optional message data
    }

    // Request the message node to stop
    class StopNodeMessage : BaseNodeMessage
    {
        public StopNodeMessage() { }
    }

    // Request the message node to start
    class StartNodeMessage : BaseNodeMessage
    {
        public StartNodeMessage() { }
    }

    // Message processing node. Contains its own message pump and thread
    abstract class MsgNode : IDisposable
    {
        /// <summary>
        /// In milliseconds, as passed to Thread.Join.
        /// </summary>
        public const int JOIN_TIMEOUT = 3000;      // Timeout value for joining message loop on closedown

        // Provides a mechanism for the node to process its messages.
        protected abstract void OnMessage(BaseNodeMessage msg);

        // Constructors
        public MsgNode()
        {
            // Interlocked keeps IDs unique when nodes are built on several threads, and the first
            // node gets 1. The ID is only used in the default thread name.
            m_ThreadID = Interlocked.Increment(ref m_sThreadID);
        }

        public MsgNode(string strName)
        {
            m_ThreadID = Interlocked.Increment(ref m_sThreadID);
            m_strThreadName = strName;
        }

        // Naturally called from start() to start the new Thread
        private void StartThread()
        {
            StartThread(ThreadPriority.Normal);
        }

        // As above additional thread priority parameter
        private void StartThread(ThreadPriority threadPriority)
        {
            // Start already holds m_NodeSyncObject. Monitor locks are re-entrant, so this does not
            // block. StopThread sets the queue to null at Dispose, and a disposed node gets no new
            // one.
            lock (m_NodeSyncObject)
            {
                // Add a command queue if there is none, unless the node is disposed
                if (m_CommandQ == null && m_fIsDisposed == false)
                    m_CommandQ = new BlockingQueue();

                // Start the message node thread
                if ((m_fNodeEnabled == false) && (m_fIsDisposed == false))
                {
                    // A disposed node never gets a new thread, and m_fNodeEnabled stops repeated
                    // Start calls from creating a second thread.
                    m_NodeMainThread = new Thread(new ThreadStart(MainThread));
                    m_NodeMainThread.Priority = threadPriority;

                    // Name thread if we have a name defined
                    if (m_strThreadName != null)
                        m_NodeMainThread.Name = m_strThreadName;
                    else
                        m_NodeMainThread.Name = "MsgNode Thread (" + m_ThreadID + ")";

                    m_NodeMainThread.Start();

                    // Modified state to reflect the thread has started
                    m_fNodeEnabled = true;
                }
            }
        }

        // Called to and lock that stops the Thread
        private void StopThread()
        {
            Thread nodeThread = null;
            lock (m_NodeSyncObject)
            {
                // If started then request stop
                if (m_fNodeEnabled == true)
                {
                    // Post Termination message to message node and then wait  until it finishes
                    var terminationmessage = new TerminationNodeMessage();
                    // Pending messages are discarded first, so the termination message is the next
                    // one dequeued instead of waiting behind a backlog.
                    m_CommandQ.Clear();
                    m_CommandQ.Enqueue(terminationmessage);
                    nodeThread = m_NodeMainThread;
                }
            }

            // The thread is joined without the lock, so a handler that posts to its own node
            // while stopping does not wait on it.
            if (nodeThread != null)
            {
                // Wait for the thread to finish
                if (!nodeThread.Join(JOIN_TIMEOUT))
                {
                    LOG.WARN("Aborting thread '{0}'", nodeThread.Name);
                    // After JOIN_TIMEOUT the thread is aborted. The abort surfaces in
                    // MainThread's outer catch, which logs it.
                    nodeThread.Abort();
                }
            }

            lock (m_NodeSyncObject)
            {
                // Set a flag to say that the MsgNode Thread may be re-started now
                m_fNodeEnabled = false;

                // Discard command queue and any pending messages, also for a node never started
                if (m_CommandQ != null)
                {
                    m_CommandQ.Clear();
                    // The queue is dropped only after the thread has ended or been aborted,
                    // because MainThread reads m_CommandQ without the lock.
                    m_CommandQ.Close();
                    m_CommandQ = null;
                }
            }
        }

        // Start the message node and internal thread, but only if we have not already disposed of the node, otherwise it cannot be restarted in any context
        public virtual void Start()
        {
            // Every call posts a StartNodeMessage, even when the thread is already running, so
            // OnMessage may see several of them.
            lock (m_NodeSyncObject)
            {
                // Start the thread if it is not enabled
                if (m_fNodeEnabled == false)
                {
                    // As NodeDisabled is true we know that the thread is not running or already exited
                    StartThread();
                }
                // Send a start node message if the node is open
                if (m_CommandQ != null)
                    m_CommandQ.Enqueue(new StartNodeMessage());
            }
        }

        // Stop the message node and wipe out the queue
        public virtual void Stop()
        {
            // This only posts a StopNodeMessage. The thread keeps running and the queue stays
            // open, so a later Start reuses the same thread. Only Dispose ends the thread.
            lock (m_NodeSyncObject)
            {
                // Stop the thread if it is still enabled
                if (m_CommandQ != null)
                    m_CommandQ.Enqueue(new StopNodeMessage());
            }
        }

        // Send a message to the node
        public void PostMessage(BaseNodeMessage msg)
        {
            lock (m_NodeSyncObject)
            {
                // Messages posted while the queue is null, after Dispose, are dropped without any
                // error.
                if (m_CommandQ != null)
                    m_CommandQ.Enqueue(msg);
            }
        }

        // Thread Procedure.
        private void MainThread()
        {
            try
            {
                // Queued objects that are not a BaseNodeMessage are skipped silently.
                while (true)
                {
                    // Get the next pending message, this may block
                    object msg_base = m_CommandQ.Dequeue();

                    // Check that the messageobject given is derived correctly from BaseNodeMessage
                    if (msg_base is BaseNodeMessage)
                    {
                        // A handler exception is logged and the loop continues, so one failing
                        // message does not end the node.
                        try
                        {
                            // Check whether we have been given a termination message type
                            if (msg_base is TerminationNodeMessage)
                            {
                                // Issue a StopNodeMessage message first as we have been requested to stop
                                OnMessage(new StopNodeMessage());
                                // OnMessage gets a final StopNodeMessage before the thread exits.
                                // Nothing queued after the termination message is processed.
                                break;
                            }

                            // Call the relevant deriving custom message handler with the inbound message
                            OnMessage(msg_base as BaseNodeMessage);
                        }
                        catch (Exception ex)
                        {
                            LOG.ERROR("MSG NODE Exception: " + ex);
                        }
                    }
                }

                // Should have dropped out of the while loop by here indicating we need to terminate/reset the thread
                LOG.WARN("Exiting message node thread " + m_NodeMainThread.Name);
            }
            catch (Exception ex)
            {
                LOG.WARN("Exception caught in message node thread", ex);
            }
        }

        #region Clean Up

        public void Dispose()
        {
            InternalDispose(true);
        }

        /// <summary>
        /// Synchronized locks on this, which is separate from m_NodeSyncObject. StopThread may hold
        /// this lock for up to JOIN_TIMEOUT.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected virtual void InternalDispose(bool fDisposing)
        {
            // The flag makes repeated Dispose calls do nothing, and StartThread refuses to start a
            // disposed node.
            if (m_fIsDisposed == false)
            {
                // Clean up
                if (fDisposing == true)
                {
                    // Stop the thread
                    StopThread();
                }

                // Update flag to say that we've disposed sucesfully so we don't repeat
                m_fIsDisposed = true;
            }
        }

        #endregion

        // Private internal termination message
        private class TerminationNodeMessage : BaseNodeMessage
        {
            public TerminationNodeMessage()
            {
            }
        }

        private static Int32 m_sThreadID;   // A unique (incrementing) ID given to each thread, only created uniquely if thread names are not used.
        protected int m_ThreadID;           // OUR own unique ID

        protected string m_strThreadName;   // Optional thread name for the message loop. Naming a thread is extremely useful for debugging purposes or event log operation

        protected object m_NodeSyncObject = new object();
        /// <summary>
        /// The queue is created here so messages can be posted before Start. StopThread closes it
        /// and sets it to null at Dispose, whether or not the node was started.
        /// </summary>
        protected BlockingQueue m_CommandQ = new BlockingQueue();  // Holds commands to be processed asynchronously by the ASYNC Thread

        protected bool m_fNodeEnabled;      // Set to true to show that the thread is in operation
        protected Thread m_NodeMainThread;  // Handle to the message node communicationm thread

        protected bool m_fIsDisposed;       // true if the object has been destroyed
    }
}
