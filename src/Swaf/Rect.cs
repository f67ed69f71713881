using System;

//
// Defines rectangles or areas of interest
namespace Swaf {
  /// <summary>
  /// A rectangle composed of 2 NumericPair
  /// </summary>
  public class Rect {
    // Construction
    public Rect() : this(0, 0, 0, 0) {}
    public Rect(int x, int y, int w, int h) {
      // Position and size are separate pair objects. Position, Size and the indexer hand out these
      // same objects, so changing a returned pair changes this rectangle.
      m_pos = new NumericPair(x, y);
      m_size = new NumericPair(w, h);
    }

    public override bool Equals(object obj) {
      if (!(obj is Rect))
        return false;
      Rect rect = (Rect) obj;
      // Equality compares position and size by value through NumericPair.Equals, not by reference.
      return (m_pos.Equals(rect.m_pos) && m_size.Equals(rect.m_size));
    }

    /// <summary>
    /// Accesses the 2 NumericPairs by index
    /// </summary>
    /// 
    /// <param name="i">The number of the NumericPair: 0 or 1</param>
    public NumericPair this[int i] {
      get { 
        if (i > 1) 
          throw new Exception("Invalid param: value out of range"); 
        return (i == 0) ? m_pos : m_size; 
      }
      // Index 0 replaces the position and 1 replaces the size. Anything else throws.
      set { 
        switch (i) {
          case 0:
            m_pos = value;
            break;
          case 1:
            m_size = value;
            break;
          default:
            throw new Exception("Invalid param: value out of range"); 
        } 
      } 
    }

    public NumericPair Position {
      get { return m_pos; }
      set { m_pos = value; }
    }

    public NumericPair Size {
      get { return m_size; }
      set { m_size = value; }
    }

    /// <summary>
    /// Determine if rectangle contains point
    /// </summary>
    /// 
    /// <param name="point">
    /// <seealso cref="NumericPair" />
    /// </param>
    /// 
    /// <returns>True if NumericPair is contained by the rectangle</returns>
    public bool contains(NumericPair point) {
      // All edges are inclusive. For example, rect (10,20,5,5) contains (10,20) and (15,25) but
      // not (16,25).
      return (m_pos.Num1 <= point.Num1 && 
        m_pos.Num2 <= point.Num2 &&
        (m_pos.Num1 + m_size.Num1) >= point.Num1 &&
        (m_pos.Num2 + m_size.Num2) >= point.Num2);
    }

    private NumericPair m_pos;  
    private NumericPair m_size;
  }
}
