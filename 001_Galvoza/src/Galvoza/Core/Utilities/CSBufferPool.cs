/*
 * Keeps one lock-guarded list of T arrays for each element type, so callers can reuse arrays
 * instead of allocating new ones. Allocate returns a pooled or new array wrapped in a Buffer, and
 * disposing the Buffer passes the array back to AddToPool. Arrays that are too long, or that
 * arrive when the list is full, are dropped, and their elements are disposed if they are
 * IDisposable.
 */
using System ;
using System.Collections.Generic ;

namespace Galvoza.Core.Utilities {
    internal static class CSBufferPool<T> where T:new() {
        private static List<T[]>    Pool = new List<T[]>() ;

        /// <summary>
        /// Maximum length of queue
        /// </summary>
        public static int           MaxPoolCount = 100 ;
        public static int           MaxBufferSize = 4096 ;
        
        private static void Release(T[] buffer) {

            // Only the first element's type is tested, so the whole array is disposed item by item
            // only when that element implements IDisposable.
            if ( buffer!=null && buffer.Length>0 && buffer[0] is IDisposable ) {
                foreach (var item in buffer)
	            {
		                ((IDisposable)item).Dispose() ;
	            }
            }
        }

        internal static void AddToPool(T[] buffer) {

            // With MaxBufferSize at 4096, a 5000-element array is released here, while a
            // 4096-element array can still be pooled.
            if ( buffer.Length>MaxBufferSize ) {
                Release(buffer) ;
                return ;
            }

            lock ( Pool ) {
                if ( Pool.Count<MaxPoolCount ) {
                    Pool.Add(buffer) ;
                    return ;
                }
            }    
            Release(buffer) ;
        }


        public static Buffer Allocate(int size) {

            lock ( Pool ) {

                if ( size<=0 )
                    throw new ArgumentException("size is 0") ;

                // Look in queue for suitable buffer
                for (int i = Pool.Count - 1; i >= 0 && size < MaxBufferSize; i--) {
                    T[] buffer = Pool[i] ;

                    if ( buffer.Length >= size ) {
                        Pool.RemoveAt(i) ;
                        return new Buffer(buffer) ;
                    }
                }

                // Evicting the smallest pooled array frees a slot, so the array allocated below
                // can later be accepted by AddToPool.
                if ( Pool.Count == MaxPoolCount && size < MaxBufferSize ) {
                    // No match found, remove smallest element
                    int smallestsize = int.MaxValue ;
                    int smallestindex = -1 ;
                    for (int i = 0; i < Pool.Count; i++) {
                        if ( Pool[i].Length < smallestsize ) {
                            smallestsize = Pool[i].Length ;
                            smallestindex = i ;
                        }
                    }

                    // The dropped array's items are released as when it leaves the pool on dispose.
                    if ( smallestindex != -1 ) {
                        Release(Pool[smallestindex]) ;
                        Pool.RemoveAt(smallestindex) ;
                    }
                }
            }

            T[] newbuffer = new T[size] ;
            // For a reference T, the new element is null, so every slot is filled with new T().
            // For a value type, the boxed default is a ValueType, so the zeroed array is left as
            // it is.
            if ( !( newbuffer[0] is ValueType)) {
                for (int i = 0; i < size; i++) {
                    newbuffer[i] = new T() ;
                }
            }
            return new Buffer(newbuffer) ;
        }


        public struct Buffer :IDisposable {
            public T[] Data;

            public Buffer(T[] data) {
                Data = data;
            }

            public static implicit operator T[](Buffer buffer) {
                return buffer.Data;
            }

            public void Clear(int index, int length) {
                Array.Clear(Data, index, length);
            }


            #region IDisposable Members

            /// <summary>
            /// Clearing Data first makes a second Dispose on this same value do nothing.
            /// </summary>
            public void Dispose() {
                T[] buffer = Data ;
                Data = null ;
                if ( buffer != null ) {
                    AddToPool(buffer) ;
                }
            }

            #endregion
        }
    }
}
