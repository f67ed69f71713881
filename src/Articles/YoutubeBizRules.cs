/*
 * Imports a user's videos as child articles under one base article. uploadYoutubeArticles loads
 * the base article tree into the rule context together with the media catalog name. It then runs
 * getYoutubeResponseDoc for page 1 and waits, because that response holds the total video count.
 * From that count it queues the remaining pages in the same rule group and waits again. Each page
 * call queues one addYoutubeArticle per video node; that call builds the article's embed body and
 * saves a downloaded thumbnail as its image. The remaining methods read, replace and delete a
 * per-article configuration record through application data keys.
 */
using System;

using Swaf;
using Swaf.BGuid;
using Swaf.Logging;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Gui;
using System.Net;
using System.Xml;
using System.IO;

using Guid = Swaf.BGuid.Guid;

#pragma warning disable 618
namespace Articles
{
  public class YoutubeBizRules : Alronia.BaseBizRules
  {
    /// <summary>
    /// In this format string, {0} is the video id and {1} is the description appended after the
    /// player markup; addYoutubeArticle HTML-encodes both before formatting.
    /// </summary>
    private static string s_embedBody = "<object width=\"425\" height=\"355\"><param name=\"movie\" value=\"http://www.youtube.com/v/{0}&rel=1\"></param><param name=\"wmode\" value=\"transparent\"></param><embed src=\"http://www.youtube.com/v/{0}&rel=1\" type=\"application/x-shockwave-flash\" wmode=\"transparent\" width=\"425\" height=\"355\"></embed></object>{1}";
    private static string s_YOUTUBEAPIURL = "http://www.youtube.com/api2_rest";
    private static string s_devId = "YOUR_YOUTUBE_DEV_ID";
    
    /// <summary>
    /// Expects userId, page, max and baseArticleUniqueName in m, and articles (possibly null) and
    /// catalogName in the context; the parsed response is returned so the caller can read its
    /// status and total.
    /// </summary>
    public XmlDocument getYoutubeResponseDoc(IApplication app, IRuleContext context, FlexiMap m)
    {
      string userId = (string)m["userId"];
      int page = (int)m["page"];
      int maxResult = (int)m["max"];
      string baseArticleUniqueName = m["baseArticleUniqueName"].ToString();
      IBizObjList articles = (IBizObjList)context["articles"];
      string catalogName = (string)context["catalogName"];
      // A requested page size of 150 becomes 100; smaller sizes pass through unchanged.
      if (maxResult > 100)
      {
        maxResult = 100; // upper limit on youtube side

      }
      XmlDocument responseDoc = null;
      // For user "bob", page 2 and max 10, the query ends with user=bob&page=2&per_page=10.
      string requestUrl = string.Format("{0}?method={1}&dev_id={2}&user={3}&page={4}&per_page={5}", s_YOUTUBEAPIURL, "youtube.videos.list_by_user", s_devId, userId, page, maxResult);
      try
      {
        HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(requestUrl);

        // Execute the request
        using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
        {
          using (Stream responseStream = httpWebResponse.GetResponseStream())
          {
            responseDoc = new XmlDocument();
            // With no resolver, loading the response cannot fetch external DTDs or entities it
            // references.
            responseDoc.XmlResolver = null;
            responseDoc.Load(responseStream);
          }
        }
        XmlNode responseNode = responseDoc.SelectSingleNode("ut_response");
        // Only an "ok" status creates articles; any other status returns the document untouched so
        // the caller can read the error description.
        if (responseNode.Attributes["status"].Value == "ok")
        {
          // check number of youtube videos
          int totalCount;
          // If the total cannot be parsed, totalCount stays 0 and no articles are created.
          int.TryParse(responseNode.SelectSingleNode("//total").InnerText, out totalCount);

          if (totalCount > 0)
          {
            IBizObj baseArticle = null;

            // create the base article
            if (articles == null || articles.numElements == 0)
            {
              if (articles == null)
              {
                articles = app.bizObjMgr.createList("Article");
                context["articles"] = articles;
              }
              baseArticle = articles.insertNew();
              baseArticle.put("id", new Guid());
              baseArticle.put("uniqueTitle", baseArticleUniqueName);
              baseArticle.put("title", "User You Tube Videos");
              app.ruleMgr.execute("updateArticle", baseArticle);
            }
            
            if (articles == null)
              throw new ArticlesException("Cant create articles for you tube videos");
            // Whether it was loaded or just created, the first list entry is the parent of every
            // video article.
            baseArticle = articles[0];

            XmlNodeList nodeList = responseNode.SelectNodes("//video");
            IRuleGroup rg = null;
            for (int i = 0; i < nodeList.Count; i++)
            {
              // The node key in m is overwritten on each pass, so each queued call is handed its
              // own FlexiMap built from m right after that pass's node is set.
              m["node"] = nodeList[i];
              FlexiMap fm = new FlexiMap(m, false);

              rg = context.RuleGroup;
              // Video articles are queued on the context's rule group, so this method returns
              // without waiting for them.
              rg.executeAsync(context, "addYoutubeArticle", null, null, fm);
            }
          }
        }
        return responseDoc;
      }
      catch (Exception ex)
      {
        // Any failure, including network errors or a missing XML node, is rethrown as
        // ArticlesException with the original as the inner exception.
        throw new ArticlesException("Error executing getYoutubeResposeDoc", ex);
      }
    }

