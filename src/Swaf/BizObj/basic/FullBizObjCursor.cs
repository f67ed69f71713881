using System;
using Swaf.BizObj;
using Swaf.Crypto;

namespace Swaf.BizObj.basic
{
  /// <summary>
  /// Applies to FullBizObjCursor; the attribute sits above the doc comment but still targets the
  /// class.
  /// </summary>
  [Serializable]

  /// <summary>
  /// Implementation of IBizObjCursor that uses the full contents of a
  /// BizObjList.  This is the easiest form of a cursor to implement, but is
  /// also quite resource identifies as it requires the entire collection to
  /// be loaded.  Consider implementing a specific cursor that is more closely
  /// tied to the source that it is working against.
  /// </summary>
  public class FullBizObjCursor: IBizObjCursor, ICloneable
  {
    protected IBizObjList  m_source;
    protected Int32        m_cursorPos;

    /// <summary>
    /// Initialize the cursor to point to the given list of objects.
    /// </summary>
    public FullBizObjCursor(IBizObjList objs) { m_source= objs; m_cursorPos= 0; }
    
    /// <summary>
    /// return the bizobj at the current cursor
    /// </summary>
    public IBizObj currentElement
    { get { if (m_cursorPos>=0 && m_cursorPos<m_source.numElements)
              return m_source[m_cursorPos];
            else
              return null;
    } }

    /// <summary>
    /// delete the current element and move the cursor to the next line
    /// </summary>
    public void deleteCurrent() { m_source.removeAt(m_cursorPos); }

    /// <summary>
    /// boolean determining whether at end of the file (eof)
    /// </summary>
    public bool eof
    {get
      { if (numElements == 0)
          return true;
        else if (m_cursorPos == numElements)
          return true;
        else
          return false;
    } }
    /// <summary>
    /// boolean determining whether at beginning of the file (bof)
    /// </summary>
    public bool bof
    {get
     { if (numElements==0)
         return true;
       else if (m_cursorPos==-1)
         return true;
       else
         return false;
    } }

    /// <summary>
    /// move the cursor to the specific element.
    /// </summary>
    public void moveTo(int pos)
    { if (pos<m_source.numElements)
      { m_cursorPos= pos; }
      else
      { throw new IndexOutOfRangeException(String.Format("Index {0} is out of range.",pos));
    } }

    /// <summary>
    /// move the cursor to previous element (-1)
    /// </summary>
    public void movePrevious() { if (m_cursorPos>=0) m_cursorPos--; }
    /// <summary>
    /// retrieve the number elements contained
    /// </summary>
    public int numElements
    { get { return m_source.numElements; } }

    /// <summary>
    /// move to the last element
    /// </summary>
    public void moveLast() { m_cursorPos= m_source.numElements-1; }
    /// <summary>
    /// refresh (re-retrieve) from the datasource
    /// </summary>
    public void refresh() {}
    /// <summary>
    /// move to the first element
    /// </summary>
    public void moveFirst() { m_cursorPos=0; }
    /// <summary>
    /// move to the next element (+1)
    /// </summary>
    public void moveNext() { if (m_cursorPos<numElements) m_cursorPos++; }
    /// <summary>
    /// retrieve the current cursor position
    /// </summary>
    public int currentPosition
    { get { return m_cursorPos; } }

    /// <summary>
    /// clone the cursor object
    /// </summary>
    public object Clone() { return null; }
    /// <summary>
    /// return the BizObjList
    /// </summary>
    public IBizObjList Source { get { return m_source; } }
  }
}
