/*
 * Collects characters in a 4096-character array and passes them to a TextWriter in chunks. Single
 * characters and bytes go into that array, which is flushed whenever it fills. String and
 * character-range writes flush whatever is pending and then write straight to the writer, so
 * output stays in call order. Close flushes, closes the writer and sets the array to null, so no
 * write may follow it.
 */
using System.IO;
using OracleInternal.Common;
using OracleInternal.Json.Common;
using OracleInternal.Json.Sql;
using Numerics = System.Numerics;

namespace OracleInternal.Json.Binary {
    internal sealed class WriterJsonOutput : IJsonOutput {
        private char[] m_buffer = new char[4096];
        private int m_pos;
        private TextWriter m_writer;

        internal WriterJsonOutput(TextWriter writer) {
            m_writer = writer;
        }

        public void Close() {
            Flush();
            m_writer.Close();
            m_buffer = null;
        }
        public void Flush() {
            if (m_pos > 0) {
                m_writer.Write(m_buffer, 0, m_pos);
                m_pos = 0;
            }
        }

        /// <summary>
        /// Returns the room left in the buffer. When that room is less than count, it flushes and
        /// returns the full length instead. That length can still be smaller than count: asking for
        /// 5000 returns 4096, so callers that need more must loop.
        /// </summary>
        private int EnsureCapacity(int count) {
            int avail = m_buffer.Length - m_pos;
            if (avail < count) {
                Flush();
                avail = m_buffer.Length;
            }
            return avail;
        }

        public void WriteAscii(char[] value) {
            for (int i = 0; i < value.Length; ++i) {
                // The check runs before every character, so an array of any length fits. A full
                // buffer is flushed and refilled from the start.
                if (m_pos >= m_buffer.Length) Flush();
                m_buffer[m_pos++] = value[i];
            }
        }

        public void WriteAscii(char[] value, int pos, int count) {
            for (int i = pos; i < pos + count; ++i) {
                if (m_pos >= m_buffer.Length) Flush();
                m_buffer[m_pos++] = value[i];
            }
        }

        public void WriteAscii(char value) {
            EnsureCapacity(1);
            m_buffer[m_pos++] = value;
        }

        /// <summary>
        /// Each byte is widened straight to a char with no decoding. Bytes above 127 therefore come
        /// out as the code point of the same number.
        /// </summary>
        public void WriteAscii(byte[] value, int pos, int count) {
            while (count > 0) {
                int avail = EnsureCapacity(count);
                for (int i = 0; i < avail && i < count; ++i)
                    m_buffer[m_pos++] = (char)value[pos++];
                // When the buffer had more room than needed, count goes negative and the loop
                // ends. For example, with 4090 used and count 10: avail is 6, six bytes are copied
                // and count becomes 4. The next pass flushes, avail becomes 4096, four bytes are
                // copied and count becomes -4092.
                count -= avail;
            }
        }

        public void WriteAscii(byte value) {
            EnsureCapacity(1);
            m_buffer[m_pos++] = (char)value;
        }

        public void WriteAscii(string value) {
            // Flushing first puts the buffered characters ahead of this string in the writer.
            this.Flush();
            m_writer.Write(value);
        }

        public void WriteAscii(string value, int pos, int count) {
            this.Flush();
            string s = value.Substring(pos, count);
            m_writer.Write(s);
        }

        public void Write(char c) {
            EnsureCapacity(1);
            m_buffer[m_pos++] = c;
        }

        public void Write(char[] value, int pos, int count) {
            Flush();
            m_writer.Write(value, pos, count);
        }

        public void Write(string value) {
            Flush();
            m_writer.Write(value);
        }

        public void Write(string value, int pos, int count) {
            Flush();
            m_writer.Write(value?.Substring(pos, count));
        }

        public void WriteSurrogates(char c1, char c2) {
            Write(c1);
            Write(c2);
        }

        public bool Utf8() { return false; }

        public void Utf8(byte[] array, int offset, int len) {
            // The bytes are decoded as UTF-8 into a new array before the pending buffer is flushed
            // and written.
            char[] chars = System.Text.Encoding.UTF8.GetChars(array, offset, len);
            Flush();
            m_writer.Write(chars, 0, chars.Length);
        }
    }
}
