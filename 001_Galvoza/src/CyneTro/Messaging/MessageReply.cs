/*
 * Tracks at most one outstanding reply per remote NetNode in a static table guarded by sm_lock.
 * WaitForReply adds an entry whose timer starts at once; the entry is then ended once, by
 * CompleteReply with the reply, by AbortReply with null, or by its timer firing Dispose with null,
 * and each path removes it so the callback is not called twice.
 */
using System;
using System.Collections.Generic;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;
using ElapsedEventHandler = System.Timers.ElapsedEventHandler;
using Galvoza.Core;
using Galvoza.Core.Utilities;

namespace CyneTro.Messaging
{
	internal class MessageReply : BaseDisposable
	{
		/// <summary>
		/// Milliseconds, as System.Timers.Timer takes them: 10 seconds.
		/// </summary>
		public const double REPLY_TIMEOUT = 10000;

		private static Dictionary<NetNode, MessageReply> sm_pending = new Dictionary<NetNode, MessageReply>();
		private static object sm_lock = new object();


		public static void WaitForReply(NetNode from, MessageCallback callback) {
			WaitForReply(from, REPLY_TIMEOUT, callback);
		}


		public static void WaitForReply(NetNode from, double timeout, MessageCallback callback) {
			// The timer starts inside the constructor, before the duplicate check, so a rejected
			// wait is disposed to stop it; being absent from sm_pending, it calls no callback.
			MessageReply mr = new MessageReply(from, timeout, callback);
			lock(sm_lock) {
				if(sm_pending.ContainsKey(mr.From)) {
					((IDisposable)mr).Dispose();
					throw new Exception("Can only wait for a single reply at any one time!");
				}
				sm_pending.Add(mr.From, mr);
			}
		}

		/// <summary>
		/// The callback runs under sm_lock before removal, so a callback that waits again for the
		/// same node hits the single-reply exception, wrapped as "Error Completing Reply"; the
		/// Dispose that follows finds the entry gone and calls nothing.
		/// </summary>
		public static void CompleteReply(NetNode from, RLCPMessage mess) {
			lock(sm_lock) {
				try {
					if(sm_pending.ContainsKey(from)) {
						MessageReply mr = sm_pending[from];
						if(mr.Callback != null) {
							mr.Callback(mess);
						}
						sm_pending.Remove(from);
						((IDisposable)mr).Dispose();
					}
				}
				catch (Exception ex) {
					throw new Exception("Error Completing Reply", ex);
				}
			}
		}

		public static void AbortReply(NetNode from) {
			lock(sm_lock) {
				try {
					if(sm_pending.ContainsKey(from)) {
						MessageReply mr = sm_pending[from];
						if(mr.Callback != null) {
							mr.Callback(null);
						}
						sm_pending.Remove(from);
						((IDisposable)mr).Dispose();
					}
				} catch(Exception ex) {
					throw new Exception("Error Aborting Reply", ex);
				}
			}
		}


		public NetNode From { get { return m_from; } }
		private MessageCallback Callback { get { return m_callback; } }


		private NetNode m_from;
		private Timer m_timeout;
		private MessageCallback m_callback;


		private MessageReply(NetNode from, double timeout, MessageCallback callback) {
			m_from = from;
			m_timeout = new Timer(timeout);
			m_callback = callback;
			m_timeout.Elapsed += new ElapsedEventHandler(m_timeout_Elapsed);
			// Elapsed runs on a thread-pool thread, so timeout and reply can race; both sides take
			// sm_lock before touching the table.
			m_timeout.Start();
		}

		/// <summary>
		/// On timeout Dispose calls the callback with null and removes the entry, unless a reply
		/// already removed it or the entry is another wait's.
		/// </summary>
		private void m_timeout_Elapsed(object sender, ElapsedEventArgs e) {
			((IDisposable)this).Dispose();
		}

		/// <summary>
		/// The pending == this check keeps an older timer from ending a newer wait for the same
		/// node.
		/// </summary>
		protected override void Dispose(bool disposing) {
			m_timeout.Stop();
			lock(sm_lock) {
				MessageReply pending;
				if(sm_pending.TryGetValue(m_from, out pending) && pending == this) {
					if(Callback != null) {
						Callback(null);
					}
					sm_pending.Remove(m_from);
				}
			}
			m_timeout.Dispose();
		}
	}
}
