using System;
using System.Globalization;
using System.Text;
using System.Collections;

namespace Swaf
{
	/// <summary>
	/// CompositeComparable is meant for comparing of objects where they are composed of multiple
	/// comparables.  For example two words can be compared to one another and not just letter by
	/// letter. Classes that derive from CompositeComparable are responsible for maintaining the
	/// set of comparable objects to be used in comparison.  Strings are always valid comparables
	/// for any composite comparison.
	/// 
	/// HasConflictingEncoding:
	/// If true the object composite comparable has been marked as
	/// conflicting, in that standard C# comparison does not return correct sorted object results.
	/// If this is the case then we need to use the machines local culture settings to help in
	/// the comparison.
	/// </summary>
	[Serializable]
	public class CompositeComparable : IComparable
	{
		public CompositeComparable() {}
		public CompositeComparable(bool hasConflictingEncoding) {HasConflictingEncoding = hasConflictingEncoding;}
		public CompositeComparable(bool hasConflictingEncoding, bool toStringComparable) {HasConflictingEncoding = hasConflictingEncoding; m_toStringComparable = toStringComparable;}

		protected	bool						m_hasConflictingEncoding;
		protected	bool						m_toStringComparable;
		protected	ArrayList					m_comparables = new ArrayList();
		public		bool						HasConflictingEncoding 
		{
			get{return m_hasConflictingEncoding;} 
			set{m_hasConflictingEncoding = value;}
		}
		
		public int CompareTo(object obj)
		{
			// A plain string is compared with the concatenated text of the parts, for example
			// parts "ab" and 12 compare as "ab12".
			if (obj is string)
				return ToString().CompareTo(obj);
			CompositeComparable compObj = obj as CompositeComparable;
			if (compObj == null)
				throw new BaseException(String.Format("Invalid compare argument {0}, must be of type CompositeComparable", obj));

			int result = 0;
			
			// When set, comparison uses only the concatenated text, so parts ("1","23") and
			// ("12","3") compare equal.
			if (m_toStringComparable)
			{
				string thisString = ToString();
				string thatString = compObj.ToString();
				result = thisString.CompareTo(thatString);
				return result;
			}
				
			// The loop runs over the shorter part list; when all shared parts tie, the composite
			// with fewer parts sorts first.
			int count = Math.Min(m_comparables.Count, compObj.m_comparables.Count);
			for (int i = 0; i < count; i++)
			{
				IComparable thatComparable = compObj.m_comparables[i] as IComparable;
				IComparable thisEntry = m_comparables[i] as IComparable;
				// Null parts sort before non-null ones, and two nulls tie and move on to the next
				// part.
				if (thatComparable == null && thisEntry == null)
					result = 0;
				else if (thatComparable == null)
				{
					result = 1;
					break;
				}
				else if (thisEntry == null)
				{
					result = -1;
					break;
				}
				else
				{
					// Culture-aware comparison applies only when both parts are strings; other
					// types use their own CompareTo, which may throw if the types differ.
					if (HasConflictingEncoding && thisEntry is string && thatComparable is string)
						result = CultureInfo.CurrentCulture.CompareInfo.Compare(thisEntry as string, thatComparable as string, CompareOptions.StringSort);
					else
						result = thisEntry.CompareTo(thatComparable);

					if (result != 0)
						break;
				}
			}

			if (result == 0)
				result = m_comparables.Count.CompareTo(compObj.m_comparables.Count);

			return result;
		}
		
		public void Add(object comparable)
		{
			// Null is allowed as a part and sorts lowest in CompareTo.
			if (comparable == null || comparable is IComparable)
				m_comparables.Add(comparable);
			else
				throw new BaseException(String.Format("Invalid type to include in Composite Comparable, null be an IComparable.  Type passed was: {0}", comparable.GetType().Name));
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			// Any argument other than null, a CompositeComparable or a string throws instead of
			// returning false.
			if (!(obj is CompositeComparable) && !(obj is string))
				throw new BaseException(String.Format("Invalid object type for comparison, type must be CompositComparable, type passed was {0}", (obj != null) ? obj.GetType().Name : String.Empty));
			if (obj is CompositeComparable)
				return (CompareTo(obj) == 0);
			else	//must be string, if not exception was thrown above
				return (ToString().CompareTo(obj) == 0);
		}

		/// <summary>
		/// The hash is based on the concatenated text of the parts, so instances with equal parts
		/// hash alike in a Hashtable.
		/// </summary>
		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		public override string ToString()
		{
			// The capacity is only a hint of one character per part.
			StringBuilder result = new StringBuilder(m_comparables.Count);
			for (int i = 0; i < m_comparables.Count; i++)
			{
				object val = m_comparables[i];
				result.Append(val != null ? val.ToString() : String.Empty);
			}
			return result.ToString();
		}
	}
}
