using System;
using System.Security.Cryptography;
using System.Text;

namespace Galvoza.Core.Utilities {

    /// <summary>
    /// Used to computer the hash for a block of user data
    /// </summary>
    internal sealed class DataHasher : BaseDisposable {

        // Hashing algorithms on offer
        public const string SHA1            = "SHA" ;
        public const string MD5             = "MD5" ;
        public const string SHA256          = "SHA256" ;
        public const string SHA512          = "SHA512" ;


        /// <summary>
        /// Compare two hashes
        /// </summary>
        /// <param name="hash1"></param>
        /// <param name="hash2"></param>
        /// <returns></returns>
        public static bool Compare(byte[] hash1, byte[] hash2) {
            // The same reference, including both null, counts as equal.
            if (hash1 == hash2)
                return true ;

            if (hash1 == null || hash2 == null)
                return false ;

            if ( hash1.Length != hash2.Length )
                return false ;

            // Every byte is visited even after a mismatch, so run time depends only on length. For
            // example, {1,2} against {1,3} sums 0 + (2^3) = 1, so the result is false.
            int ndifference = 0 ;

            for (int i = 0; i <hash1.Length ; i++)
	        {
                ndifference += hash1[i] ^ hash2[i] ;
            }

            return ndifference == 0 ;
        }


        /// <summary>
        /// Compare 2 buffers for equality
        /// </summary>
        /// <param name="hash1"></param>
        /// <param name="nOffset1"></param>
        /// <param name="hash2"></param>
        /// <param name="nOffset2"></param>
        /// <param name="nWMLen"></param>
        /// <returns></returns>
        public static bool Compare(byte[] hash1, int nOffset1, byte[] hash2, int nOffset2, int nWMLen) {

            // There is no length check here. An nWMLen of zero or less returns true, and ranges
            // past either array throw IndexOutOfRangeException.
            if (hash1 == hash2)
                return true ;

            if (hash1 == null || hash2 == null)
                return false ;

            int ndifference = 0 ;

            for (int i = 0; i <nWMLen ; i++)
	        {
                ndifference += hash1[nOffset1+i] ^ hash2[nOffset2+i] ;
            }

            return ndifference == 0 ;
        }


        public static bool IsSupported(string hashtype) {
            // Matching is case-sensitive, and the HMAC of the same name, HMACSHA1 for SHA, is used.
            switch (hashtype) {
                case SHA256 :
                case SHA512 :
                case SHA1 :
                case MD5 :
                    return true ;

                default :
                    return false ;
            }
        }

        private HashAlgorithm   m_hash = null ;

        // Takes an array of bytes and produces and array of hash bytes for the purposes of authentication
        public DataHasher(string hashtype, string password) {

            if ( !IsSupported(hashtype) )
                throw new ArgumentException("Invalid hashtype") ;
            
            // The UTF-8 password bytes key an HMAC of the chosen hash, so the digest covers all
            // AddData input and cannot be extended without the password. A null password throws.
            m_hash = HMAC.Create(hashtype == SHA1 ? "HMACSHA1" : "HMAC" + hashtype) ;
            ((HMAC)m_hash).Key = System.Text.Encoding.UTF8.GetBytes(password) ;
            m_hash.Initialize() ;
        }


        #region BaseDispose Overrides
        protected override void Dispose( bool isDisposing ) {
			if ( isDisposing )
			{
                m_hash.Clear() ;		    
                m_hash = null ;
            }
        }
        #endregion

        // Add data to the hash function
        public void AddData(byte[] input, int offset, int length) {

            CheckDisposed() ;

            m_hash.TransformBlock(input, offset, length,input, offset) ;
        }

        public byte[] Complete() {

            CheckDisposed() ;

            try {
                byte[] final = new byte[0] ;

                // The empty final block only finishes the digest; no data is added.
                m_hash.TransformFinalBlock(final, 0, 0) ;

                return m_hash.Hash ;	 

            }
            finally {
	            // The hasher is disposed after one digest, so each instance yields exactly one
	            // hash.
	            BaseDispose() ;
	        }
        }
    }
}
