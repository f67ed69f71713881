using System.IO;
using System.Web;
using Swaf;

namespace Alronia
{
	/// <summary>
	/// Binary content of a media or file-system file, with its mime type and name. The type
	/// given may be a file extension (".jpg", "png") or a mime type already.
	/// </summary>
	public class MediaStream : Binary
	{
		protected string m_mimeType;
		protected string m_name;

		public MediaStream(string type, Stream data, string name)
			: base(data, false)
		{
			m_mimeType = calcMimeType(type);
			m_name = name;
		}

		public MediaStream(string type, byte[] data, string name)
			: base(data)
		{
			m_mimeType = calcMimeType(type);
			m_name = name;
		}

		public string MimeType { get { return m_mimeType; } }

		public string Name { get { return m_name; } }

		public static string calcMimeType(string type)
		{
			if (type == null || type.IndexOf('/') != -1)
				return type;
			return MimeMapping.GetMimeMapping("file." + type.TrimStart('.'));
		}
	}
}
