/*
 * Represents a repeating block tag whose nested content is generated once per block instance. The
 * constructor reads an optional method="name(args)" attribute, which is bound to a method on the
 * host's type, and an optional id that registers the block in the root content's NamedBlocks.
 * createControls either passes a new HtmlBlockInfo to that method or generates a single block with
 * an empty id. Each generated HtmlBlock is recorded in the host's BlockInfo or under its parent
 * HtmlBlock. renderContent replays the recorded blocks, rendering all the content once per block
 * with that block's id as the postfix.
 */
namespace Swaf.Gui.AspNet2
{
    using System;
    using System.Web.UI;
    using System.IO;
    using System.Collections;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This object holds the content of the html block tags.
    /// This object is self-sufficient. It can create all the
    /// block, or fill itselfs with its content.
    /// </summary>
    public class HtmlBlockContent : BaseCallerPageContent, IHtmlControlParentContent, IHtmlControlContent
    {
        /// <summary>
        /// For method="fillRows(a,b)", group 1 is "fillRows" and group 3 is "a,b"; without
        /// parentheses, group 3 is empty.
        /// </summary>
        protected static Regex s_methodRegex = new Regex(".*method\\s*=\\s*\"(\\w+?)(\\((.*?)\\))?\".*", RegexOptions.IgnoreCase);
        /// <summary>
        /// The id attribute must be preceded by whitespace, so names that merely end in "id", such
        /// as "rowid", do not match.
        /// </summary>
        protected static Regex s_idRegex = new Regex("\\s+id\\s*=\\s*\"(.*?)\".*", RegexOptions.IgnoreCase);

        /// <summary>
        /// This counter is shared by all instances and is only advanced in design mode.
        /// </summary>
        protected static int s_uniqueId = 0;

        protected IDictionary m_namedBlocks;
        /// <summary>
        /// Named blocks live on the root content returned by the host, so an id is visible across
        /// the whole page; the method returns null when the host has no root.
        /// </summary>
        public static IDictionary getRootNamedBlocks(IHtmlControlHost parent)
        {
            HtmlBlockContent root = parent.getPageAndRenderIfNeeded();
            return root != null ? root.NamedBlocks : null;
        }

        public int ChildCount { get { return m_content.Count; } }

        public IDictionary NamedBlocks
        {
            get
            {
                if (m_namedBlocks == null)
                    m_namedBlocks = new Hashtable();

                return m_namedBlocks;
            }
        }

        /// <summary>
        /// these are the object that must be rendered by this block
        /// </summary>
        protected IList m_content = new ArrayList();
        protected HtmlBlockContent m_parentBlock = null;
        protected string m_id = null;

        public HtmlBlockContent()
        {
        }

        public HtmlBlockContent(HtmlControlHelper helper, string baseHtml, HtmlBlockContent parentBlock) : base()
        {
            // Only the text before the first "%>" is searched, so attributes in the nested content
            // are not picked up.
            int idx = baseHtml.IndexOf("%>");
            string s = baseHtml.Substring(0, idx);
            
            Match m = s_methodRegex.Match(s);
            if (m.Success)
                setupMethodInfo(helper.Parent.GetType(), m.Groups[1].Value, m.Groups[3].Value);

            m = s_idRegex.Match(s);
            if (m.Success)
            {
                m_id = m.Groups[1].Value;
                // A later block with the same id replaces an earlier one in the registry.
                getRootNamedBlocks(helper.Parent)[m_id] = this;
            }

            m_parentBlock = parentBlock;
        }

        public HtmlBlockContent(HtmlControlHelper helper, TextReader r)
        {
            helper.processContent(this, r, null);
        }

        public IList Content { get { return m_content; } }

        public void addContent(IHtmlControlContent content)
        {
            m_content.Add(content);
        }

        public void createControls(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, string postFixId, HtmlBlockInfo parentBlock, IList controlsCreated)
        {
            // In design mode the bound method is not invoked; the content is created once, using a
            // fresh number from the static counter as its postfix.
            if (parent.isInDesignMode() && ValidCall)
            { //we want to preserve our ids...
                string uniqueId = (++s_uniqueId).ToString();
                foreach (IHtmlControlContent content in m_content)
                    content.createControls(app, parent, uniqueId, parentBlock, controlsCreated);
            }
            else
            {
                // The bound method receives an HtmlBlockInfo, whose generateBlock creates and
                // fills a block; without a method, exactly one block with an empty id is
                // generated.
                if (ValidCall)
                    call(parent, new HtmlBlockInfo(this, parent, parentBlock), typeof(HtmlBlockInfo));
                else
                    new HtmlBlockInfo(this, parent, parentBlock).generateBlock("");
            }
        }

        public void renderContent(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, TextWriter output, string postFixId, HtmlBlock parentBlock)
        {
            IList blocks = null;

            //nested blocks are held by their parent block,
            //root blocks by the host's block info.
            if (parentBlock != null)
                blocks = parentBlock.getChildBlocks(this);
            else
                blocks = (IList)parent.BlockInfo[this];

            // If no block was ever generated for this content, nothing is rendered.
            if (blocks != null)
            {
                foreach (HtmlBlock block in blocks)
                    foreach (IHtmlControlContent content in m_content)
                        content.renderContent(app, parent, output, block.Id, block);
            }
        }
    }
}
