/*
 * Stands in for a named block declared elsewhere on the page. The id attribute is looked up in the
 * root's NamedBlocks on every create and render call, and both calls are forwarded to that
 * HtmlBlockContent with the jump tag's own postfix and parent block. Because the lookup happens at
 * call time, the target may be declared after the jump tag.
 */
namespace Swaf.Gui.AspNet2
{
    using System.Text.RegularExpressions;
    using System.IO;
    using System.Collections;

    /// <summary>
    /// This is the tag to jump to another block
    /// </summary>
    public class JumpToHtmlBlockContent : IHtmlControlContent
    {
         protected string m_jumpBlockId = null;
         /// <summary>
         /// The capture is greedy, so it runs to the last double quote in the tag text.
         /// </summary>
         protected static Regex s_idRegex = new Regex(".*id\\s*=\\s*\"(.*)\".*", RegexOptions.IgnoreCase);

        public JumpToHtmlBlockContent(HtmlControlHelper helper, string info)
        {
            Match m = s_idRegex.Match(info);
            if (m.Success)
                m_jumpBlockId = m.Groups[1].Value;
        }

        public int ChildCount { get { return 1; } }

        public void createControls(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent,
                                    string postFixId, Swaf.Gui.AspNet2.HtmlBlockInfo parentBlock, IList controlsCreated)
        {
            if (m_jumpBlockId != null)
            {
                HtmlBlockContent block = HtmlBlockContent.getRootNamedBlocks(parent)[m_jumpBlockId] as HtmlBlockContent;
                
                // An unknown id, or an entry that is not an HtmlBlockContent, is silently ignored.
                if (block != null)
                    block.createControls(app, parent, postFixId, parentBlock, controlsCreated);
            }
        }

        public void renderContent(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, TextWriter output, string postFixId, Swaf.Gui.AspNet2.HtmlBlock parentBlock)
        {
            if (m_jumpBlockId != null)
            {
                HtmlBlockContent block = HtmlBlockContent.getRootNamedBlocks(parent)[m_jumpBlockId] as HtmlBlockContent;

                if (block != null)
                    block.renderContent(app, parent, output, postFixId, parentBlock);
            }
        }
    }
}