    /// <summary>
    /// Requires id, tags, description, title and thumbnail_url child elements on the video node; a
    /// missing one throws.
    /// </summary>
    public void addYoutubeArticle(IApplication app, IRuleContext context, FlexiMap m)
    {
      IBizObjList articles = (IBizObjList)context["articles"];
      string catalogName = context["catalogName"].ToString();
      string baseArticleUniqueName = m["baseArticleUniqueName"].ToString();
      XmlNode xn = (XmlNode)m["node"];
      IBizObj baseArticle = ((IBizObjList)context["articles"])[0];
      string videoId = xn.SelectSingleNode("id").InnerText.ToString();
      // Base name "myVids" plus video id "abc123" gives "myVidsabc123"; if the list already holds
      // that title, nothing is created, so repeated imports skip existing videos.
      string newArticleUniqueName = baseArticleUniqueName + videoId;
      IBizObj article = articles.search("uniqueTitle", newArticleUniqueName, false);

      if (article == null)
      {
        // Produces "uTube/myVidsabc123.jpg" where the separator is "/"; the same name becomes
        // primaryPicture.name, which links the article to the saved image.
        string imageName = string.Format(@"uTube{0}{1}.jpg", System.IO.Path.DirectorySeparatorChar, newArticleUniqueName);

        // create the article
        article = app.bizObjMgr.create("Article");
        article.put("id", new Guid());
        article.put("parentId", baseArticle["id"]);
        article.put("keyword", xn.SelectSingleNode("tags").InnerText); //keywords
        string desc = xn.SelectSingleNode("description").InnerText;
        // A 300-character description gives a 250-character summary, while the body keeps the full
        // text.
        string sumry = (desc.Length > 250 ? desc.Substring(0, 250) : desc);
        article.put("summary", sumry); // summary of the news article
        article.put("title", xn.SelectSingleNode("title").InnerText);
        article.put("body", string.Format(s_embedBody, WebUtility.HtmlEncode(videoId), WebUtility.HtmlEncode(desc)));
        article.put("uniqueTitle", newArticleUniqueName);
        article.put("treeName", "Articles");

        IBizObj image = app.bizObjMgr.create("Image");
        image.put("file.name", imageName);
        Binary binary = new Binary();
        Stream binStream = binary.DataStream;
        // create a WebRequest
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(xn.SelectSingleNode("thumbnail_url").InnerText);
        int byteRead;
        // execute the request
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
          using (Stream xmlResponseStream = response.GetResponseStream())
          {
            // read from the input and store in memory stream
            while ((byteRead = xmlResponseStream.ReadByte()) != -1)
              binStream.WriteByte((byte)byteRead);
            binStream.Position = 0;  // make sure stream read from start
          }
        }
        image.put("file.data", binary);
        article.put("dateCreated", DateTime.Now.ToUniversalTime());
        article.put("primaryPicture.name", imageName);

        // save image
        app.ruleMgr.execute("addImage", catalogName, image);
        // save article  
        app.ruleMgr.execute("updateArticle", article);
      }
    }

