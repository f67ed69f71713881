/*
 * Layers several dictionaries: a key is looked up from index 0 onward and the first dictionary
 * holding it wins, while writes and Add go to index 0 only. Callers change the layering through
 * the Stack list, where index 0 acts as the top. Only the lookup members and the static search
 * helper combine layers. Enumeration through the public GetEnumerator sees just the top
 * dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Swaf.Container
{
      /// <summary>
      /// A DictionaryStack is a stack of IDictionary objects.  It provides the semantics of a stack (i.e Pop & Push), and allows the contents to be looked up lexically, using methods already familiar to dictionaries.
      /// </summary>
      [Serializable]
      public class DictionaryStack : IDictionary
      {
            /// <summary>
            /// Order matters: index 0 is searched first and receives all writes.
            /// </summary>
            protected List<IDictionary> m_stack = new List<IDictionary>();

            /// <summary>
            /// Dictionaries are kept in argument order, so the first argument becomes the top; a
            /// null array gives an empty stack.
            /// </summary>
            public DictionaryStack(params IDictionary[] stack)
            {
                  if (stack != null)
                  {
                        foreach (IDictionary d in stack)
                        {
                              m_stack.Add(d);
                        }
                  }
            }

            /// <summary>
            /// Returns the live list, so inserting or removing here changes every later lookup.
            /// </summary>
            public List<IDictionary> Stack
            {
                  get { return m_stack; }
            }

            public bool IsReadOnly
            {
                  get { return false;  }
            }

            /// <summary>
            /// Dictionary Enumerator only enumerates the first Dictionary in the Stack..
            /// </summary>
            /// <returns></returns>
            public IDictionaryEnumerator GetEnumerator()
            {
                  // foreach on a DictionaryStack uses this method, so it visits only index 0's
                  // entries; with an empty stack it yields nothing.
                  if (m_stack.Count > 0)
                  {
                        return m_stack[0].GetEnumerator();
                  }

                  return new DictionaryStackEnumerator(m_stack.ToArray());
            }


            //----------------------------------------------------------------------
            #region Basic Lexical Look ups


            public object this[object key]
            {
                  get 
                  {
                        // Example: with [ {a:1}, {a:2, b:3} ], this["a"] is 1 and this["b"] is 3.
                        // A missing key gives null, as does a key stored with a null value, so use
                        // Contains to tell them apart.
                        foreach (IDictionary d in m_stack)
                        {
                              if (d.Contains(key))
                              {
                                    return d[key];
                              }
                        }

                        return null;
                  }
                  set 
                  {
                        // With an empty stack the assignment is silently dropped.
                        if (m_stack.Count > 0)
                        {
                              m_stack[0][key] = value;
                        }
                  }
            }

            public void Remove(object key)
            {
                  // Removes the key only from the first dictionary holding it, so a lower value
                  // can show through: after Remove("a") on the example above, this["a"] is 2.
                  foreach (IDictionary d in m_stack)
                  {
                        if (d.Contains(key))
                        {
                              d.Remove(key);
                              break;
                        }
                  }
            }

            public bool Contains(object key)
            {
                  foreach (IDictionary d in m_stack)
                  {
                        if (d.Contains(key))
                        {
                              return true;
                        }
                  }
                  
                  return false;
            }

            public void Clear() { }

            #endregion

            public void Add(object key, object value)
            {
                  // Goes to the top dictionary only, so a key already in a lower layer is
                  // shadowed, not replaced. Nothing happens on an empty stack.
                  if (m_stack.Count > 0)
                  {
                        m_stack[0].Add(key, value);
                  }
            }

            public ICollection Values
            {
                  get { return null;  }
            }

            public ICollection Keys
            {
                  get { return null;  }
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
                  get { return false;  }
            }

            public bool IsSynchronized
            {
                  get { return false; }
            }

            public object SyncRoot
            {
                  get { return m_stack; }
            }


            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                  return new DictionaryStackEnumerator(m_stack.ToArray());
            }

            /// <summary>
            /// An enumerator that holds the dictionaries but reports no entries; MoveNext returns
            /// false at once.
            /// </summary>
            private class DictionaryStackEnumerator : IDictionaryEnumerator
            {
                  protected IDictionary[] m_stack;
                  protected int m_currentPos = 0;

                  public DictionaryStackEnumerator(IDictionary[] stack)
                  {
                        m_stack = stack;
                        m_currentPos = 0;
                  }

                  #region IDictionaryEnumerator Members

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

                  #endregion

                  #region IEnumerator Members

                  public void Reset()
                  {
                  }

                  public object Current
                  {
                        get { return null;  }
                  }

                  public bool MoveNext()
                  {
                        return false;
                  }

                  #endregion
            }



            /// <summary>
            /// Looks for key in the layers strictly beyond startPos in the chosen direction,
            /// excluding startPos itself. For a 3-layer array, startPos 0 forward checks 1 and 2,
            /// startPos 2 backward checks 1 and 0, and startPos -1 forward checks all three.
            /// </summary>
            protected internal static bool search(IDictionary[] stack, object key, int startPos, bool moveForward)
            {
                  int incer = moveForward ? 1 : -1;
                  int index = startPos + incer;

                  while (moveForward ? index < stack.Length : index >= 0)
                  {
                        if (stack[index].Contains(key))
                        {
                              return true;
                        }

                        index += incer;
                  }

                  return false;
            }
      }
}
