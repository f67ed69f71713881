/*
 * Reference-type wrapper around System.Guid that can be null, compares by value with ==, converts
 * implicitly to System.Guid and can be cloned. ToString returns upper case, while the IConvertible
 * and ToType string forms use the lowercase System.Guid format. The string constructor accepts the
 * dashed form, restores dashes to the 32-digit undashed form, and treats the text null, in any
 * case, as the empty GUID. Most IConvertible conversions throw NotSupportedException.
 */
using System;
using System.Runtime.InteropServices;

namespace Swaf.BGuid
{
	[Serializable]
	public class Guid : ICloneable, IConvertible, IComparable
	{
		public Guid()
		{
			g = System.Guid.NewGuid();		
		}
		
		public Guid(string strGuid)
		{
			if (strGuid != null)
			{
				// 32 hex digits are split 8-4-4-4-12, so 0123456789abcdef0123456789abcdef becomes
				// 01234567-89ab-cdef-0123-456789abcdef.
				if (strGuid.Length == 32) //if we get a guid without dashes...put them back...
				{					
					strGuid = strGuid.Substring(0, 8) + "-" +
						strGuid.Substring(8, 4) + "-" +
						strGuid.Substring(12, 4) + "-" +
						strGuid.Substring(16, 4) + "-" +
						strGuid.Substring(20);
				}
				// A null argument or the text null leaves g at System.Guid.Empty; any other
				// malformed text throws from System.Guid.
				if (String.Compare(strGuid,"null",true)!=0)
					g = new System.Guid(strGuid);
			}
		}

		public Guid(System.Guid g)
		{
			this.g = g;
		}

		public Guid(Guid g)
		{
			this.g = g.g;
		}

		/// <summary>
		/// Dispatches on the runtime type; null or any other type throws BaseException.
		/// </summary>
		public static Guid Parse(object initVal)
		{
			if (initVal is string)
				return ParseEx((string) initVal);
			if (initVal is Guid)
				return ParseEx((Guid) initVal);
			if (initVal is System.Guid)
				return ParseEx((System.Guid) initVal);
			throw new BaseException("Invalid data type passed to Guid.Parse.  Valid parse types are string, BGuid.Guid and System.Guid");
		}

		/// <summary>
		/// Copies the wrapped value into a new instance rather than returning the same object.
		/// </summary>
		private static Guid ParseEx(Guid initVal)
		{
			if (initVal != null)
				return new Guid(initVal);
			return null;
		}

		public static Guid ParseEx(System.Guid initVal)
		{
			return new Guid(initVal);
		}

		/// <summary>
		/// An empty string yields a new random GUID, not the empty one; a null string throws
		/// NullReferenceException from Equals.
		/// </summary>
		public static Guid ParseEx(string initVal)
		{
			if (initVal.Equals(string.Empty))
				return new Guid();
			return new Guid(initVal);
		}

        /// <summary>
        /// Accepts only the 36-character dashed length, while the out overload below also accepts
        /// 32 characters; malformed text of the right length gives null.
        /// </summary>
        public static Guid TryParse(string value)
        {
            if (value != null && value.Length == 36)
            {
                try
                {
                    return new Guid(value);
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        public static bool TryParse(string value, out Guid mg)
        {
            mg = null;

            if (value != null)
            {
                if (value.Length == 36 || value.Length == 32)
                {
                    try
                    {
                        mg = new Guid(value);
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return false;
        }

		/// <summary>
		/// A null wrapper throws NullReferenceException here, since its field is read.
		/// </summary>
		public static implicit operator System.Guid(Guid value)
		{
			return value.g;
		}

		/// <summary>
		/// Casting to object keeps the null checks from calling this operator recursively.
		/// </summary>
		public static bool operator ==(Guid a,Guid b)
		{
			// If both are null, return true.
			if ((object)a == null && (object)b == null) {
				return true;
			}

			// If one is null, but not both, return false.
			if ((object)a == null || (object)b == null) {
				return false;
			}

			return a.g==b.g;
		}

		public static bool operator !=(Guid a, Guid b)
		{
			// If both are null, return false.
			if ((object) a == null && (object) b == null) {
				return false;
			}

			// If one is null, but not both, return true.
			if ((object)a == null || (object)b == null) {
				return true;
			}

			return a.g!=b.g;
		}

		public override string ToString()
		{
			return g.ToString().ToUpper();
		}

		public object Clone()
		{
            return new Guid(g);
        }

		/// <summary>
		/// Hashes the wrapped value, matching Equals, so equal instances hash alike in
		/// dictionaries.
		/// </summary>
		public override int GetHashCode()
		{
			return g.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			// The as cast matches only this wrapper type, so a boxed System.Guid with the same
			// value is not equal.
			Guid mg = obj as Guid;
			if (mg == null)
				return false;
			else
				return this.g.Equals(mg.g);
		}

		public static Guid NewGuid()
		{
			return new Guid();
		}

		/// <summary>
		/// One shared instance that wraps System.Guid.Empty.
		/// </summary>
		public static Guid Empty
		{
			get
			{
				return s_empty;
			}
		}

		public ulong ToUInt64(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public sbyte ToSByte(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public double ToDouble(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public DateTime ToDateTime(IFormatProvider provider) 
		{
			throw new NotSupportedException();
		}
		
		public float ToSingle(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public bool ToBoolean(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public int ToInt32(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public ushort ToUInt16(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public short ToInt16(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		string IConvertible.ToString(IFormatProvider provider)
		{
			return g.ToString();
		}

		public byte ToByte(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public char ToChar(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public long ToInt64(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		public TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public decimal ToDecimal(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Only System.Guid and string targets are supported, and the string is lowercase, unlike
		/// ToString().
		/// </summary>
		public object ToType(Type conversionType, IFormatProvider provider)
		{
			if (conversionType == typeof(System.Guid))
				return g;
			else if (conversionType == typeof(string))
				return g.ToString();
			throw new NotSupportedException();
		}

		public uint ToUInt32(IFormatProvider provider)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns -1 for null or an unsupported type. Strings are compared with the lowercase
		/// System.Guid text, so the uppercase output of ToString() need not compare as 0.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null)
				return -1;
			if (obj.GetType() == typeof(System.Guid))
				return g.CompareTo((System.Guid) obj);
			if (obj.GetType() == typeof(Guid))
				return g.CompareTo(((Guid) obj).g);
			if (obj.GetType() == typeof(string))
				return g.ToString().CompareTo(obj.ToString());
			return -1;
		}

		/// <summary>
		/// Stays System.Guid.Empty when the string constructor gets null or the text null.
		/// </summary>
		protected System.Guid g = System.Guid.Empty;
		static Guid s_empty = new Guid(System.Guid.Empty);
	}
}
