using System;

using Swaf;

namespace Swaf.Container
{
    /// <summary>
    /// BTreeIterator basic movement is forward or backward only. producing
    /// k1, k2, k3 ... kn or same in reverse.
    /// </summary>
    [Serializable]
	public class BTreeIterator
	{
		// --- ctors ---
        /// <summary>
        /// Iterator can move forward or backward in the tree.
        /// Forward movement produces k1, k2, ..., kn in that cardinal sequence, and similarly
        /// for reverse movement, except the sequency is reversed.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="moveForward"></param>
		public BTreeIterator (BTree t, bool moveForward)
		{
            m_parentTree = t;
            // Reset below overwrites this with the start position for the chosen direction.
            m_treeIndex = -1; // first BTree element is 0
            m_movingForward = moveForward;

            // A forward iterator starts at -1 and a backward one at Count, so the first Next lands
            // on the first or last element. With Count 3, forward gives 0, 1, 2 and backward gives
            // 2, 1, 0.
            Reset(); // ensures CurrentElement is meaningful
		}

        /// <summary>
        /// Create an identical copy of the iterator at it's current position.
        /// </summary>
        /// <param name="iter"></param>
        public BTreeIterator(BTreeIterator iter)
        {
            // Reset is not called here, so the copy keeps the source iterator's current position
            // and direction.
            m_parentTree = iter.m_parentTree;
            m_treeIndex = iter.m_treeIndex;
            m_movingForward = iter.m_movingForward;
        }

        // --- attributes ---
        /// <summary>
        /// What BTree this iterator is iterating.
        /// </summary>
        public BTree SourceTree {
            get { return m_parentTree;}
        }

        // --- methods ---
        /// <summary>
        /// Move to the next element in the tree. Returns false when there are no
        /// more elements; the CurrentElement property then holds the element
        /// the iterator was on.
        /// </summary>
        /// <returns></returns>
		public bool Next() {
            // Move in our direction, while doing boundary checking:
            if (m_movingForward)
            {
                // In an empty tree Count-1 is -1, so Next returns false at once. The index stops
                // on the last element rather than moving past it, so CurrentElement still returns
                // that element after Next returns false.
                if (m_treeIndex < m_parentTree.Count-1)
                {
                    m_treeIndex++;
                    return true;
                }
            }
            else
            {
                // Moving backward, the index stops at 0 and stays on the first element.
                if (m_treeIndex > 0)
                {
                    m_treeIndex--;
                    return true;
                }
            }
            return false;
		}

        /// <summary>The element the iterator is on, or null.</summary>
        public BTreeEntry CurrentElement {
            get {
                // This guards the -1 and Count start positions set by Reset, and any index left
                // out of range after the tree shrinks.
                if (m_treeIndex >= 0 && m_treeIndex < m_parentTree.Count)
                    return m_parentTree[m_treeIndex];
                else
                    return null;
            }
        }

        // catch all comparables
        /// <summary>
        /// Move the iterator to the element ngiven by the search key. This
        /// search key can be a substring for a given element in the BTree. This
        /// is a feature of the rank() method of the B-Tree that uses the key
        /// to find elements.
        /// </summary>
        /// <param name="key">Key [possibly partial] to search  CurrentElement back onto.</param>
        public void MoveToClosest(IComparable key) {
            int rank = m_parentTree.Rank(key, true);
            // A negative rank leaves the iterator where it was.
            if (rank >= 0) m_treeIndex = rank;
        }

        /// <summary>
        /// Resets the cursor to the starting position.
        /// If you are iterating forward, then the starting position
        /// id "before" the first element, if you're iterating backward, it is
        /// pointing "after" the last element.
        /// </summary>
        public void Reset() {
            // -1 means before first element. Count means after last element.
            if (m_movingForward)
                m_treeIndex = -1;
            else
                m_treeIndex = m_parentTree.Count;
        }

        // --- data members ---

        private BTree m_parentTree;
        /// <summary>
        /// Ranges from -1 (before the first element) to Count (after the last element).
        /// </summary>
        private int m_treeIndex;
        private bool m_movingForward;
	}
}
