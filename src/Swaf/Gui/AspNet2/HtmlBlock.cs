namespace Swaf.Gui.AspNet2
{
    using System.Collections;

    /// <summary>
    /// Holds the id and the values of a generated block.
    /// </summary>
    public class HtmlBlock
    {
        public string Id;
        /// <summary>
        /// Keyed by content objects: stores condition outcomes, method results and lists of child
        /// blocks.
        /// </summary>
        public IDictionary BlockContext = new Hashtable();

        public HtmlBlock(string id)
        {
            Id = id;
        }

        public  IList getChildBlocks(HtmlBlockContent childBlock)
        {
            IList result = BlockContext[childBlock] as IList;
            
            // A missing list is created on first access, so callers never get null.
            if (result == null)
                BlockContext[childBlock] = result = new ArrayList();

            return result;
        }
    }
}
