/*
 * Runs a site analysis job described by an options object, recording start and end times in
 * runtime fields and writing trace entries at both points. The crawl starts by invoking the
 * processSitePage rule on the base site URL through the rule group, which fetches the page and
 * matches every configured link-type pattern against its text. When a save location is set, the
 * runtime sub-object's XML is written to the resolved path.
 */
using SiteAnalysis;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;
using System;
using System.Text.RegularExpressions;


namespace SiteAnalysis
{
  public class SiteAnalysisBizRules : Alronia.BaseDataScarfBizRules
  {
    public void processSiteAnalysis(IApplication app, IRuleContext context, IBizObj options)
    {
      DateTime now = DateTime.Now;
      options.put("runtime.startTime", now);
      options.put("lastSaveTime", now);
      writeTrace(app, options, "<SiteAnalysis id='{0}' event='started' startTime='{1}' />", options["id"], now);

      // This call finishes before the end time and totals are traced, so they reflect the
      // completed crawl.
      context.RuleGroup.execute(context, "processSitePage", options, options["baseSiteUrl"]);

      DateTime endTime = DateTime.Now;
      options.put("runtime.endTime", endTime);
      writeTrace(app, options, "<SiteAnalysis id='{0}' event='completed' startTime='{1}' totalPagesLoaded='{2}' totalBytesLoaded='{3}' />", 
          options["id"], endTime, options["runtime.totalPagesDownloaded"], options["runtime.totalBytesDownloaded"]);

      string saveLocation = (string)options["saveRuntimeLocation"];
      if (!saveLocation.IsEmpty())
        System.IO.File.WriteAllText(app.resMgr.resolve(saveLocation), ((IBizObj)options["runtime"]).Xml);
    }

    public void processSitePage(IApplication app, IRuleContext context, IBizObj options, string pageUrl)
    {
      // download it
      string pageText = getPageText(pageUrl, options);

      foreach (IBizObj lt in (IBizObjList)options["linkTypes"])
      {
        // Each pattern is expected to define a named group "url"; without it, the group value read
        // below is empty.
        Regex r = new Regex((string)lt["pattern"], RegexOptions.IgnoreCase | RegexOptions.Multiline);
        MatchCollection matches = r.Matches(pageText);
        foreach (Match m in matches)
        {
          string href = m.Groups["url"].Value;
        }
      }
    }
  }
}
