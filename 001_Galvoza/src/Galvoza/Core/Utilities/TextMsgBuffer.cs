using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Galvoza.Core.Utilities
{
    /// <summary>
    /// The TextMessageBuffer class provides the methods for operating on a 
    /// (SMASH) message buffer. This buffer is used internally by 
    /// Smash, as well as by the API user.
    /// 
    /// A TMB object can be created to be either the owner of the underlying
    /// state or built in a non-ownership mode.
    /// 
    /// The TMB provides methods for manipulating text from within the TMB while treating the TMB
    /// as a text stream.
    /// 
    /// The methods that operate on the underlying text streams take a TextMsgBufferEOL flags 
    /// parameter allowing the programmer to specify that a newline should be treated as (CR, LF or CRLF)
    /// with the LF being the default.
    /// </summary>
    class TextMsgBuffer : IDisposable
    {
        /// <summary>
        /// Only the MemoryStream constructor clears this, so disposal then leaves the caller's
        /// stream and reader open.
        /// </summary>
        private bool m_fOwner = true;
        private MemoryStream m_MemoryStream;
        private bool m_fIsDisposed = false;
        private BinaryWriter m_Writer;
        private BinaryReader m_Reader;
        private String m_strEndChars;

        /// <summary>
        /// The first form of the constructor creates an internal MemoryStream.
        /// </summary>
        public TextMsgBuffer()
        {
            // This form only writes: TextReader is null and m_strEndChars is not set.
            m_MemoryStream = new MemoryStream();
            m_Writer = new BinaryWriter(m_MemoryStream);
        }

        /// <summary>
        ///  The second form of the constructor creates a reader on
        /// a memory stream. This usually means that the stream has
        /// been fully written.
        /// </summary>
        /// <param name="memStream"></param>
        public TextMsgBuffer(MemoryStream memStream)
        {
            m_MemoryStream = memStream;
            m_Reader = new BinaryReader(m_MemoryStream);
            m_fOwner = false;
            m_strEndChars = "";
        }

        /// <summary>
        /// The third form creates a MemoryStream from an array of bytes
        /// </summary>
        /// <param name="aBytes"></param>
        public TextMsgBuffer(byte[] aBytes)
        {
            // The stream is not writable, and these byte-array forms create no writer.
            m_MemoryStream = new MemoryStream(aBytes, false);
            m_Reader = new BinaryReader(m_MemoryStream);
            m_strEndChars = "";
        }

        /// <summary>
        /// The fourth form
        /// </summary>
        /// <param name="aBytes"></param>
        /// <param name="nSize"></param>
        public TextMsgBuffer(byte[] aBytes, uint nSize)
        {
            // nSize is cast to int, so a value above Int32.MaxValue turns negative and
            // MemoryStream throws ArgumentOutOfRangeException.
            m_MemoryStream = new MemoryStream(aBytes, 0, (int)nSize, false);
            m_Reader = new BinaryReader(m_MemoryStream);
            m_strEndChars = "";
        }

        public TextMsgBuffer(byte[] aBytes, uint nOffset, uint nSize)
        {
            m_MemoryStream = new MemoryStream(aBytes, (int)nOffset, (int)nSize, false);
            m_Reader = new BinaryReader(m_MemoryStream);
            m_strEndChars = "";
        }

        /// <summary>
        /// returns the Text Stream (MemoryStream)
        /// </summary>
        public MemoryStream TextStream
        {
            get { return m_MemoryStream; }
        }

        /// <summary>
        /// returns the BinaryReader stream
        /// </summary>
        public BinaryReader TextReader
        {
            get { return m_Reader; }
        }

        /// <summary>
        /// returns the BinaryWriter stream
        /// </summary>
        public BinaryWriter TextWriter
        {
            get { return m_Writer; }
        }

        /// <summary>
        /// returns the Position in the Memory Stream
        /// </summary>
        public long Position
        {
            get { return m_MemoryStream.Position; }
        }

        /// <summary>
        /// returns an array of bytes from the TMB
        /// </summary>
        public byte[] Buffer 
        {
            get
            {
                if (m_MemoryStream != null)
                    return m_MemoryStream.ToArray();
                return null;
            }
        }

        /// <summary>
        /// SetEndChars establishes what other characters constitute and end of message
        /// condition for the data stream. The simple example is a CTCP ending with
        /// a control-u character.
        /// 
        /// This method returns the previous value.
        /// </summary>
        /// <param name="strEndChars"></param>
        /// <returns></returns>
        public String SetEndChars(String strEndChars)
        {
            String returnMe = m_strEndChars;
            m_strEndChars = strEndChars;
            return returnMe;
        }

        /// <summary>
        /// RetrieveData returns an array of chars of the remaining data in the Stream
        /// </summary>
        /// <param name="nRemaining"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public char[] RetrieveData(ref int nRemaining)
        {
            byte[] aBytes = null;

            if (m_MemoryStream != null)
            {
                // Counts the bytes from the current position, which is not moved. Length 10 at
                // position 4 gives 6 bytes, which are then decoded as UTF-8.
                nRemaining = (int)(m_MemoryStream.Length - m_MemoryStream.Position);
                aBytes = new byte[nRemaining];
                ArrayHelper.Copy(m_MemoryStream.ToArray(), m_MemoryStream.Position, 
                    aBytes, 0, nRemaining);
            }
            if (aBytes == null) return null;
            return Encoding.UTF8.GetChars(aBytes);
        }

        /// <summary>
        ///  Reset the position in the Stream
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ResetPosition()
        {
            if (m_MemoryStream != null) m_MemoryStream.Position = 0;
        }

        /// <summary>
        /// Synchronized locks on this instance, and the nested calls below re-enter the same
        /// monitor.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool WriteChar(char ch, TMBEOL Eol)
        {
            if (Eol != TMBEOL.NONE)
            {
                // In any EOL mode other than NONE, an input CR is dropped. In CRLF mode every LF
                // is written as CR LF, so "a\r\nb" stays "a\r\nb", and in other modes it becomes
                // "a\nb".
                if ((ch == '\n') && (Eol == TMBEOL.CRLF))
                {
                    // The nested call passes NONE so that the inserted CR is not itself dropped.
                    if (!WriteChar('\r', TMBEOL.NONE)) return false;
                }
                else if (ch == '\r')
                {
                    return true;
                }
            }
            m_Writer.Write(ch);
            return (true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool WriteString(String strText, TMBEOL Eol)
        {
            if (strText == null) return(false);
            for (int i=0; i < strText.Length; i++)
            {
                if (!WriteChar(strText[i], Eol)) return(false);
            }
            // A newline is appended only when the text holds no LF anywhere, so "a\nb" gets none
            // even though it does not end in one.
            if (strText.IndexOf('\n') < 0 && Eol > 0) // No Terminating LF found
            {
                if (!WriteChar('\n',Eol)) return (false);
            }
            return (true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool WriteText(String strData, TMBEOL Eol)
        {
            // Unlike WriteString, this does not check for null, so a null strData throws
            // NullReferenceException.
            for (int i = 0; i < strData.Length; i++)
            {
                if (!WriteChar(strData[i], Eol)) return (false);
            }
            if (strData.IndexOf('\n') < 0 && Eol > 0) // No Terminating LF found
            {
                if (!WriteChar('\n', Eol)) return (false);
            }
            return (true);
        }

        /// <summary>
        /// ReadChar this method returns true and the char to read, or false 
        /// if the end of the stream has been reached.
        /// 
        /// If the fCrlf flag is true, carriage returns are skipped.
        /// </summary>
        /// <param name="Read"></param>
        /// <param name="fCrlf"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ReadChar(ref char Read, bool fCrlf)
        {
            do
            {
                if (m_MemoryStream.Position >= m_MemoryStream.Length)
                    return (false);
                // BinaryReader decodes UTF-8 here, so one character may consume several bytes.
                Read = m_Reader.ReadChar();
            }
            while (fCrlf && (Read == '\r'));
            return (true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ReadText(ref String strBuffer, int nCount, ref int Read, bool fCrlf)
        {
            char ch = '\0';
            String strRead = null;

            // The fCrlf signifies that we should return the data w/o having the CRs on it.

            if (fCrlf)
            {
                // nCount counts the characters kept, so skipped CRs do not use it up. strBuffer is
                // null when nothing was read.
                for (Read = 0; Read < nCount; Read++)
                {
                    if (!ReadChar(ref ch, fCrlf)) break;
                    strRead += ch;
                }
                strBuffer = strRead;
                return (Read > 0);
            }

            // Otherwise just return as is.
            Read = (int)Math.Min(nCount, m_MemoryStream.Length - m_MemoryStream.Position);
            // Read is bounded by the remaining bytes, but ReadChars counts characters, so the two
            // agree only for single-byte text.
            char[] aChars = m_Reader.ReadChars(Read);
            strBuffer = new String(aChars);
            return (Read > 0);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AdvanceLine()
        {
            while (m_MemoryStream.Position < m_MemoryStream.Length)
            {
                if (m_Reader.ReadChar() == '\n') break;
            }
            // Returns true only when data remains after the LF that was consumed.
            return (m_MemoryStream.Position < m_MemoryStream.Length);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AdvanceTo(char chFind, int nOffset)
        {
            return AdvanceTo(chFind.ToString(), nOffset);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AdvanceToBytes(byte[] abFind, int nOffset)
        {
            int c = 0;
            long pos = m_MemoryStream.Position;

            while (m_MemoryStream.Position < m_MemoryStream.Length)
            {
                byte next = m_Reader.ReadByte();
                if (next == abFind[c])
                {
                    c++;
                    if (c == abFind.Length) break;
                }
                else
                {
                    // The search starts again one byte after the partial match began, so the
                    // mismatching byte is tried as a new start too.
                    m_MemoryStream.Position -= c;
                    c = 0;
                }
            }
            // A match that ends on the last byte leaves Position equal to Length, so it counts as
            // not found.
            if (m_MemoryStream.Position != m_MemoryStream.Length)
            {
                try
                {
                    pos = m_MemoryStream.Position + nOffset;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return (false);
                }
                // On a match, the position ends just past it plus nOffset. Otherwise the starting
                // position is restored.
                m_MemoryStream.Position = pos;
                return (true);
            }
            m_MemoryStream.Position = pos;
            return (false);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool AdvanceTo(String strFind, int nOffset)
        {
            long pos = m_MemoryStream.Position;

            while (m_MemoryStream.Position < m_MemoryStream.Length)
            {
                char ch = m_Reader.ReadChar();
                // Stops at any single character of strFind, not at the whole string.
                if (IsDelimiter(ch, strFind)) break;
            }
            if (m_MemoryStream.Position != m_MemoryStream.Length)
            {
                try
                {
                    pos = m_MemoryStream.Position + nOffset;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return (false);
                }
                // Same rule as AdvanceToBytes: when found, the position is past the character plus
                // nOffset; when not found, the start is restored.
                m_MemoryStream.Position = pos;
                return (true);
            }
            m_MemoryStream.Position = pos;
            return (false);
        }

        public bool IsEndOfLine(char ch)
        {
            return (ch == '\r' || ch == '\n');
        }

        public bool IsEndChar(char ch)
        {
            // CR and LF always end a message, in addition to the characters set by SetEndChars.
            return ((m_strEndChars.IndexOf(ch) >= 0) 
                        || IsEndOfLine(ch));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SkipWhitespace()
        {
            while (m_MemoryStream.Position < m_MemoryStream.Length)
            {
                if (IsEndChar((char)m_Reader.PeekChar())) break;
                // Only spaces are skipped. Tabs and end characters stop the scan.
                if (m_Reader.PeekChar() != ' ') break;
                m_MemoryStream.Position++;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ReadToken(String Delimiters, ref String strBuffer, TMBFLAGS Flags)
        {
            int nCount;
            char[] chars;

            if ((Flags & TMBFLAGS.IGNOREWS) != 0)
            {
                SkipWhitespace();
            }

            Int64 pos = m_MemoryStream.Position;
            // FindTokenSize throws ArgumentException when called at the end of the buffer.
            nCount = (int)FindTokenSize(Delimiters, Flags);
            // At an end character no token is read, and strBuffer keeps its previous value. The
            // call still moves past any delimiters.
            if (nCount == 0)
            {
                AdvancePastToken(Delimiters, nCount, Flags);
                return;
            }
            // The size is counted in bytes but read back as that many characters, so the two agree
            // only for single-byte text.
            chars = m_Reader.ReadChars(nCount);
            strBuffer = new String(chars);
            // ReadChars advanced the stream, so the position is restored. With PEEKONLY it stays
            // at the start of the token.
            m_MemoryStream.Position = pos;
            if ((Flags & TMBFLAGS.PEEKONLY) == 0)
            {
                AdvancePastToken(Delimiters, nCount, Flags);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AdvancePastToken(String strDelims, int nTokenSize, TMBFLAGS Flags)
        {
            // Each loop turn steps over one delimiter. With IGNOREEMPTY, runs of delimiters
            // collapse, so for "a,,b" with "," the position lands on "b".
            m_MemoryStream.Position += nTokenSize;
            // Spaces after the token stand before its delimiter, so they are passed first.
            if ((Flags & TMBFLAGS.IGNOREWS) != 0)
            {
                SkipWhitespace();
            }
            do
            {
                if (m_MemoryStream.Position >= m_MemoryStream.Length
                    || IsEndChar((char)m_Reader.PeekChar()))
                {
                    // At the end of a line or message, trailing delimiters are still consumed, and
                    // CR counts as LF through IsDelimiter.
                    while (m_MemoryStream.Position < m_MemoryStream.Length)
                    {
                        if (!IsDelimiter((char)m_Reader.PeekChar(), strDelims)) break;
                        m_MemoryStream.Position++;
                    }
                    return;
                }
                m_MemoryStream.Position++;
                if ((Flags & TMBFLAGS.IGNOREWS) != 0)
                {
                    SkipWhitespace();
                }
            }
            while (((Flags & TMBFLAGS.IGNOREEMPTY) != 0)
                    && (IsDelimiter((char)m_Reader.PeekChar(), strDelims)));
        }

        public bool IsDelimiter(char ch, String strDelimiters)
        {
            // CR is checked as LF, so a delimiter set that contains LF also splits on CR.
            char cCheck = ch == '\r' ? '\n' : ch;
            return (strDelimiters.IndexOf(cCheck, 0) >= 0);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public UInt32 FindTokenSize(String Delimiters, TMBFLAGS Flags)
        {
            UInt32 nSize = 0;
            UInt32 nStartPos = (UInt32)m_MemoryStream.Position;

            if (m_MemoryStream.Position >= m_MemoryStream.Length)
                throw new System.ArgumentException("At the end of the buffer", "FindTokenSize");

            // At an end character the size is 0 and the position does not move.
            if (IsEndChar((char)m_Reader.PeekChar()))
            {
                return 0;
            }

            while (m_MemoryStream.Position != m_MemoryStream.Length)
            {
                if (((char)m_Reader.PeekChar()).ToString() == "")
                    throw new System.ArgumentException("Illegal character found", "FindTokenSize");
                if (IsDelimiter((char)m_Reader.PeekChar(), Delimiters)) break;
                if (IsEndChar((char)m_Reader.PeekChar())) break;
                m_MemoryStream.Position++;
            }
            if ((Flags & TMBFLAGS.IGNOREWS) != 0)
            {
                // Count whitespace.
                while (m_MemoryStream.Position > nStartPos)
                {
                    // Steps back over trailing whitespace so the size excludes it: for "ab  ," the
                    // size is 2. It never steps back before the token's start.
                    m_MemoryStream.Position--;
                    if (!Char.IsWhiteSpace((char)m_Reader.PeekChar()))
                    {
                        m_MemoryStream.Position++;
                        break;
                    }
                }
            }

            nSize = (UInt32)(m_MemoryStream.Position - nStartPos);
            // The position is always restored, because this method only measures.
            m_MemoryStream.Position = nStartPos;
            return (nSize);
        }


        public void Dispose()
        {
            InternalDispose(true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void InternalDispose(bool fDisposing)
        {
            // Calls after the first do nothing.
            if (!m_fIsDisposed)
            {
                if (fDisposing)
                {
                    if (m_Writer != null)
                    {
                        // The writer exists only in the owning constructor, and under .NET 4.0
                        // closing it also closes the stream.
                        m_Writer.Close(); m_Writer = null;
                    }

                    if (m_Reader != null && m_fOwner)
                    {
                        m_Reader.Close(); m_Reader = null;
                    }
                    if (m_MemoryStream != null && m_fOwner)
                    {
                        m_MemoryStream.Close(); m_MemoryStream = null;
                    }
                }
                m_fIsDisposed = true;
            }
        }
    }
}
