/*
 * A StringWriter that reports a chosen encoding through its Encoding property, instead of the
 * UTF-16 a plain StringWriter reports, and can encode its text with it.
 */
using System;
using System.IO;
using System.Text;

namespace Galvoza.Core.Utilities
{
    internal class StringWriterEx : StringWriter
    {
        protected readonly Encoding m_encoding;

        public StringWriterEx(Encoding encoding)
        {
            this.m_encoding = encoding;
        }
        public StringWriterEx(Encoding encoding, StringBuilder sb, IFormatProvider fmt)
            : base(sb, fmt)
        {
            this.m_encoding = encoding;
        }
        public StringWriterEx(Encoding encoding, IFormatProvider fmt)
            : base(fmt)
        {
            this.m_encoding = encoding;
        }
        public StringWriterEx(Encoding encoding, StringBuilder sb)
            : base(sb)
        {
            this.m_encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return m_encoding; }
        }

        /// <summary>
        /// Encodes everything written so far with the stored encoding, so "é" gives two bytes under
        /// UTF-8.
        /// </summary>
        public byte[] GetBytes()
        {
            return m_encoding.GetBytes(ToString());
        }
    }
}
