using System;
using System.Security.Cryptography;
using System.Text;

namespace Alronia.Gui
{
	/// <summary>
	/// Makes random strings of minLength to maxLength characters taken from chars (letters and
	/// digits when null), with punctuation added when includePunctuation is set.
	/// </summary>
	public class RandomStringGenerator
	{
		protected static RandomNumberGenerator s_rng = RandomNumberGenerator.Create();
		protected int m_minLength;
		protected int m_maxLength;
		protected string m_chars;

		public RandomStringGenerator(int minLength, int maxLength, string chars, bool includePunctuation)
		{
			m_minLength = minLength;
			m_maxLength = maxLength;
			m_chars = chars == null ? "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789" : chars;
			if (includePunctuation)
				m_chars += "!#$%&*+-=?@^_~";
		}

		public string generateRandomString()
		{
			byte[] bytes = new byte[m_maxLength + 1];
			lock (s_rng)
				s_rng.GetBytes(bytes);
			int len = m_minLength + bytes[0] % (m_maxLength - m_minLength + 1);
			StringBuilder sb = new StringBuilder(len);
			for (int i = 1; i <= len; i++)
				sb.Append(m_chars[bytes[i] % m_chars.Length]);
			return sb.ToString();
		}
	}
}
