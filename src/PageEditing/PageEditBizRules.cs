using System;
using Swaf;
using Alronia;

namespace PageEditing
{
    /// <summary>
    /// Shared helpers of the page editing rules.
    /// </summary>
    public class PageEditBizRules : BaseBizRules
    {
        /// <summary>
        /// The site's base directory ($ConfigParam1$); as a local path the "file://" prefix
        /// that resolved paths can carry is cut off.
        /// </summary>
        public static string getBaseDir(IApplication app, bool asLocalPath)
        {
            string baseDir = app.resMgr.resolve("$ConfigParam1$");
            if (asLocalPath && baseDir.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                baseDir = baseDir.Substring(7);
            return baseDir;
        }
    }
}
