/*
 * Expands template markup written inside comment tags in a content body, calling business rules
 * and resolving macros through the application's resource manager. processContent first replaces
 * each foreach block with its template rendered once per item of a business object list. It then
 * evaluates var definitions and resolves the whole body against the values they produce. callRule
 * turns argument text from the markup into a rule call, converting it to the types declared by the
 * rule's parameter decorator.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using Swaf;
using Swaf.Container;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;

namespace Alronia
{
  ///<summary>Content Processing Business Rules</summary>
  public class ContentProcessingBizRules : BaseBizRules
  {
    /// <summary>
    /// Matches markup such as &lt;!-- var x = r(a,b); and argument text cannot contain a closing
    /// parenthesis.
    /// </summary>
    protected static Regex s_vardefRegex = new Regex(@"<!--\s*var\s+(?'varName'\w+)\s*=\s*(?'ruleName'[^\(]+)\((?'params'[^\)]*)\);?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    protected static Regex s_foreachRegex =
      new Regex(@"<!--\s*foreach\s*\(\s*(?'varName'\w+)\s+in\s+(?'iname'.+?)\s*\)\s*\{\s*-->(?'template'.*?)<!--\s*\}\s*-->",
      RegexOptions.IgnoreCase | RegexOptions.Singleline);

    protected static Regex s_ruleCallRegex =
      new Regex(@"(?'ruleName'[^\(]+)\((?'params'[^\)]*)\)",
      RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public string processContent(IApplication app, IRuleContext context, INameAddressSupport ns, string body)
    {
      MatchCollection coll = s_foreachRegex.Matches(body);
      if (coll.Count > 0)
      {
        List<MatchSectionInfo> sections = new List<MatchSectionInfo>();
        foreach (Match m in coll)
        {
          IBizObjList lst = null;
          String iname = m.Groups["iname"].Value;
          // An iterable ending in a parenthesis is run as a rule call whose result must be a
          // business object list; otherwise it is looked up by name in ns.
          if (iname[iname.Length-1] == ')')
          {
            Match ma = s_ruleCallRegex.Match(iname);
            if (ma.Success)
            {
              IResults results = callRule(app, ma.Groups["ruleName"].Value, ma.Groups["params"].Value);
              lst = results.CallResults as IBizObjList;
            }
          }
          else
            lst = ns.get(m.Groups["iname"].Value) as IBizObjList;

          // When no list is found, the block is not added to sections, so its markup stays in the
          // body unchanged.
          if (lst != null)
          {
            StringBuilder bld = new StringBuilder(1024);
            FlexiMap pmap = new FlexiMap();
            foreach( IBizObj bizObj in lst )
            {
              pmap[m.Groups["varName"].Value] = bizObj;
              // The item map sits above ns, so the loop variable shadows a same-named entry in ns.
              // The one map is reused, with its entry overwritten for each item.
              DictionaryStack dictStack = new DictionaryStack( new NameAddressSupportDictionaryWrapper(pmap), new NameAddressSupportDictionaryWrapper(ns) );
              bld.Append(app.resMgr.resolve(m.Groups["template"].Value, dictStack));
            }
            sections.Add(new MatchSectionInfo(m.Index, m.Length, bld));
          }
        }
        body = MatchSectionInfo.buildFromMatchSelections(sections, body);
      }

      // Var values are produced after foreach expansion, so they are not visible to foreach
      // templates.
      coll = s_vardefRegex.Matches(body);
      if (coll.Count > 0)
      {
        FlexiMap vmap = new FlexiMap();
        foreach( Match m in coll )
        {
          IResults results = callRule(app, m.Groups["ruleName"].Value, m.Groups["params"].Value);
          if (results.CallResults != null)
            vmap[m.Groups["varName"].Value] = results.CallResults;
        }
        // Null rule results are skipped, and the body is resolved only when at least one variable
        // got a value.
        if (vmap.Count > 0)
          body = app.resMgr.resolve(body, new NameAddressSupportDictionaryWrapper(vmap));
      }
      return body;
    }
    protected IResults callRule(IApplication app, string ruleName, string ruleParams)
    {
      object[] paramArr = null;
      // Arguments are split on commas without trimming, so "a, b" yields a second argument with a
      // leading space.
      if (!Cmn.IsEmpty(ruleParams))
        paramArr = ruleParams.Split(',');
      IResults results = null;
      if (paramArr != null)
      {
        IRuleManagerEx mgrEx = app.ruleMgr as IRuleManagerEx;
        IRuleInfo info = mgrEx.getRuleInfo(ruleName);
        BizRuleParamDecorator decorator = info.Decorators["parameters"] as BizRuleParamDecorator;
        if (decorator != null)
        {
          // Split returns a string array, so copying into a true object array lets converted
          // non-string values be stored without an array type mismatch.
          object[] arr = new object[paramArr.Length];
          for (int i = 0; i < paramArr.Length; ++i)
            arr[i] = paramArr[i];
          paramArr = arr;
          IClassFactory factory = app.factories["BizObjBizFieldTypes"];
          // Extra text arguments stay strings, and parameters declared as string (compared
          // case-insensitively) are left as text.
          for (int i = 0; i < decorator.RuleParams.Count; ++i)
          {
            if (i >= paramArr.Length) break;
            ParamInfo pinfo = decorator.RuleParams[i];
            if (string.Compare("string", pinfo.FactoryType, true) != 0)
              paramArr[i] = factory.createFromNickName(pinfo.FactoryType, paramArr[i]);
          }
        }
      }
      if (paramArr == null)
        results = app.ruleMgr.execute(ruleName);
      else
        results = app.ruleMgr.execute(ruleName, paramArr);
      return results;
    }
  }
  public class MatchSectionInfo
  {
    public int StartPos;
    public int Len;
    public StringBuilder Content;
    public MatchSectionInfo(int s, int e, StringBuilder b)
    {
      StartPos = s;
      Len = e;
      Content = b;
    }
    /// <summary>
    /// Sections must be ascending and non-overlapping, as Matches returns them. For example, a
    /// section at 5 of length 10 in a 30-character body gives characters 0 to 4, then the content,
    /// then characters 15 onward.
    /// </summary>
    public static string buildFromMatchSelections(List<MatchSectionInfo> msecs, string body)
    {
      if (msecs.Count > 0)
      {
        int idx = 0;
        StringBuilder bld = new StringBuilder(1024);
        foreach (MatchSectionInfo msec in msecs)
        {
          bld.Append(body.Substring(idx, msec.StartPos - idx));
          bld.Append(msec.Content);
          idx = msec.StartPos + msec.Len;
        }
        bld.Append(body.Substring(idx));
        body = bld.ToString();
      }
      return body;
    }
  }
}
