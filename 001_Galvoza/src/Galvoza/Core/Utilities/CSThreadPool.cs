using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Threading;
using CyneTro.Logging;


namespace Galvoza.Core.Utilities {
    /// <summary>
    /// We don't inherit from ThreadPool since it's sealed, which means I then have to have
    /// one of these per application since it's a singleton :(
    /// </summary>
    internal class CSThreadPool : IThreadPool,IDisposable {

        // General Pool sizes
        private const int            MAX_QUEUE_SIZE = 50 ;
        /// <summary>
        /// Milliseconds QueueUserWorkItem waits for room when MAX_QUEUE_SIZE items are already
        /// queued.
        /// </summary>
        private const int            POOL_QUEUE_TIMEOUT = 15000 ;
        /// <summary>
        /// Milliseconds Dispose waits for each worker before aborting it. With 4 workers this adds
        /// up to 400 ms in total.
        /// </summary>
        private const int            THREAD_WAIT_TIME = 100 ;        
        /// <summary>
        /// Interval of the health log. The timer is one-shot (period -1) and re-armed after each
        /// run, so runs never overlap.
        /// </summary>
        private const int            HEALTH_CHECK_TIME = 30000 ;        

        private readonly int                       m_nConcurrencyLevel;
		private readonly bool                    m_fFlowExecutionContext;
		private List<Thread>                    m_threads;
		private long                            m_nThreadsWaiting ;
		private bool                            m_fShutdown;
        private string                          m_strPoolName ;

        private Timer                           m_healthTmr ;

        public CSThreadPool(string strPoolName) : this(strPoolName, Environment.ProcessorCount, false){}
		public CSThreadPool(string strPoolName, int nConcurrencyLevel) : this(strPoolName, nConcurrencyLevel, false){}
		public CSThreadPool(string strPoolName, bool fFlowExecutionContext) : this(strPoolName, Environment.ProcessorCount, fFlowExecutionContext){}



        private readonly BoundedBlockingQueue<WorkItem> m_queue = new BoundedBlockingQueue<WorkItem>(MAX_QUEUE_SIZE);

		private object m_objSyncRoot = new object();
        private object m_lck = new object() ;  

        /// <summary>
        /// Constructor for the CSThreadPool class
        /// </summary>
        /// <param name="strPoolName">Name of the pool</param>
        /// <param name="nConcurrencyLevel">How many worker threads to create to service the requests</param>
        /// <param name="fFlowExecutionContext">Should the executioncontext be flowed onto any threads executing tasks?</param>
        public CSThreadPool(string strPoolName, int nConcurrencyLevel, bool fFlowExecutionContext){
					
            if (nConcurrencyLevel <= 0)
    			throw new ArgumentOutOfRangeException("nConcurrencyLevel");

    		m_nConcurrencyLevel = nConcurrencyLevel;
	    	m_fFlowExecutionContext = fFlowExecutionContext;
            m_strPoolName = strPoolName;
		
            // Unless the context flows, callers must hold Infrastructure permission. Demand throws
            // SecurityException otherwise.
            if (!fFlowExecutionContext)
    			new SecurityPermission(SecurityPermissionFlag.Infrastructure).Demand();
		}
		
        /// <summary>
        /// Used to synchronize access to the threadpool
        /// </summary>
        public object SyncRoot {
            get {
                return m_objSyncRoot;
            }
        }

        /// <summary>
        /// How many threads currently waiting for work
        /// </summary>
        public long ThreadsFree {
            get {
                return m_nThreadsWaiting;
            }
        }

        /// <summary>
        /// Number of threads in the pool
        /// </summary>
        public int ConcurrencyLevel {
            get {
                return m_nConcurrencyLevel;
            }
        }

		
        /// <summary>
        /// Queues some method for execution by one of the pool threads
        /// </summary>
        /// <param name="work">Method to be executed</param>
		public void QueueUserWorkItem(WaitCallback work){
            QueueUserWorkItem(work, null);
        }


        /// <summary>
        /// Queue up a work item to be executed by the threadpool
        /// </summary>
        /// <param name="work">Method to be executed</param>
        /// <param name="obj">object to pass to the work method</param>
        public void QueueUserWorkItem(WaitCallback work, object obj){

			if (m_fShutdown)
				throw new ObjectDisposedException("CSThreadPool");

            WorkItem item = new WorkItem(work, obj );
			
            // The context is captured on the queuing thread so the item later runs under the
            // caller's context.
            if (m_fFlowExecutionContext)
    			item.m_executionContext = ExecutionContext.Capture();
			
            EnsureStarted();

            // On timeout the item is dropped. Only an error is logged; the caller gets no
            // exception.
            if ( !m_queue.Enqueue(item,POOL_QUEUE_TIMEOUT ) ) {
                LOG.ERROR("CSThreadpool {0} has timeout queueing task {1}" , m_strPoolName , ThreadsFree );
            }
        }


