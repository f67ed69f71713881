/*
 * Pairs an article id with a set of replacement macros; both are public fields set by the
 * constructor and writable afterwards.
 */
using Swaf.Container;

namespace Swaf.Gui
{
      /// <summary>
      /// Summary description for UserMessage.
      /// </summary>
      public class UserMessage
      {
            public string ArticleId;
            public INameAddressSupport ReplacementMacros;

            public UserMessage(string articleId, INameAddressSupport replacements)
            {
                  ArticleId = articleId;
                  ReplacementMacros = replacements;
            }
      }
}
