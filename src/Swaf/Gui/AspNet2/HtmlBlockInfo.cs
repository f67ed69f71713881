namespace Swaf.Gui.AspNet2
{
    using System.Collections;

    /// <summary>
    /// Helper class that generates the blocks of an html block content.
    /// </summary>
    public class HtmlBlockInfo
    {
        private HtmlBlockContent m_content;
        private IHtmlControlHost m_parent;
        private HtmlBlockInfo m_parentBlock;
        private IDictionary m_context = null;

        public HtmlBlockInfo(HtmlBlockContent content, IHtmlControlHost parent, HtmlBlockInfo parentBlock)
        {
            m_content = content;
            m_parent = parent;
            // Nested block infos share the parent's context dictionary, so conditions and the
            // current block are seen across levels.
            m_context = parentBlock == null ? new Hashtable() : parentBlock.Context;
            m_parentBlock = parentBlock;
        }

        public bool IsRootContent { get { return m_parentBlock == null; } }

        /// <summary>
        /// This context holds the values for different types of conditions.
        /// Since conditions can be attached to blocks, we need to hold the
        /// conditions to use them.
        /// </summary>
        public IDictionary Context { get { return m_context; } }

        /// <summary>
        /// Method to create the block and fill it with controls.
        /// We do it here because we need to release the context.
        /// </summary>
        public IList generateBlock(string id)
        {
            IList result = new ArrayList();
            HtmlBlock block = new HtmlBlock(id);
            
            // No current block means this is a root block, and its instances are kept on the host
            // under this content.
            HtmlBlock parentBlock = (HtmlBlock)this.Context[ "_currentBlock" ];
            
            if (parentBlock == null)
            {
                IList blocks = (IList)m_parent.BlockInfo[m_content];
                if (blocks == null)
                    m_parent.BlockInfo[m_content] = blocks = new ArrayList();
                blocks.Add(block);
            }    
            else
                parentBlock.getChildBlocks(m_content).Add(block);
            
            // Children created below find this block as "_currentBlock"; it is restored afterwards
            // so sibling blocks attach to the right parent.
            Context["_currentBlock"] = block;

            Swaf.IApplication app = Swaf.Application.currentApp;
            // The block id is passed as the postfix, so each generated instance gives its controls
            // unique ids.
            foreach (IHtmlControlContent content in m_content.Content)
                content.createControls(app, m_parent, id, this, result);

            Context["_currentBlock"] = parentBlock;

            return result;
        }
    }
}