    /// <summary>
    /// info supplies youTubeAccountName and baseArticleUniqueName; the page size is fixed at 10.
    /// </summary>
    public void uploadYoutubeArticles(IApplication app, IRuleContext context, IBizObj info)
    {
      try
      {
        XmlDocument responseDoc = null;
        string catalogName = ActiveCompany["settings.defaultMediaCatalogName"].ToString();
        // Asks getArticles for the tree under the base article, including the article itself, at
        // id-only detail.
        context["parentId"] = info["baseArticleUniqueName"];
        // better performance
        context["listDetailLevel"] = Swaf.DetailLevel.idOnly;
        context["includeSelf"] = true;
        context["entireTree"] = false;
        IBizObjList articles = app.ruleMgr.execute("getArticles", context, null).CallResults as IBizObjList;
        context["articles"] = articles;
        context["catalogName"] = catalogName;
        
        int maxResults = 10;

        FlexiMap fm = new FlexiMap();
        fm["userId"] = info["youTubeAccountName"];
        fm["page"] = 1;
        fm["max"] = maxResults;
        fm["baseArticleUniqueName"] = info["baseArticleUniqueName"];

        // Page 1 is queued and then waited for at once, because its total decides how many more
        // pages to request.
        IRuleGroup rg = app.ruleMgr.executeAsync(context, "getYoutubeResponseDoc", null, null, fm);
        rg.waitForCompletion(true);

        responseDoc = rg.CallResults as XmlDocument;

        XmlNode responseNode = responseDoc.SelectSingleNode("ut_response");

        if (responseNode.Attributes["status"].Value == "ok")
        {
          int totalCount;
          int.TryParse(responseNode.SelectSingleNode("//total").InnerText, out totalCount);
          int pageCount = 0;
          // A total of 25 gives ceil(2.5) = 3, so pages 2 and 3 are queued; a total of 10 or less
          // leaves pageCount at 0 and the loop never runs.
          if (totalCount > maxResults)
            pageCount = (int)Math.Ceiling((decimal)totalCount / (decimal)maxResults);
          for (int pc = 2; pc <= pageCount; pc++)
          {
            fm["page"] = pc;
            // fm is reused across pages, so each queued page gets a separate map built right after
            // its page number is set.
            FlexiMap pageParams = new FlexiMap(fm, false);
            rg.executeAsync(context, "getYoutubeResponseDoc", null, null, pageParams);
          }
        }
        else
        {
          XmlNode description = responseNode.SelectSingleNode("description");
          throw new ArticlesException(description.Value.ToString());
        }
        // This second wait covers the extra pages queued on the same group.
        rg.waitForCompletion(true);
      }
      catch (ArticlesException)
      {
        // ArticlesException is rethrown as is; other exceptions are wrapped by the next handler.
        throw;
      }
      catch (Exception ex)
      {
        throw new ArticlesException("Error Executing UploadYoutubeArticles", ex);
      }
    }

    public void updateYoutubeArticleConfiguration(IApplication app, IRuleContext context, IBizObj youtubeConfig)
    {
      try
      {
        // An update removes the article's existing configuration first, then inserts the new one
        // by assigning it to the insert data key.
        app.ruleMgr.execute("deleteYoutubeArticleConfiguration", youtubeConfig);
        app.appData["Data.ArticlesAdmin.InsertYoutubeConfig"] = youtubeConfig;
      }
      catch (Exception ex)
      {
        throw new ArticlesException("Error executing updateYoutubeArticleConfiguration", ex);
      }
    }

    public void deleteYoutubeArticleConfiguration(IApplication app, IRuleContext context, IBizObj youtubeConfig)
    {
      try
      {
        FlexiMap parameterMap = new FlexiMap();
        parameterMap["articleId"] = youtubeConfig["articleId"];
        app.appData.get("Data.ArticlesAdmin.DeleteYoutubeConfig", parameterMap);
      }
      catch (Exception ex)
      {
        throw new ArticlesException("Error executing deleteYoutubeArticleConfiguration", ex);
      }  
    }

    /// <summary>
    /// Returns the first matching configuration, or a new empty entry inserted into the returned
    /// list, so an empty result never yields null.
    /// </summary>
    public IBizObj getYoutubeArticleConfiguration(IApplication app, IRuleContext context, Guid id)
    {
      try
      {
        FlexiMap parameterMap = new FlexiMap();
        parameterMap["articleId"] = id;
        IBizObjList configList = (IBizObjList)app.appData["Data.ArticlesAdmin.GetYoutubeConfig", parameterMap];
       
        if (configList.Count > 0)
          return configList[0];
        else 
          return configList.insertNew();
      }
      catch (Exception ex)
      {
        throw new ArticlesException("Error executing deleteYoutubeArticleConfiguration", ex);
      }
    }
  }
}
#pragma warning restore 618
