/*
 * Provides the shared HTTP, page cache, cookie and trace helpers that scraping rules build on, all
 * driven by one scarfInfo business object that holds configuration (URLs, credentials, cache
 * paths, a failure regex) and runtime counters. Each request copies the cookies stored in
 * scarfInfo into a new container and merges the response cookies back through setupCookies, so a
 * login has to run first for later requests to carry its session. getPageText checks an on-disk
 * page cache before going to the network and writes good downloads back to it. Counter and cookie
 * updates after downloads happen under a lock on scarfInfo. Images go into a media cache through
 * the "isImageInMediaCache" and "addImage" rules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Swaf;
using System.Net;
using System.Diagnostics;
using System.IO;
using Swaf.BizObj;
using System.Text.RegularExpressions;
using Swaf.Container;
using Swaf.Config;
using Swaf.Logging;
using Swaf.BizRule;

namespace Alronia {
   /// <summary>
   /// Base class for scarf bizrules specifically.
   /// </summary>
   public class BaseDataScarfBizRules : BaseBizRules {
      /// <summary>
      /// Minimum gap between runtime snapshot writes in writeTrace; the arguments are days, hours,
      /// minutes, seconds, milliseconds, so this is one minute.
      /// </summary>
      private static TimeSpan s_timeBetweenSaves = new TimeSpan(0, 0, 1, 00, 0);
      /// <summary>
      /// Only local files whose path ends in one of these extensions, in any case, are imported by
      /// downloadImageIntoCache.
      /// </summary>
      private static Regex s_imageFileType = new Regex(@"\.(png|jpeg|jpg|gif)$", RegexOptions.IgnoreCase);
      /// <summary>
      /// Each run of these characters becomes one underscore in cache file names, e.g.
      /// "forum/view.aspx?id=5" becomes "forum_view_aspx_id_5".
      /// </summary>
      protected static Regex s_badFileChars = new Regex(@"[\?/\.&=]+");

      /// <summary>
      /// Sends the formatted message to the app trace at Verbose level and appends it to a
      /// StringBuilder in runtime.traceLog, which is created on first use. When saveRuntimeLocation
      /// is set, lastSaveTime must hold a DateTime, and the runtime object's XML is written to disk
      /// at most once per s_timeBetweenSaves.
      /// </summary>
      protected void writeTrace(IApplication app, IBizObj scarfInfo, string traceInfo, params object[] p) {
         var v = string.Format(traceInfo, p);
         app.Trace.write(TraceLevels.Verbose, v);
         lock (scarfInfo) {
            if (!(scarfInfo["runtime.traceLog"] is StringBuilder)) scarfInfo["runtime.traceLog"] = new StringBuilder();
            ((StringBuilder)scarfInfo["runtime.traceLog"]).AppendLine(v);

            var runtimeLocation = (string)scarfInfo["saveRuntimeLocation"];
            if (!runtimeLocation.IsEmpty() && DateTime.Now - (DateTime)scarfInfo["lastSaveTime"] > s_timeBetweenSaves) {
               // The timestamp is updated before the write, so a write that throws still defers
               // the next attempt by a full interval.
               scarfInfo["lastSaveTime"] = DateTime.Now;
               File.WriteAllText(app.resMgr.resolve(runtimeLocation), ((IBizObj)scarfInfo["runtime"]).Xml);
            }
         }
      }

      protected string loginUser(IBizObj scarfInfo) {
         // The login URL is resolved with scarfInfo wrapped as the name lookup.
         var request = (HttpWebRequest)HttpWebRequest.Create(Application.currentApp.resMgr.resolve((string)scarfInfo["login.url"], new NameAddressSupportDictionaryWrapper(scarfInfo)));
         request.Method = "POST";
         request.ContentType = @"application/x-www-form-urlencoded";
         request.UserAgent = @"Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9.0.8) Gecko/2009032609 Firefox/3.0.8 (.NET CLR 3.5.30729)";

         string loginData = (string)scarfInfo["login.data"];
         // Builds the form body as login.data followed by password and user id pairs. For example,
         // "a=1&" with fields "pw"/"user" and values "x"/"bob" gives "a=1&pw=x&user=bob", so a
         // non-empty login.data must end with its own "&".
         string dataStr = string.Format("{4}{0}={1}&{2}={3}", scarfInfo["passwordFormField"], scarfInfo["sitePassword"], scarfInfo["userIdFormField"], scarfInfo["siteUserId"], loginData);

         request.CookieContainer = new CookieContainer();
         var cur = scarfInfo["cookies"] as CookieCollection;
         if (cur != null)
            request.CookieContainer.Add(request.RequestUri, cur);
         // ContentLength uses the UTF-8 byte count, not the character count, so multibyte
         // characters are sized correctly.
         var dataBytes = Encoding.UTF8.GetBytes(dataStr);
         request.ContentLength = dataBytes.Length;

         Stream stream = request.GetRequestStream();
         stream.Write(dataBytes, 0, dataBytes.Length);
         stream.Close();

         HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
         // Merges the login response cookies into scarfInfo so that later requests send the
         // session.
         setupCookies(resp.Cookies, scarfInfo);

         var receiveStream = resp.GetResponseStream();
         var responseText = new StreamReader(receiveStream).ReadToEnd();
         receiveStream.Close();
         resp.Close();

         return responseText;
      }

      /// <summary>
      /// The first call stores the incoming collection itself as scarfInfo["cookies"]. Later calls
      /// add into it, and CookieCollection.Add replaces any cookie with the same name, domain and
      /// path.
      /// </summary>
      protected void setupCookies(CookieCollection curCookies, IBizObj scarfInfo) {
         var cookies = scarfInfo["cookies"] as CookieCollection;
         if (cookies == null) {
            cookies = curCookies;
            scarfInfo["cookies"] = cookies;
         } else
            cookies.Add(curCookies);

         var cnt = cookies.Count;
         for (int i = 0; i < cnt; i++) {
            var c = cookies[i];
            var name = c.Name;
            var val = c.Value;
         }
      }

      /// <summary>
      /// Turns "Today" or "Yesterday" into the short date string. The checks look for the prefixes
      /// "Tod" and "Yest", but only the full words are replaced.
      /// </summary>
      protected string fixupDateStr(string dateStr) {
         if (dateStr.Contains("Tod"))
            dateStr = dateStr.Replace("Today", DateTime.Now.ToShortDateString());
         else
            if (dateStr.Contains("Yest"))
               dateStr = dateStr.Replace("Yesterday", (DateTime.Now - new TimeSpan(1, 0, 0, 0, 0)).ToShortDateString());

         var parts = dateStr.Split(' ');
         // Reorders six-part dates with "-" in the fourth slot. For example, "5th May 2009 - 10:30
         // PM" becomes "May 5 2009, 10:30 PM". Any other shape is returned with only the day-word
         // substitution.
         if (parts.Length == 6 && parts[3] == "-")
            dateStr = string.Format("{0} {1} {2}, {3} {4}", parts[1], parts[0].Replace("th", "").Replace("st", "").Replace("nd", "").Replace("rd", ""), parts[2], parts[4], parts[5]);

         return dateStr;
      }

      protected string fixupUserName(string rawUserName) {
         // For example, " john_5F00_doe " becomes "john_doe".
         return rawUserName.Trim().Replace("_5F00_", "_");
      }

      /// <summary>
      /// Fetches url as raw bytes with its content type. Here usePost is always false and urlInfo
      /// is always null, so every attempt is a plain GET. Any exception is swallowed and the
      /// request is retried, up to four attempts, and the method returns null if none succeeds.
      /// </summary>
      protected ResponseContent getResponse(string url, IBizObj scarfInfo) {
         bool usePost = false;
         string urlInfo = null;
         ResponseContent resp = null;

         int count = 0;
         // The post-increment test passes for count values 0 to 3, which gives four attempts.
         while (count++ < 4) {
            try {
               string ourUrl = url;
               if (!usePost && !urlInfo.IsEmpty()) {
                  if (!url.Contains("?")) ourUrl = ourUrl + "?" + urlInfo;
                  else ourUrl += urlInfo;
               }

               HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(ourUrl);
               if (usePost) {
                  request.Method = "POST";
                  request.ContentType = @"application/x-www-form-urlencoded";
               }
               // A configured preferredIpEndPoint binds outgoing connections to that local
               // endpoint through IPBinder. The delegate is set on the ServicePoint, which .NET
               // shares across requests to the same host.
               var preferredIpEndPoint = (string)scarfInfo["preferredIpEndPoint"];
               if (!preferredIpEndPoint.IsEmpty()) {
                  var ipBinder = new IPBinder(preferredIpEndPoint);
                  request.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(ipBinder.BindIPEndPointCallback);
               }
               request.CookieContainer = new CookieContainer();
               var cur = scarfInfo["cookies"] as CookieCollection;
               if (cur != null)
                  request.CookieContainer.Add(request.RequestUri, cur);
               request.UserAgent = @"Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9.0.8) Gecko/2009032609 Firefox/3.0.8 (.NET CLR 3.5.30729)";
               // Allows up to 16 concurrent connections to the host through this ServicePoint.
               request.ServicePoint.ConnectionLimit = 16;

               if (usePost) {
                  request.ContentLength = urlInfo.Length;
                  Stream stream = request.GetRequestStream();
                  stream.Write(Encoding.UTF8.GetBytes(urlInfo), 0, urlInfo.Length);
                  stream.Close();
               }

               HttpWebResponse response = (HttpWebResponse)request.GetResponse();
               var receiveStream = response.GetResponseStream();
               resp = new ResponseContent(response.ContentType, new Binary(receiveStream, true));
               receiveStream.Close();
               var respCookies = response.Cookies;
               response.Close();

               lock (scarfInfo) {
                  setupCookies(respCookies, scarfInfo);
                  // runtime.totalBytesDownloaded must already hold a long, or the cast throws.
                  scarfInfo["runtime.totalBytesDownloaded"] = ((long)scarfInfo["runtime.totalBytesDownloaded"]) + resp.Content.Bytes.Length;
               }
            } catch (Exception) {
               continue;
            }
            break;
         }
         return resp;
      }

      protected string getPageText(string url, IBizObj scarfInfo) {
         // A plain GET with no query data.
         return getPageText(url, scarfInfo, false, null);
      }

      protected string getPageText(IBizObj siteUrl, IBizObj scarfInfo, IDictionary ns, out string finalUrl) {
         return getPageText(siteUrl, scarfInfo, ns, out finalUrl, null);
      }

      /// <summary>
      /// Resolves the URL and data of a siteUrl object with ns and picks POST when its "type" is
      /// "post", ignoring case. finalUrl returns the absolute URL that was used, so a caller can
      /// pass it as parentUrl for the next page.
      /// </summary>
      protected string getPageText(IBizObj siteUrl, IBizObj scarfInfo, IDictionary ns, out string finalUrl, string parentUrl) {
         var looseUrl = (string)siteUrl["url"];
         var url = finalUrl = Application.currentApp.resMgr.resolve(looseUrl, ns);

         //relative page
         int idx;
         if (url.IndexOf(':') == -1 && !parentUrl.IsEmpty()) {
            idx = parentUrl.LastIndexOf('/');
            url = finalUrl = parentUrl.Substring(0, idx + 1) + url;
         }

         var looseUrlInfo = (string)siteUrl["data"];
         var urlInfo = Application.currentApp.resMgr.resolve(looseUrlInfo, ns);
         return getPageText(url, scarfInfo, string.Compare("post", (string)siteUrl["type"], true) == 0, urlInfo);
      }

      /// <summary>
      /// Returns page text from the cache when possible, otherwise downloads it with up to four
      /// attempts. It returns null when every attempt fails or when pageLoadFailureRegex matches
      /// the text. Only non-null results are written to the cache.
      /// </summary>
      protected string getPageText(string url, IBizObj scarfInfo, bool usePost, string urlInfo) {
         string str = null;
         int count = 0;
         string pageCacheLocation = (string)scarfInfo["pageCacheLocation"];
         // An empty resolved location turns off both cache lookup and cache writes.
         pageCacheLocation = Swaf.BizRule.BaseBizRule.App.resMgr.resolve(pageCacheLocation);
         string pageFile = null;
         string pagePath = null;
         bool useCache = !pageCacheLocation.IsEmpty();

         string pageLoadFailureRegex = (string)scarfInfo["pageLoadFailureRegex"];
         Regex pageLoadFailureR = null;
         if (!pageLoadFailureRegex.IsEmpty())
            pageLoadFailureR = new Regex(pageLoadFailureRegex, RegexOptions.Singleline);

         if (useCache) {
            var uri = new Uri(url);
            // Substring(1) drops the leading '/' from the path and query. The host is not part of
            // the cache file name.
            pageFile = s_badFileChars.Replace(uri.PathAndQuery.Substring(1), "_") + ".htm";
            var fullPgPath = Cmn.pathCombine(pageCacheLocation, pageFile);
            pagePath = fullPgPath;
            if (File.Exists(fullPgPath)) {
               str = File.ReadAllText(pagePath);
               // A cached page that matches the failure pattern is ignored and downloaded again.
               if (pageLoadFailureR != null) {
                  var m = pageLoadFailureR.Match(str);
                  if (m.Success)
                     str = null;
               }
               if (str != null) {
                  lock (scarfInfo)
                     scarfInfo["runtime.totalPagesRetrievedFromCache"] = ((int)scarfInfo["runtime.totalPagesRetrievedFromCache"]) + 1;
                  return str;
               }
            }
         }

         while (count++ < 4) {
            try {
               string ourUrl = url;
               if (!usePost && !urlInfo.IsEmpty()) {
                  if (!url.Contains("?")) ourUrl = ourUrl + "?" + urlInfo;
                  else ourUrl += urlInfo;
               }

               HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(ourUrl);
               if (usePost) {
                  request.Method = "POST";
                  request.ContentType = @"application/x-www-form-urlencoded";
               }
               var preferredIpEndPoint = (string)scarfInfo["preferredIpEndPoint"];
               if (!preferredIpEndPoint.IsEmpty()) {
                  var ipBinder = new IPBinder(preferredIpEndPoint);
                  request.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint(ipBinder.BindIPEndPointCallback);
               }

               request.CookieContainer = new CookieContainer();
               var cur = scarfInfo["cookies"] as CookieCollection;
               if (cur != null)
                  request.CookieContainer.Add(request.RequestUri, cur);
               request.UserAgent = @"Mozilla/5.0 (Windows; U; Windows NT 6.0; en-US; rv:1.9.0.8) Gecko/2009032609 Firefox/3.0.8 (.NET CLR 3.5.30729)";
               request.Accept = @"text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
               request.ServicePoint.ConnectionLimit = 16;

               if (usePost) {
                  var dataBytes = Encoding.UTF8.GetBytes(urlInfo);
                  request.ContentLength = dataBytes.Length;
                  Stream stream = request.GetRequestStream();
                  stream.Write(dataBytes, 0, dataBytes.Length);
                  stream.Close();
               }

               HttpWebResponse resp = (HttpWebResponse)request.GetResponse();
               var receiveStream = resp.GetResponseStream();
               str = new StreamReader(receiveStream).ReadToEnd();
               receiveStream.Close();
               var respCookies = resp.Cookies;
               resp.Close();

               lock (scarfInfo) {
                  setupCookies(respCookies, scarfInfo);
                  scarfInfo["runtime.totalPagesDownloaded"] = ((int)scarfInfo["runtime.totalPagesDownloaded"]) + 1;
                  // Adds the character count of the decoded text, not the byte count.
                  scarfInfo["runtime.totalBytesDownloaded"] = ((long)scarfInfo["runtime.totalBytesDownloaded"]) + str.Length;
               }
            } catch (Exception) {
               continue;
            }
            break;
         }

         // The failure pattern is checked again after a download, so error pages come back as null
         // and are never cached.
         if (pageLoadFailureR != null && str != null) {
            var m = pageLoadFailureR.Match(str);
            if (m.Success)
               str = null;
         }

         if (useCache && str != null) {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(pageCacheLocation);
            File.WriteAllText(pagePath, str);
         }
         return str;
      }

      protected bool downloadImageIntoCache(IApplication app, IBizObj scarfInfo, string origImg, string ourImg) {
         // blindDownloadImages must hold a bool, and imageCache must be non-null.
         return downloadImageIntoCache(app, scarfInfo["cookies"] as CookieCollection, scarfInfo["imageCache"].ToString(), origImg, ourImg, (bool)scarfInfo["blindDownloadImages"]);
      }

      /// <summary>
      /// Returns true only when the "addImage" rule reports no exception. It returns false when the
      /// image is already cached (and blindDownload is off), when an HTTP or FTP response is not an
      /// image type, when a local file is missing or has another extension, or when any exception
      /// occurs.
      /// </summary>
      public bool downloadImageIntoCache(IApplication app, CookieCollection cookies, string imageCache, string origImg, string ourImg, bool blindDownload) {
         bool add = true;
         if (!blindDownload) {
            var chk = app.ruleMgr.execute("isImageInMediaCache", imageCache, ourImg);
            if (Cmn.IsTrue(chk.CallResults))
               add = false;
         }
         if (add) {
            var img = app.bizObjMgr.create("Image");
            img["file.name"] = ourImg;

            try {
               var imgLow = origImg.ToLower();
               if (imgLow.StartsWith("http") || imgLow.StartsWith("ftp")) {
                  if (imgLow.Contains("123rf.com/168nwm")) {
                     Regex r = new Regex("123rf.com/168nwm", RegexOptions.IgnoreCase);
                     //fix it.
                     origImg = r.Replace(origImg, "123rf.com/400nwm");
                  }

                  HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(origImg);
                  if (cookies != null) {
                     request.CookieContainer = new CookieContainer();
                     request.CookieContainer.Add(request.RequestUri, cookies);
                  }

                  WebResponse response = null;
                  Stream imgStr = null;
                  try {
                     response = request.GetResponse();
                     if (response.ContentType.StartsWith("image", StringComparison.CurrentCultureIgnoreCase)) {
                        imgStr = response.GetResponseStream();
                        var cont = new Binary(imgStr, true);
                        if (ourImg == null || ourImg.EndsWith("/")) { //intentionally unset or dir only - derive from url
                           string fileName = request.RequestUri.AbsolutePath;
                           int cutPos = fileName.LastIndexOf('/');
                           if (cutPos != -1) fileName = fileName.Substring(cutPos + 1);

                           cutPos = fileName.IndexOf('?');
                           if (cutPos != -1) fileName = fileName.Substring(0, cutPos);
                           if (ourImg != null)
                              fileName = ourImg + fileName;

                           img["file.name"] = fileName;
                        }

                        img["file.data"] = cont;
                        var res = app.ruleMgr.execute("addImage", imageCache, img);
                        return res.ExceptionInfo == null;
                     }
                  } finally {
                     // The finally block closes the stream and response even on the early return
                     // inside the try.
                     if (imgStr != null) imgStr.Close();
                     if (response != null) response.Close();
                  }
               } else if (File.Exists(origImg)) {
                  if (s_imageFileType.Match(origImg).Success) {
                     Stream imgStr = File.OpenRead(origImg);
                     try {
                        if (ourImg == null || ourImg.EndsWith("/")) {
                           var fileInfo = new FileInfo(origImg);
                           // Follows the same naming rule for local files: a directory-only ourImg
                           // gets the source file's name appended, and a null ourImg uses the name
                           // alone.
                           img["file.name"] = ourImg != null && ourImg.EndsWith("/") ? ourImg + fileInfo.Name : fileInfo.Name;
                        }
                        var cont = new Binary(imgStr, true);
                        img["file.data"] = cont;
                        var res = app.ruleMgr.execute("addImage", imageCache, img);
                        return res.ExceptionInfo == null;
                     } finally {
                        if (imgStr != null) imgStr.Dispose();
                     }
                  }
               }
            } catch (Exception) {
            }
         }
         // Reached whenever no image was added.
         return false;
      }

   }
}
