using System;
using System.Threading;

namespace Galvoza.Core.Utilities
{
	/// <summary>
	/// Blocking queue implementation that makes calls to Dequeue block when 
	/// Queue is empty.
	/// </summary>
	internal class BlockingQueue : System.Collections.Queue 
	{
		private AutoResetEvent m_waitForData = new AutoResetEvent(false);
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public BlockingQueue() : base() {}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="col">
		/// An System.Collections.ICollection instance.
		/// </param>
		public BlockingQueue(System.Collections.ICollection col) : base(col){}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="cap">
		/// Initial capacity.
		/// </param>
		public BlockingQueue(int cap) : base(cap) {}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="cap">
		/// Initial capacity.
		/// </param>
		/// <param name="load">
		/// Load factor.
		/// </param>
		public BlockingQueue(int cap, float load) : base(cap, load) {}

		/// <summary>
		/// Adds an object to the end of the System.Collections.Queue.
		/// </summary>
		/// <param name="obj">
		/// The object to add to the end of the Queue.
		/// </param>
        public override void Enqueue( object obj )
        {
            // The event is set after the lock is released, so a woken reader can take the lock at
            // once. If no reader is waiting, the AutoResetEvent stays signalled; the next wait
            // then returns immediately and the loop rechecks Count.
            lock ( SyncRoot )
            {
                base.Enqueue( obj );
            }

			// Signal that data is ready
			m_waitForData.Set();
		}

		/// <summary>
		/// Removes and returns the object at the beginning of the queue. This method 
		/// will block if the queue is empty.
		/// </summary>
		/// <returns>
		/// The object that is removed from the beginning of the queue.
		/// </returns>
		public object Dequeue(int maxWait) 
		{
			// A null item cannot be told apart from an empty queue: it is dequeued and discarded,
			// and the loop keeps waiting. A null return therefore means only that maxWait elapsed.
			object obj = null;
			while (obj == null) 
			{
				lock(this.SyncRoot)
				{
					if (this.Count > 0) 
					{
						try 
						{
							obj = base.Dequeue();
							// Signals that came together merge into one, so a reader that leaves
							// items behind passes the signal on to the next reader.
							if (base.Count > 0)
							{
								m_waitForData.Set();
							}
						}
						catch (InvalidOperationException) 
						{
							obj = null;
						}
					}
				}
				if (obj == null) 
				{
					// int.MaxValue means wait forever. Otherwise each pass waits up to maxWait
					// afresh, so the total can exceed maxWait when another reader takes the item
					// first.
					if (maxWait == int.MaxValue) 
					{
						this.m_waitForData.WaitOne();
					} 
					else 
					{
						if (!this.m_waitForData.WaitOne(maxWait, false)) 
						{
							break;
						}
					}
				}
			}
			return obj;
		}

		/// <summary>
		/// Removes and returns the object at the beginning of the queue. This method 
		/// will block if the queue is empty.
		/// </summary>
		/// <returns>
		/// The Object that is removed from the beginning of the System.Collections.Queue.
		/// </returns>
		public override object Dequeue() 
		{
			return Dequeue(int.MaxValue);
		}

		/// <summary>
		/// Removes all objects from the System.Collections.Queue.
		/// </summary>
		public override void Clear() 
		{
			lock(this.SyncRoot)
			{
				base.Clear();
			}
		}

		/// <summary>
		/// Release all resources
		/// </summary>
		public void Close()
		{
			lock(this.SyncRoot)
			{
				if (m_waitForData != null)
				{
					m_waitForData.Close();
					m_waitForData = null;
				}
			}
		}

		/// <summary>
		/// Gets the number of elements contained in the System.Collections.Queue.
		/// </summary>
		/// <value>
		/// The number of elements contained in the System.Collections.Queue.
		/// </value>
		public override int Count 
		{
			get 
			{
				lock(this.SyncRoot)
				{
					return base.Count;
				}
			}
		}
	} // BlockingQueue
}
