/*
 * Rectangle stored as two NumericPair objects, a position (x, y) and a size (w, h), with value
 * equality and an inclusive point test.
 */
using System;

namespace Swaf
{
	public class Rect
	{
		private NumericPair m_pos;
		private NumericPair m_size;

		public Rect() : this(0,0, 0, 0) {}

		public Rect(int x, int y, int w, int h)
		{
			m_pos = new NumericPair(x, y);
			m_size = new NumericPair(w,h);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is Rect))
				return false;

			Rect other = (Rect)obj;
			// Compares both pairs by value with NumericPair.Equals, so two separately built
			// rectangles with the same numbers are equal.
			return m_pos.Equals(other.m_pos) && m_size.Equals(other.m_size);
		}

		public NumericPair this[int i]
		{
			get
			{ 
				if (i > 1)
					throw new Exception("Invalid param: value out of range");

				// Returns the stored pair itself, so changing the result changes this rectangle.
				return i == 0 ? m_pos : m_size;
			}
			set
			{ 
				switch(i)
				{
					case 0: m_pos = value; break;
					case 1: m_size = value; break;
					default: throw new Exception("Invalid param: value out of range");
				} 
			}
		}

		public NumericPair Position
		{
			get { return m_pos;}
			set { m_pos = value; }
		}

		public NumericPair Size
		{
			get { return m_size;}
			set { m_size = value; }
		}
			
		/// <summary>
		/// True if the given point lies within this rectangle, edges included
		/// </summary>
		/// <param name="point"></param>
		/// <returns></returns>
		public bool contains(NumericPair point)
		{
			// Bounds include both edges: with position (10, 20) and size (5, 5), the point (15,
			// 25) is inside and (16, 25) is not.
			return 
				m_pos.Num1 <= point.Num1 &&
				m_pos.Num2 <= point.Num2 &&
				m_pos.Num1 + m_size.Num1 >= point.Num1 &&
				m_pos.Num2 + m_size.Num2 >= point.Num2;
		}
	}
}
