/*
 * Stores a growable set of boolean flags packed eight per byte, with a default value reported for
 * any index beyond the stored bytes. Bit i lives in byte i/8 at position i%8 from the low end, and
 * the bytes can be written to and read from a comma-separated list of decimal values.
 */
using System;
using System.Text;

namespace Swaf
{
	[Serializable()]
	public class BitFlags
	{
		protected bool m_default = false;
		protected byte[] m_bits = null;

		public BitFlags() 
		{ }

		public BitFlags(bool defaultVal) 
		{
			m_default = defaultVal;
		}

		public bool DefaultValue
		{
			get { return m_default; }
			set { m_default = value; }
		}

		/// <summary>
		/// Parses a list such as "5,0,128" into one byte per entry; an entry outside 0..255 or not
		/// a number is rethrown as a BaseException, while a null or empty string leaves the flags
		/// unallocated.
		/// </summary>
		public BitFlags(string arrayInfo)
		{
			if (arrayInfo != null && arrayInfo.Length > 0) 
			{
				try  
				{
					string[] vals = arrayInfo.Split(',');
					m_bits = new byte[vals.Length];
					for (int i = 0; i < vals.Length; i++) 
					{
						m_bits[i] = byte.Parse(vals[i]);
					}
				}
				catch (Exception ee) 
				{
					throw new BaseException(string.Format("Invalid BitFalgs initialization value '{0}' specified", arrayInfo), ee);
				}
			}
		}

		public string getArrayInfo()
		{
			if (m_bits == null) 
			{
				return (string.Empty);
			}

			StringBuilder info = new StringBuilder(m_bits.Length * 4);
			foreach (byte b in m_bits) 
			{
				info.Append(b.ToString()).Append(",");
			}
			
			// Drops the trailing comma, so bytes 5 and 128 give "5,128".
			return (info.ToString(0, info.Length - 1));
		}


		public bool getBit(int index)
		{
			// The decimal division tests whether the byte holding this bit exists: with two stored
			// bytes, index 15 gives 1.875 and is read, while index 16 gives 2 and returns the
			// default.
			if (m_bits == null || index/(decimal)8 >= m_bits.Length) 
			{
				return (m_default);
			}
			int arrayIndex = index/8;
			int val = index%8;
			return ((((m_bits[arrayIndex] >> val) & 1) == 0)  ? false : true);
		}


		public void Clear()
		{
			m_bits = null;
		}

		public bool AnySet
		{
			get
			{
				if (m_bits != null) 
				{
					foreach (byte b in m_bits) 
					{
						if (b != 0) 
						{
							return true;
						}
					}
				}

				// Reached when no stored byte has a bit set, so a true default makes this true
				// even after every stored bit has been cleared.
				return (m_default);
			}
		}

		public void setBit(int index, bool bit)
		{
			if (index >= 0) 
			{
				// Negative indexes are ignored. For index 10 this gives byte 1 and bit 2, so the
				// mask is 1 << 2, which is 4.
				int arrayIndex = index/8;
				int bitIndex = index%8;
				
				if (m_bits == null) 
				{
					// New bytes start at zero, so indexes newly covered read as false rather than
					// the default; with a true default, setBit(20, ...) makes getBit(5) false
					// until it is set.
					m_bits = new byte[arrayIndex + 1];
				}
				else if (m_bits.Length - 1 < arrayIndex)  
				{
					// too small ... resize
					byte[] newLoc = new byte[arrayIndex + 1];
					m_bits.CopyTo(newLoc, 0);
					m_bits = newLoc;
				}

				if (bit) 
				{
					m_bits[arrayIndex] = (byte)(m_bits[arrayIndex] | (1 << bitIndex));
				}
				else
				{
					m_bits[arrayIndex] = (byte)(m_bits[arrayIndex] & ~(1 << bitIndex));
				}

			}
		}		
	}
}
