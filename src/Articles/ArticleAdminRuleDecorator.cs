/*
 * Runs before rules and only gates "addNewArticle": it runs the "checkCreateLimit" rule first and
 * allows the add only when that check neither throws nor returns a result. Every other rule
 * passes, and nothing happens after execution.
 */
using System;
using Swaf;
using Swaf.Container;
using Swaf.BizRule;

namespace Articles
{
  public class ArticleAdminRuleDecorator : GenericDecorator, IRuleDecorator
  {
    public ArticleAdminRuleDecorator(string name, string val, object otherInfo)
      : base(name, val, otherInfo)
    {
    }

    #region IRuleDecorator Members

    public void postRuleExecution(IRunningRule info, ref object ruleReturn, ref Exception ruleException)
    {
    }

    public bool preRuleExecution(IRunningRule info)
    {
      bool res = true;
      if ("addNewArticle".Equals(info.Info.Name))
      {
        Swaf.IResults checkRes = Swaf.Application.currentApp.ruleMgr.execute("checkCreateLimit");
        if (checkRes.ExceptionInfo != null)
          return false;
        // Any non-null result from the limit check blocks the add.
        res = checkRes.CallResults == null;
      }
      return res;
    }

    #endregion
  }
}
