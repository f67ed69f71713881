/*
 * Enumerates an IBizObjList by index, starting before the first element; Current gives null while
 * the list is empty.
 */
using System.Collections;

namespace Swaf.BizObj
{
	public class BizObjListEnumerator : IEnumerator
	{
		public BizObjListEnumerator(IBizObjList list)
		{
			m_interalList = list;
			m_currentIndex = -1;
		}

		public void Reset()
		{
			m_currentIndex = -1;
		}
		
		public object Current
		{
			get 
			{
				if (m_interalList.numElements > 0)
				{
					return m_interalList[m_currentIndex];
				}
				else
				{
					return null;
				}
			}
		}

		public bool MoveNext()
		{
			// At the end the index steps back, so Current keeps the last element. With 2 elements,
			// MoveNext returns true at index 0 and 1, then returns false and stays at 1.
			if ((++m_currentIndex == m_interalList.numElements) || (m_interalList.numElements == 0))
			{
				m_currentIndex--;
				return false;
			}
			return true;
		}

		private IBizObjList m_interalList;
		private int m_currentIndex = -1;
	}
}
