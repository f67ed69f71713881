using System;
using System.IO;

namespace Swaf
{
	/// <summary>
	/// Binary field data (file contents, images, serialized objects) held as a stream.
	/// With copyStream the source stream is read to its end into memory, for sources that
	/// close after the call (web responses); otherwise the stream itself is kept.
	/// </summary>
	[Serializable]
	public class Binary : IDisposable
	{
		protected Stream m_data;

		public Binary()
			: this(new MemoryStream(), false)
		{
		}

		public Binary(byte[] data)
			: this(new MemoryStream(data), false)
		{
		}

		public Binary(Stream data, bool copyStream)
		{
			if (copyStream)
			{
				MemoryStream ms = new MemoryStream();
				data.CopyTo(ms);
				ms.Seek(0, SeekOrigin.Begin);
				data = ms;
			}
			m_data = data;
		}

		public Stream DataStream
		{
			get { return m_data; }
		}

		/// <summary>
		/// The whole contents, whatever the stream's position.
		/// </summary>
		public byte[] Bytes
		{
			get
			{
				if (m_data is MemoryStream)
					return ((MemoryStream)m_data).ToArray();
				MemoryStream ms = new MemoryStream();
				if (m_data.CanSeek)
					m_data.Seek(0, SeekOrigin.Begin);
				m_data.CopyTo(ms);
				return ms.ToArray();
			}
		}

		public void Dispose()
		{
			m_data.Dispose();
		}
	}
}
