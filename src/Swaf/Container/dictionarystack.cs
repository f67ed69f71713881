using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;

namespace Swaf.Container
{
    /// <summary>
    /// A dictionary with keys that can carry multiple values.
    /// Resembles a stack of dictionaries for search purposes.
    /// </summary>
    [Serializable]
    public class DictionaryStack : IDictionary
    {
        /// <summary>
        /// Index 0 is the top of the stack. Lookups search from index 0 upward, and writes only
        /// ever touch index 0.
        /// </summary>
        protected List<IDictionary> m_stack = new List<IDictionary>();

        /// <summary>
        /// A null array leaves the stack empty. Null entries inside the array are kept; Contains
        /// and Remove skip them, while the getter only asserts in debug builds.
        /// </summary>
        public DictionaryStack(params IDictionary[] stack)
        {
            if (stack != null)
            {
                foreach (IDictionary dict in stack)
                    m_stack.Add(dict);
            }
        }

        public List<IDictionary> Stack
        {
            get { return m_stack; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IDictionaryEnumerator GetEnumerator()
        {
            // An empty stack gives an empty enumerator here. Otherwise only the top dictionary is enumerated.
            return m_stack.Count == 0 ? new Hashtable().GetEnumerator() : m_stack[0].GetEnumerator();
        }

        public object this[object key]
        {
            // The first match wins, so a key at index 0 shadows the same key lower down. Null
            // comes back both for a missing key and for a stored null; use Contains to tell them
            // apart.
            get
            {
                // pop through the stack and see if any of the dictionaries contain our key:
                foreach (IDictionary dict in m_stack)
                {
                    Debug.Assert(dict != null);
                    if (dict.Contains(key))
                        return dict[key];
                }
                return null; // not in stack
            }

            // A set on an empty stack is ignored. Lower dictionaries never change, so a set
            // shadows a lower entry rather than overwriting it.
            set
            {
                if (m_stack.Count > 0)
                    m_stack[0][key] = value;
            }
        }

        /// <summary>
        /// Only the first dictionary holding the key loses it, so a lower copy shows through
        /// afterwards. With [A{x:1}, B{x:2}], after Remove("x") this["x"] is 2.
        /// </summary>
        public void Remove(object key)
        {
            // pop through the stack and see if any of the dictionaries contain our key:
            foreach (IDictionary dict in m_stack)
            {
                if (dict != null && dict.Contains(key))
                {
                    dict.Remove(key); // remove first match
                    break;
                }
            }
        }

        public bool Contains(object key)
        {
            // pop through the stack and see if any of the dictionaries contain our key:
            foreach (IDictionary dict in m_stack)
            {
                if (dict != null && dict.Contains(key))
                    return true;
            }
            return false; // not in stack
        }

        public void Clear()
        {
        }

        /// <summary>
        /// The key goes into the top dictionary, so that dictionary's own duplicate-key rule
        /// applies. A key held only lower down is shadowed, not rejected.
        /// </summary>
        public void Add(object key, object value)
        {
            if (m_stack.Count > 0)
                m_stack[0].Add(key, value);
        }

        public ICollection Values
        {
            get { return null; }
        }

        public ICollection Keys
        {
            get { return null; }
        }

        public int Count
        {
            get { return 0; }
        }

        public void CopyTo(Array array, int index)
        {
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            get { return m_stack; }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new DictionaryStackEnumerator(m_stack.ToArray());
        }

        /// <summary>
        /// Searches strictly past startPos; startPos itself is never checked. With length 3 and
        /// startPos 1, forward checks only index 2 and backward only index 0. Use startPos -1 to
        /// scan forward over every entry.
        /// </summary>
        protected internal static bool search(IDictionary[] stack, object key, int startPos, bool moveForward)
        {
            int step = moveForward ? 1 : -1;
            for (int i = startPos + step; moveForward? (i < stack.Length) : (i >= 0) ; i += step)
            {
                if (stack[i] != null && stack[i].Contains(key))
                        return true;
            }
            return false; // not in stack
        }

        class DictionaryStackEnumerator : IDictionaryEnumerator
        {
            protected IDictionary[] m_stack;
            protected int m_currentPos;

            public DictionaryStackEnumerator(IDictionary[] stack)
            {
                m_stack = stack;
                m_currentPos = 0;
            }
            public object Key
            {
                get { return null; }
            }

            public object Value
            {
                get { return null; }
            }

            public DictionaryEntry Entry
            {
                get { return new DictionaryEntry(); }
            }
            public void Reset()
            {
            }

            public object Current
            {
                get { return null; }
            }

            public bool MoveNext()
            {
                return false;
            }
        }
    }
}
