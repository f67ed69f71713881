/*
 * Parses a conditional tag of the form on="name==value" or on="name!=value" and decides, per
 * generated block, whether its nested content is created and rendered. The constructor splits the
 * condition into a left-hand name, optionally carrying one argument in parentheses, and a literal
 * right-hand value. createControls resolves the left side, first from the parent block's shared
 * context and then from a method or property on the host. It compares the result with the literal
 * and stores the outcome in the current HtmlBlock's BlockContext, keyed by this instance.
 * renderContent reads that stored flag, so createControls must have run for a block before that
 * block is rendered.
 */
namespace Swaf.Gui.AspNet2
{
    using System;
    using System.Web.UI;
    using System.Collections;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.CodeDom;

    using Swaf.Container;

    public class ConditionalContent : IHtmlControlParentContent, IHtmlControlContent
    {
        protected string[] m_condition;
        private ConditionalType m_type;
        protected IList m_content = new ArrayList();
        
        protected string m_processor = "";
        protected string[] m_callParam = null;
        /// <summary>
        /// The first group is greedy, so it backtracks to the last operator in the text;
        /// on="Status==Open" gives groups "Status", "==" and "Open".
        /// </summary>
        protected static Regex s_call = new Regex(".*on\\s*=\\s*\"(.+)(==|!=)(.*)\".*");
        /// <summary>
        /// Splits "getItem(abc)" into the name "getItem" and the argument "abc"; everything between
        /// the parentheses is kept as one argument, commas included.
        /// </summary>
        protected static Regex s_param = new Regex(@"([^\(]+)\(([^\)]+)\)");

        public ConditionalContent(HtmlControlHelper helper, string baseHtml, HtmlBlockContent parentBlock)
        {
            Match m = s_call.Match(baseHtml);

            if (m.Success)
            {
                m_condition = new string[]{ m.Groups[1].Value, m.Groups[3].Value };
                
                if (m.Groups[2].Value == "==")
                    m_type = ConditionalType.equals;
                else
                    m_type = ConditionalType.notEquals;


                // For a left side like "getFlag(x)", the name becomes "getFlag" and m_callParam
                // becomes {"x"}; without parentheses m_callParam stays null and the name is read
                // as a property.
                m = s_param.Match(m_condition[0]);
                if (m.Success)
                {
                    m_condition[0] = m.Groups[1].Value;
                    m_callParam = new string[]{m.Groups[2].Value};
                }
            }
        }

        public int ChildCount { get { return m_content.Count; } }

        public void addContent(IHtmlControlContent content)
        {
            m_content.Add(content);
        }

        public void createControls(Swaf.IApplication app, IHtmlControlHost parent, string postFixId, Swaf.Gui.AspNet2.HtmlBlockInfo parentBlock, IList controlsCreated)
        {
            object valueToCheck = null;


            // Only the first segment of the address is looked up in the context, and values placed
            // there by enclosing blocks take precedence over members of the host.
            if (parentBlock != null)
                valueToCheck = parentBlock.Context[NameAddress.getFirstAddress(m_condition[0])];
            
            if (valueToCheck == null)
            {
                // With an argument, a host method taking one string is called; otherwise the
                // property getter is used.
                if (m_callParam != null && m_callParam.Length > 0)
                    valueToCheck = Cmn.callMethod(parent, NameAddress.getFirstAddress(m_condition[0]), new Type[]{typeof(string)}, m_callParam);
                else
                    valueToCheck = Cmn.callPropertyGet(parent, NameAddress.getFirstAddress(m_condition[0]), m_callParam);
            }

            // A missing value becomes the string "null", so on="Item==null" can match it; a string
            // also stops the remaining address from being followed below.
            if (valueToCheck == null)
                valueToCheck = "null";

            //simple property, no more address...
            if (valueToCheck != null && valueToCheck is INameAddressSupport && !NameAddress.isSingleAddress(m_condition[0]))
                valueToCheck = ((INameAddressSupport)valueToCheck).get( NameAddress.getRemainingAddress( m_condition[0] ) );

            if (valueToCheck == null)
                valueToCheck = "null";

            //here we have object with nameAdress support to get property and then compare with the search value.
            //all we need is to convert it to the proper type...
            HtmlBlock block = parentBlock != null ? parentBlock.Context["_currentBlock"] as HtmlBlock : null;
            object convertedVal = null;

            try
            {
                // The literal is converted to the runtime type of the checked value so that
                // numbers compare as numbers; for example, "5" becomes an int when the value is an
                // int.
                convertedVal = Convert.ChangeType(m_condition[1], valueToCheck.GetType());
            }
            catch (Exception)
            {
                // If the conversion fails, both sides fall back to string comparison.
                convertedVal = m_condition[1];
                valueToCheck = valueToCheck.ToString();
            }

            // CompareTo requires the resolved value to implement IComparable.
            if ((m_type == ConditionalType.equals &&  ((IComparable)valueToCheck).CompareTo(convertedVal)  == 0) ||
                (m_type == ConditionalType.notEquals &&  ((IComparable)valueToCheck).CompareTo(convertedVal) != 0))
            {
                // The outcome is recorded only when a current block exists, because renderContent
                // looks it up through that block.
                if (block != null)
                    block.BlockContext[this] = true;

                foreach (IHtmlControlContent content in m_content)
                    content.createControls(app, parent, postFixId, parentBlock, controlsCreated);
            }
            else
            {
                if (block != null)
                    block.BlockContext[this] = false;
            }
        }

        public void renderContent(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, TextWriter output, string postFixId, Swaf.Gui.AspNet2.HtmlBlock parentBlock)
        {
            // Children render only when createControls recorded a true outcome for this same
            // block.
            if (Cmn.IsTrue(parentBlock.BlockContext[this]))
                foreach (IHtmlControlContent content in m_content)
                    content.renderContent(app, parent, output, postFixId, parentBlock);
        }
    }
}
