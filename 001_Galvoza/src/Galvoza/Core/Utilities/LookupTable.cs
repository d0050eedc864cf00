using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Galvoza.Core.Utilities
{
	// We use a custom lookup table rather than using Dictionary<> directly primarily for 2 reasons:-
	// 1) To be able to make use of the synchronised() API when accessing the lookup table, to avoid
	// syncronisation issues
	// 2) Portability as embedded platforms may not support Dictionary<> for example

	internal class LookupTable : IDisposable
	{
		// Default Constructor
		public LookupTable()
		{
		}

		// Indexer Operator
		virtual public object this[object Key]
		{
			set
			{
				Entries[Key] = value;
			}
			get
			{
				// A missing key reads as null rather than throwing, so a stored null and an absent
				// key look the same to callers.
				return Entries[Key];
			}
		}

		// Add Entry into LookupTable
		virtual public void AddEntry(object Key, object objData)
		{
			Entries[Key] = objData;
		}

		// Remove Entry from LookupTable
		virtual public void RemoveEntry(object Key)
		{
			Entries[Key] = null;
			Entries.Remove(Key);
		}

		// Lock object
		public void Lock() 
		{ 
			Monitor.Enter(this); 
		} 

		// Return HashTable To Caller, returns HashTable with lock acquired
		virtual public System.Collections.Hashtable GetLockedTable()
		{
			// The monitor stays held on return. The same thread must call Unlock later, or every
			// other caller of Lock, GetLockedTable and the synchronized wrapper members blocks.
			Monitor.Enter(this);
			return Entries;
		}

		// Unlock object
		public void Unlock() 
		{ 
			Monitor.Exit(this); 
		} 

		// Clear LookupTable of contents
		virtual public void Clear()
		{
			Entries.Clear();
		}

		// Dispose. Deletes Lookup Table 
		public void Dispose()
		{
			// After Dispose, EntryCount still reports 0, but every other member that touches the
			// table throws NullReferenceException.
			Entries = null;
		}

		// Access The HashTable For Data
		virtual public System.Collections.Hashtable Table
		{
			get { return Entries; }
		}

		// Get Entry Count
		virtual public int EntryCount
		{
			get
			{
				//@ If table not created yet return 0
				if (Entries == null)
					return 0;

				return Entries.Count;
			}
		}

		// Make LookupTable Sync'd
		public static LookupTable Synchronized(LookupTable aSet)
		{
			// Check null
			if (aSet == null)
				throw new System.ArgumentNullException("Entries is NULL");

			// Create new Synchronised LookupTable
			return new SynchronizedLookupTable(aSet);
		}

		// Private Member Vars
		private System.Collections.Hashtable Entries = new System.Collections.Hashtable();

		// Internal class to provide the Synchronized LookupTable functionality
		private class SynchronizedLookupTable : LookupTable
		{
			// Provide constructor for the SynchronizedLookupTable, static helper function
			// Creates a non-synchronised Lookup table and then wraps it        
			public SynchronizedLookupTable(LookupTable aSet)
			{           
				LTable = aSet;
                // This only drops the wrapper's own Hashtable, which is never used. Every member
                // forwards to LTable, so the data stays in the wrapped table.
                Dispose();
			}       

			// Override Operators that access the LookupTable 
			override public object this[object Key]
			{
				// MethodImplOptions.Synchronized locks on this instance, the same monitor that
				// Lock and GetLockedTable take. A caller holding the table lock therefore excludes
				// these calls.
				[MethodImpl(MethodImplOptions.Synchronized)]
				set 
				{
					LTable[Key] = value;
				}

				[MethodImpl(MethodImplOptions.Synchronized)]
				get 
				{
					return LTable[Key];
				}
			}

			
			// Add Entry into LookupTable
			[MethodImpl(MethodImplOptions.Synchronized)]
			override public void AddEntry(object Key, object objData)
			{
				LTable.AddEntry(Key, objData);
			}

			// Return HashTable To Caller, with lock
			override public System.Collections.Hashtable GetLockedTable()
			{
				Monitor.Enter(this);
				// This returns the wrapped table, because the wrapper's own table was set to null
				// in the constructor.
				return LTable.Table;
			}

			// Remove Entry from LookupTable
			[MethodImpl(MethodImplOptions.Synchronized)]
			override public void RemoveEntry(object Key)
			{
				LTable.RemoveEntry(Key);
			}

			// Clear LookupTable of contents
			[MethodImpl(MethodImplOptions.Synchronized)]
			override public void Clear()
			{
				LTable.Clear();
			}

			// Get EntryCount
			override public int EntryCount
			{
				get { return LTable.EntryCount; }
			}

			// Access the wrapped HashTable
			override public System.Collections.Hashtable Table
			{
				get { return LTable.Table; }
			}

			// Private Member LookupTable
			private LookupTable LTable;

		}        
	}
}