        /// <summary>
        /// Checks if the threadpool has been started, and starts the pool if required
        /// </summary>
        private void EnsureStarted() {

            // Workers are created on the first queued item. The check is repeated under the lock
            // on m_queue so only one caller builds them.
            if ( m_threads == null ) {
		        lock (m_queue) {
		            if (m_threads == null){
		                m_threads = new List<Thread>(m_nConcurrencyLevel);
		                for (int i = 0; i < m_nConcurrencyLevel; i++) {
		                    Thread thread = new Thread(new ThreadStart(DispatchLoop));
	                        thread.Priority = ThreadPriority.AboveNormal ;
		                    m_threads.Add(thread);
	                        m_threads[i].Start();
		                }
                       
                        // m_lck guards m_healthTmr against Dispose, which nulls it under the same
                        // lock.
                        lock (m_lck) {
                            if ( m_healthTmr == null ) {
                                m_healthTmr = new Timer(new TimerCallback(PoolHealthCheck) , this , HEALTH_CHECK_TIME, Timeout.Infinite);
                            }
                        }
		            }
		        }
            }
        }


        /// <summary>
        /// Just a quick check to see which state the pool is in
        /// </summary>
        /// <param name="objState"></param>
        private void PoolHealthCheck(object objState) {
            if ( m_fShutdown )
                return ;

            try {
    	        LOG.WARN("CSThreadpool {0} has ( {1} free of {2} ) Queue length is {3}" , m_strPoolName , ThreadsFree , ConcurrencyLevel , m_queue.Count );
            }
            finally {
                // Start up timer again
                lock ( m_lck ) {
                    // Re-arming in finally keeps the check running even if logging throws. A null
                    // timer means Dispose has already run.
                    if ( m_healthTmr !=null ) {
                        m_healthTmr.Change(HEALTH_CHECK_TIME, Timeout.Infinite);
                    }
                }  
            }
        }


        /// <summary>
        /// The threads all spin in this loop, waiting for some work to do
        /// </summary>        
        private void DispatchLoop(){
		
            while(true){
                WorkItem item = null ;

				if (m_fShutdown)
    				return;
				
    			// A thread counts as free while blocked in Dequeue and stops counting once work
    			// arrives.
    			Interlocked.Increment(ref m_nThreadsWaiting);

                item = m_queue.Dequeue() ;

                if ( item == null ) {
                    // We dequeued a null value , this is an indication that the process is shutting down
                    return ;
                }

                Interlocked.Decrement(ref m_nThreadsWaiting);
				
                // Exceptions from work items are logged and go no further, so one failing item does
                // not end its worker thread.
                try {
                    item.Invoke();
                }
                catch (Exception ex) {
                    LOG.WARN("CSThreadpool {0} work item failed: {1}" , m_strPoolName , ex );
                }
			}
		}


        /// <summary>
        /// Called externally to shutdown the pool
        /// </summary>
		public void Dispose(){

			lock(SyncRoot){
				
                // Check if already shutdown or is uninitialized
				if (m_fShutdown)
					return;

                
				// Set under SyncRoot so a second Dispose returns at once and later
				// QueueUserWorkItem calls throw ObjectDisposedException.
				m_fShutdown = true;

                m_queue.Close(true) ;

                // First kill the health check
				lock (m_lck) {
				    if ( m_healthTmr !=null ) {
                        m_healthTmr.Dispose() ;
                        m_healthTmr = null ;
                    }
				}

                // Join all the workerthreads
                // Killing them if not done in time
                for ( int i=0; m_threads!=null && i<m_threads.Count; i++) {
                    
                    // Then join each thread
                    if ( !m_threads[i].Join(THREAD_WAIT_TIME)) {
			            // Workers not finished within THREAD_WAIT_TIME are aborted.
			            m_threads[i].Abort() ;
                    }
                }
			}		
		}
		
		
        /// <summary>
        /// The items on the queue
        /// </summary>
    	private class WorkItem {
		    internal WaitCallback m_work;
		    internal object m_obj;
		    internal ExecutionContext m_executionContext;
			
		    internal WorkItem(WaitCallback work, object obj){
                m_work = work;
    			m_obj = obj;
    			m_executionContext = null;
			}

		    internal void Invoke(){

                // Without a captured context the callback runs under the worker's own context.
                if ( m_executionContext == null ) {
                    m_work.Invoke(m_obj) ;
                    return ;
                }

                ExecutionContext.Run(m_executionContext, new ContextCallback(ContextInvoke), null);
		    }

            private void ContextInvoke(object obj) {
                m_work.Invoke(m_obj) ;
            }
    	}
    }
}
