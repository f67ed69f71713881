using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Swaf
{
	/// <summary>
	/// Allow combining multiple sort information into a single object, including comparison of multiple values.
	/// 
	/// In addition, the HasConflictingEncoding value allows specifying that this object is part of a composite and
	/// should have string values compared with the current culture using string sort.
	/// </summary>
	[Serializable]
  public class CompositeComparable : IComparable
  {
    public CompositeComparable()
    {
    }

		/// <summary>
		/// Constructor used to establish the HasConflictingEncoding bool.
		/// </summary>
		/// <param name="hasConflictingEncoding"></param>
		public CompositeComparable( bool hasConflictingEncoding )
		{
			m_hasConflictingEncoding = hasConflictingEncoding;
		}

		/// <summary>
		/// Constructor used to set the HasConflictingEncoding bool and the ToStringComparable bool.
		/// </summary>
		/// <param name="hasConflictingEncoding"></param>
		/// <param name="toStringComparable"></param>
		public CompositeComparable( bool hasConflictingEncoding, bool toStringComparable )
		{
			m_hasConflictingEncoding = hasConflictingEncoding;
			m_toStringComparable = toStringComparable;
		}

		protected bool m_hasConflictingEncoding = false;
		protected ArrayList m_comparables = new ArrayList();
		protected bool m_toStringComparable = false;

		/// <summary>
		/// Mark this object's composite as having conflicting encodings, which will affect
		/// comparison.  
		/// </summary>
		public bool HasConflictingEncoding
		{
			get
			{
				return m_hasConflictingEncoding;
			}
			set
			{
				m_hasConflictingEncoding = value;
			}
		}

		/// <summary>
		/// External implementation, calls based on the composite objects held.  
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo( object obj )
		{
			if ( obj is string )
			{
				return ToString().CompareTo( obj );
			}

			CompositeComparable cc = obj as CompositeComparable;
			if ( cc == null )
				throw new BaseException( string.Format( "Invalid compare argument {0}, must be of type CompositeComparable", obj ) );

			if ( m_toStringComparable )
			{
				return this.ToString( ).CompareTo( cc.ToString( ) );
			}

			//Compare composites, if this has less it is less than obj
			int iValRet = 0;
			for ( int idx = 0; idx < cc.m_comparables.Count; idx++ )
			{
				if ( idx >= m_comparables.Count )
				{
					iValRet = -1;
					break;
				}

				System.IComparable objParam = cc.m_comparables[ idx ] as IComparable;
				System.IComparable objThis = m_comparables[ idx ] as IComparable;

				//If both are null, they are equal...
				if ( objParam == null && objThis == null )
				{
					iValRet = 0;
				}
					//If just param is null, this is greater...
				else if ( objParam == null )
				{
					iValRet = 1;
					break;
				}
					//If just this is null, param is greater
				else if ( objThis == null )
				{
					iValRet = -1;
					break;
				}
				else
				{
					if ( this.HasConflictingEncoding && objThis is string && objParam is string )
					{
						iValRet = CultureInfo.CurrentCulture.CompareInfo.Compare( objThis as string, objParam as string, CompareOptions.StringSort );
					}
					else
					{
						iValRet = objThis.CompareTo( objParam );
					}

					if ( iValRet != 0 )
						break;
				}
			}

			if ( iValRet == 0 && m_comparables.Count > cc.m_comparables.Count )
				iValRet = 1;

			return iValRet;
		}

		/// <summary>
		/// Add a composite to the list.....
		/// </summary>
		/// <param name="comparable"></param>
		public void Add( object comparable )
		{
			if ( comparable == null || comparable is System.IComparable )
			{
				m_comparables.Add( comparable );
			}
			else
			{
				throw new BaseException( string.Format( "Invalid type to include in Composite Comparable, null be an IComparable.  Type passed was: {0}", comparable.GetType().Name ) );
			}
		}

		/// <summary>
		/// Determine if this is equals to another composite or not.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			if ( obj == null )
			{
				return false;
			}

			if ( !( obj is CompositeComparable ) && !( obj is string ) )
				throw new BaseException( string.Format( "Invalid object type for comparison, type must be CompositComparable, type passed was {0}", obj != null ? obj.GetType().Name : string.Empty ) );

      if ( obj is CompositeComparable )
			  return CompareTo( obj ) == 0;
			else
				return this.ToString().CompareTo( obj ) == 0;
		}

		public override int GetHashCode()
		{
			return CultureInfo.CurrentCulture.CompareInfo.GetSortKey( ToString() ).GetHashCode();
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder( m_comparables.Count );
			for ( int i = 0; i < m_comparables.Count; i++ )
			{
				object obj = m_comparables[ i ];
				sb.Append( obj != null ? obj.ToString() : string.Empty );
			}

			return sb.ToString();
		}
	}
}
