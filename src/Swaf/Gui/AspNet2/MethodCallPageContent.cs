/*
 * Handles an inline method-call tag by binding its name and argument text to a method on the
 * host's type. Inside a generated block, createControls calls the method once, captures both what
 * it writes and what it returns, and stores that text in the block's BlockContext. renderContent
 * writes the stored text, or calls the method directly against the output when nothing was stored.
 */
namespace Swaf.Gui.AspNet2
{
    using System;
    using System.Web.UI;
    using System.Web.UI.Design;
    using System.IO;
    using System.Collections;

    public class MethodCallPageContent : BaseCallerPageContent, IHtmlControlContent
    {
        public MethodCallPageContent(HtmlControlHelper helper, string methodInfo)
        {
            // The first three and the last two characters are dropped before parsing, so the tag
            // text must be at least five characters long.
            string s = methodInfo.Substring(3, methodInfo.Length - 5);
            s = s.Trim();
            // "getName(a)" yields the name "getName" and the arguments "a"; text without
            // parentheses is used whole as the name, with null arguments.
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(\w+)\((.*)\)");
            System.Text.RegularExpressions.Match m = re.Match(s);
            if (m.Success)
                setupMethodInfo(helper.Parent.GetType(), m.Groups[1].Value, m.Groups[2].Value);
            else
                setupMethodInfo(helper.Parent.GetType(), s, null);
        }

        public int ChildCount { get { return 1; } }

        public void createControls(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, string postFixId, HtmlBlockInfo parentBlock, IList controlsCreated)
        {
            // At root level nothing is captured, and rendering calls the method live instead.
            if (!parentBlock.IsRootContent)
            {
                HtmlBlock block = parentBlock.Context["_currentBlock"] as HtmlBlock;
                StringWriter captured = new StringWriter();
                object callResult = call(parent, captured, typeof(TextWriter));
                // Written output comes first, followed by the return value's text.
                block.BlockContext[this] = captured.ToString() + (callResult != null ? callResult.ToString() : string.Empty);
            }
        }

        public void renderContent(Swaf.IApplication app, Swaf.Gui.AspNet2.IHtmlControlHost parent, TextWriter output, string postFixId, HtmlBlock parentBlock)
        {
            // A null value means no text was captured for this block.
            object result = parentBlock.BlockContext[this];
            if (result == null)
                result = call(parent, output, output.GetType());
            if (result != null)
                output.Write(result.ToString());
        }
    }
}
