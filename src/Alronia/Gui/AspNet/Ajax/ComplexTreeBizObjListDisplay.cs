/*
 * Renders a depth-tagged bizobj list as nested HTML lists. beforeBlock opens a ul when an item is
 * deeper than the one before it. afterBlock closes the item, closes one level for each step the
 * next item's depth drops, and records the depth for the next beforeBlock.
 */
using System;
using Swaf.Gui;
using System.Text;
using Swaf.Container;

namespace Alronia.Gui.AspNet.Ajax
{
  public class ComplexTreeBizObjListDisplay : ComplexBizObjListDisplay
  {
    protected int m_lastDepth = -1;
    protected int m_preOpenLevel = 0;
    #region constructors
    public ComplexTreeBizObjListDisplay()
    {
    }

    public ComplexTreeBizObjListDisplay(ActiveWidget widget) : base(widget)
    {
    }
    #endregion
    #region public members
    public int PreOpenLevel { get { return m_preOpenLevel; } }
    #endregion
    #region overrides
    public string beforeBlock()
    {
      int i = Depth;
      if(i > m_lastDepth)
      {
        // The top-level list gets class OT and deeper lists get CT.
        if(i <= 0)
          return "<ul class='OT'><li>";
        return "<ul class='CT'><li>";
      }
      return "<li>";
    }

    public string afterBlock()
    {
      StringBuilder sb = new StringBuilder(100);

      if(!HasChildren)
        sb.Append("</li>");
      int depth;
      int nextDepth = -1;
      depth = Depth;
      if(!IsLast)
        nextDepth = (int)m_bizObjCursor.Source[Index + 1].get("depth");

      // For example, depth 2 followed by depth 0 appends two closings; the last item counts as
      // followed by depth -1.
      for(int i = depth; i > nextDepth; i--)
        sb.Append("</ul></li>");
      // After the last item, the final five characters ("</li>") are trimmed from the closing run.
      if(nextDepth == -1)
        sb.Length -= 5;
      m_lastDepth = depth;
      return sb.ToString();
    }
    #endregion
  }
}
