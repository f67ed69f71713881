using System;

namespace Swaf
{
	/// <summary> A specialized way to work with streams of strings, adds basic support for reading from or writing to a stream of strings with ":" as a format letter after int) </summary>
	public class StringStream
	{
		char[] m_buffer;
		int m_readPos, m_writePos;
		/// <summary>
		/// Shared by the parameterless and string constructors as a minimum capacity.
		/// </summary>
		static private int m_defaultStartBufferSize = 1024;

		/// <summary>
		/// Default constructor; buffer size set to 1024 characters
		/// </summary>
		public StringStream() : this(m_defaultStartBufferSize) {}

		/// <summary>
		/// Centralized Constructor provides as a constructor parameter the initial size of the buffer stream
		/// </summary>
		/// <param name="startBuffSize">initial size of the underlying buffer stream</param>
		public StringStream(int startBuffSize)
		{
			m_readPos = m_writePos = 0;
			m_buffer = new char[startBuffSize];
		}

		/// <summary>Constructor that initializes the buffer with the given string</summary>
		/// <param name="initBuffer"> the string to initialize the buffer with</param>
		public StringStream(string initBuffer)
		{
			// The buffer is at least 1024 chars or the string length, whichever is larger.
			int bufferSize = initBuffer.Length;

			if (bufferSize < m_defaultStartBufferSize)
				bufferSize = m_defaultStartBufferSize;

			m_buffer = new char[bufferSize];
			initBuffer.CopyTo(0, m_buffer, 0, initBuffer.Length);
			// All of the initial string counts as written, so it can be read back at once.
			m_writePos = initBuffer.Length;
			m_readPos = 0;
		}

		/// <summary>returns the next int read from the stream</summary>
		public int readInt()
		{
			int index;
			// The ':' test comes before the bound check, so reading at the end of a full buffer
			// indexes past it.
			for (index = m_readPos; m_buffer[index] != ':' && index < m_writePos; ++index);

			if (m_buffer[index] == ':')
			{
				// The text before ':' must parse as an int or int.Parse throws, and the read
				// position is not moved.
				int returnValue = int.Parse(new string(m_buffer, m_readPos, index - m_readPos));
				// Skips past the ':' so the next read starts at the following value.
				m_readPos = index + 1;
				return returnValue;
			}

			// m_buffer for formating info not found
			else
				throw new StreamReadException("Cannot find formating char for reading an int");

		}

		/// <summary>writes an int to the stream </summary>
		public void writeInt(int num)
		{
			string tempInt = num.ToString();

			// Any write that would not fit throws, since expandBuffer does not grow the buffer;
			// the +1 is for the ':'.
			if (m_writePos + tempInt.Length + 1 > m_buffer.Length)
				expandBuffer();

			tempInt.CopyTo(0, m_buffer, m_writePos, tempInt.Length);
			m_writePos = m_writePos + tempInt.Length + 1;
			// Each number is written as its digits followed by ':', e.g. 42 becomes "42:".
			m_buffer[m_writePos -1] = ':';
		} 

		/// <summary>returns the next long read from the stream</summary>
		public long readLong()
		{
			int index;
			// Same scan as readInt, ending at the ':' after the digits.
			for (index = m_readPos; m_buffer[index] != ':' && index < m_writePos; ++index);

			if (m_buffer[index] == ':')
			{
				long returnValue = long.Parse(new string(m_buffer, m_readPos, index - m_readPos));
				m_readPos = index + 1;
				return returnValue;
			}
				// m_buffer for formating info not found
			else
				throw new StreamReadException("Cannot find formating char for reading an int");
		}

		/// <summary>writes a long to the stream </summary>
		public void writeLong(long num)
		{
			string tempLong = num.ToString();

			if (m_writePos + tempLong.Length + 1 > m_buffer.Length)
				expandBuffer();

			tempLong.CopyTo(0, m_buffer, m_writePos, tempLong.Length);
			m_writePos = m_writePos + tempLong.Length + 1;
			m_buffer[m_writePos -1] = ':';
		}
		/// <summary>returns the next string read from the stream</summary>
		public string readString()
		{
			// Strings are stored as length, ':', then the raw chars, e.g. "abc" as "3:abc".
			int strLength = readInt();

			// this should never happen - indicates write problem with string
			if (m_readPos + strLength >= m_writePos)
				strLength = m_writePos - m_readPos;
			
			// The length is clipped to what was written, so a short stream returns fewer chars
			// rather than throwing.
			string rtnString = new string(m_buffer, m_readPos, strLength);
			m_readPos += strLength;
			return rtnString;
		}

		/// <summary>writes a string out to the stream</summary>
		/// <param name="str"></param>
		public void writeString(string str)
		{
			int strLength = str.Length;
			// The length prefix is written first; if the body then fails to fit, the prefix stays
			// in the buffer.
			writeInt(strLength);

			if (m_writePos + strLength > m_buffer.Length)
				expandBuffer();

			str.CopyTo(0, m_buffer, m_writePos, strLength);
			m_writePos = m_writePos + strLength;
		}

		/// <summary>Returns the complete stream buffer as a string</summary>
		public override string ToString()
		{
			// Only the written part is returned, not the unused capacity.
			return new string(m_buffer, 0, m_writePos);
		}

		/// <summary>Indicates whether all the string has been read or not</summary>
		public bool eof { get { return m_readPos == m_writePos; } }

		/// <summary> Signals that the underlying buffer has no room left for the write. </summary>
		private void expandBuffer()
		{
			// Signals that the buffer is full; the buffer never grows.
			throw new StreamWriteException("Beyond capacity of buffer");
		}
	}
}
