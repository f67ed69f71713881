/*
 * Mutable pair of ints that can be reached by index or by name and is compared by value.
 */
namespace Swaf
{
	public class NumericPair
	{
		int m_num1;
		int m_num2;

		public NumericPair() : this(0,0) {}

		public NumericPair(int num1, int num2)
		{
			m_num1 = num1;
			m_num2 = num2;
		}

		public int this[int i]
		{
			get
			{ 
				if (i > 1)
					throw new BaseException("Invalid param: value out of range");
				return i == 0 ? m_num1 : m_num2;
			}
			set
			{ 
				// Only 0 and 1 are valid; anything else throws BaseException and leaves the pair
				// unchanged.
				switch(i)
				{
					case 0: m_num1 = value; break;
					case 1: m_num2 = value; break;
					default: throw new BaseException("Invalid param: value out of range");
				} 
			}
		}

		public override bool Equals(object obj)
		{
			if (!(obj is NumericPair))
				return false;

			NumericPair np = (NumericPair)obj;
			return np.m_num1 == m_num1 && np.m_num2 == m_num2;
		}

		public override int GetHashCode()
		{
			// For (2, 3) this gives 2*31+3 = 65; unchecked lets large values wrap instead of
			// throwing.
			return unchecked(m_num1 * 31 + m_num2);
		}

		public int Num1 { get{return m_num1;} set {m_num1 = value;} }
		public int Num2 { get{return m_num2;} set {m_num2 = value;} }

	}
}
