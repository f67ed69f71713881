/*
 * Emits nested ul/li markup around each row of a depth-ordered list. beforeBlock opens a list when
 * depth rises, using class 'OT' at top level and 'CT' below. afterBlock closes levels down to the
 * next row's depth, and m_lastDepth carries the current depth between the two calls.
 */
using System;
using System.Text;
using Swaf;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Gui;
using Utl = Swaf.Cmn;

namespace Alronia.Gui.AspNet.Pelvoto2
{
	public class ComplexTreeBizObjListDisplay : ComplexBizObjListDisplay
	{
        protected int m_preOpenLevel = 0;
        public int PreOpenLevel
        {
            get { return m_preOpenLevel; }
        }

        protected int m_lastDepth = -1;

        public ComplexTreeBizObjListDisplay()
		{
		}

        public ComplexTreeBizObjListDisplay(ActiveWidget widget)
            : base(widget)
        {
        }

        public string beforeBlock()
        {
            int depth = Depth;

            if (depth > m_lastDepth)
            {
                if (depth <= 0)
                {
                    return "<ul class='OT'><li>";
                }
                else
                {
                    return "<ul class='CT'><li>";
                }
            }
            return "<li>";
        }

        public string afterBlock()
        {
            StringBuilder sb = new StringBuilder(100);
            // A row with children leaves its li open for the nested ul that follows.
            if (!HasChildren)
            {
                sb.Append("</li>");
            }

            int depth = Depth;
            int nextDepth = -1;
            if (!IsLast)
            {
                // Reads the next row's depth. The last row uses -1, so every open level is closed.
                nextDepth = (int) m_bizObjCursor.Source[Index + 1]["depth"];
            }

            for (int i = depth; i > nextDepth; i--) 
            {
                sb.Append("</ul></li>");
            }

            if (nextDepth == -1)
            {
                // Example: the last row at depth 1 gives "</ul></li></ul></li>". Trimming the
                // final "</li>" leaves the outermost ul unwrapped.
                sb.Length = sb.Length - 5;
            }

            m_lastDepth = depth;
            return sb.ToString();
        }
	}
}
