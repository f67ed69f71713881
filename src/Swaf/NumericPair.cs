/*
 * Mutable pair of ints that can be read or written by name or by index 0 and 1, with value
 * equality and a hash built from both numbers.
 */
using System.Runtime;

namespace Swaf {
  /// <summary>
  /// A pair of ints
  /// </summary>
  public class NumericPair {
    // Construction
    public NumericPair() : this(0, 0) {}
    public NumericPair(int num1, int num2) {
      m_num1 = num1;
      m_num2 = num2;
    }

    /// <summary>
    /// Accesses the 2 Nums by index
    /// </summary>
    /// 
    /// <param name="i">The number of the Num: 0 or 1</param>
    public int this[int i] {
      get { 
        if (i > 1) 
          throw new BaseException("Invalid param: value out of range"); 
        return (i == 0) ? m_num1 : m_num2; 
      }
      set { 
        switch (i) {
          case 0:
            m_num1 = value;
            break;
          case 1:
            m_num2 = value;
            break;
          default:
            // The setter accepts only indexes 0 and 1; any other index throws.
            throw new BaseException("Invalid param: value out of range"); 
        } 
      } 
    }

    public override bool Equals(object obj) {
      if (!(obj is NumericPair))
        return false;
      NumericPair pair = (NumericPair) obj;
      // Two pairs are equal when both numbers match, whatever instance holds them.
      return (pair.m_num1 == m_num1 && pair.m_num2 == m_num2);
    }

    public override int GetHashCode() {
      // For (2, 3) this gives 2 * 31 + 3 = 65; unchecked lets large values wrap instead of
      // throwing, and equal pairs always hash alike.
      return unchecked(m_num1 * 31 + m_num2);
    }

    public int Num1 {
      get { return m_num1; }
      set { m_num1 = value; }
    }

    public int Num2 {
      get { return m_num2; }
      set { m_num2 = value; }
    }

    private int m_num1;
    private int m_num2;
  }

}
