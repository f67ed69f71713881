/*
 * Business rules for company RSS channels: listing, saving and deleting channel records through
 * named data calls, and rendering a channel as RSS 2.0 XML. getArticleRss resolves the channel id,
 * loads the feed settings and asks the getArticles rule for the articles under it. It then streams
 * elements into an XmlTextWriter: the first article fills the channel header and later ones become
 * items. When podcast tags are on, an item may be followed by extra items carrying file
 * enclosures, whose MIME type, length and duration come from the private helpers at the end.
 * GetRFC822Date formats every date written.
 */
using System;
using System.Xml;
using System.IO;

using Swaf;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Guid = Swaf.BGuid.Guid;

namespace Articles {
    public class ArticleRssBizRules : Alronia.BaseBizRules {

        /// <summary>
        /// Returns null when the stored value is not a list.
        /// </summary>
        public IBizObjList getRssLeafNodeOptions(IApplication app, IRuleContext context) {
            return app.appData.get("RssLeafNodeOptions") as IBizObjList;
            }       
            
        public IBizObjList getCompanyRssChannels(IApplication app, IRuleContext context, Guid companyId) {
            FlexiMap parms = new FlexiMap();
            // A null companyId falls back to the active company.
            if (companyId == null) companyId = ActiveCompanyId;
            parms.put("companyId", companyId);
            
            return app.appData.get("DA.Articles.GetCompanyRssChannels", parms) as IBizObjList;
            }       
        
        public void updateCompanyRssChannel(IApplication app, IRuleContext context, IBizObj feed) {
            // The active company is stamped unless companyId was changed on this object and is
            // non-null. An unchanged existing companyId is therefore also replaced.
            if (!feed.isDirty("companyId") || feed.get("companyId") == null) 
                feed.put("companyId", ActiveCompanyId);
            // New objects go to the add call and existing ones to the update call.
            if (feed.isNew) app.appData.put("DA.Articles.AddRssChannel", feed);
            else app.appData.put("DA.Articles.UpdateRssChannel", feed);                
            }                

        /// <summary>
        /// Only the id is passed to the delete call.
        /// </summary>
        public void deleteCompanyRssChannel(IApplication app, IRuleContext context, Guid feedId) {
            FlexiMap parms = new FlexiMap();
            parms.put("id", feedId);
            app.appData.put("DA.Articles.DeleteRssChannel", parms);
            }                

        /// <summary>
        /// Returns an empty string when no feed is found for rssUniqueId, and otherwise the
        /// complete rss document as text. link is the request address, and only its scheme, host
        /// and port are reused.
        /// </summary>
        public string getArticleRss(IApplication app, IRuleContext context, string rssUniqueId, Uri link) {
            try {
                FlexiMap parms = new FlexiMap();
                string xml = "";
                IBizObj feed = null;
                // rssUniqueId may be a Guid string or a unique title. A title is resolved to an id
                // through the getArticleIdFromUniqueTitle rule in the same rule group.
                Guid feedId = Guid.TryParse(rssUniqueId);                
                if (feedId == null) feedId = context.RuleGroup.execute(context, 
                    "getArticleIdFromUniqueTitle", rssUniqueId, null).CallResults as Guid;
                if (feedId != null) {                
                    parms.put("id", feedId);
                    feed = app.appData.get("DA.Articles.GetRssFeed", parms) as IBizObj;
                    }
                if (feed != null) {    
                    // Cutting AbsoluteUri where its path begins keeps only scheme, host and port.
                    // That prefix starts the channel link, image and enclosure URLs.
                    string href = link.AbsoluteUri.Substring(0, link.AbsoluteUri.IndexOf(link.AbsolutePath));
                    // These casts require the feed to hold non-null booleans for all four
                    // settings.
                    bool includePodCastTag = (bool)feed.get("includePodCastAttribs");
                    bool useBodyAsDescription = (bool)feed.get("useBodyAsDescription");
                    bool useLastUpdateAsFeedDate = (bool)feed.get("useLastUpdateAsFeedDate");
                    bool orderByDate = (bool)feed.get("orderByDate");
                    
                    StringWriter sw = new StringWriter();
                    XmlTextWriter xw = new XmlTextWriter(sw);
                    xw.WriteStartElement("rss");
                    xw.WriteAttributeString("version", "2.0");
                    // The itunes namespace is declared on the root only when podcast tags are
                    // enabled.
                    if (includePodCastTag) xw.WriteAttributeString("xmlns:itunes", 
                        "http://www.itunes.com/dtds/podcast-1.0.dtd");
                    xw.WriteStartElement("channel");
                    
                    // get articles beginning with parent node
                    parms.put("BizObjType", "Article");
                    // parms still holds the feed id under "id" from the lookup above. These
                    // entries ask getArticles for articles starting at the feed id, itself
                    // included, with entireTree copied from the feed.
                    parms.put("parentId", feedId);
                    parms.put("includeSelf", true);
                    parms.put("entireTree", feed.get("entireTree"));
                    // Full details are requested only when bodies are used as descriptions.
                    parms.put("listDetailLevel", (useBodyAsDescription ? DetailLevel.fullDetails : DetailLevel.basicDetails));
                    // With orderByDate, articles come newest first by the same date the flag picks
                    // for item dates.
                    if (orderByDate) parms.put("orderBy", (useLastUpdateAsFeedDate ? 
                        "nc.dateUpdated DESC" : "nc.dateCreated DESC"));	                                                
                    IResults res = app.ruleMgr.execute("getArticles", parms, null);
                    IBizObjList list = res.CallResults as IBizObjList;
                    
                    // A null result leaves the channel empty.
                    if (list != null) {
                        for (int i = 0; i < list.numElements; i++) {
                            IBizObj a = list[i];
                            
                            // The first article fills the channel-level elements and later ones
                            // become items. When the feed's leafNodes value is non-zero, an
                            // article is skipped if the next one is deeper. For depths 0,1,2,1,
                            // index 1 is skipped (next is 2) while indexes 2 and 3 are written,
                            // and the last article is never skipped.
                            if (i == 0) {
                                // write feed
                                xw.WriteElementString("title", a.get("title").ToString());
                                xw.WriteElementString("link", href);
                                xw.WriteElementString("description", a.get("summary").ToString());
                                // Only one of the two dates needs to be present for this branch;
                                // the flag picks between them when both exist.
                                if (feed.get("rootArticle.counts.dateUpdated") != null || 
                                    feed.get("rootArticle.counts.dateCreated") != null)
                                {
                                    // The updated date is chosen when the flag asks for it and it
                                    // exists, or when the created date is missing, in which case
                                    // the outer test guarantees the updated date is present.
                                    if ((useLastUpdateAsFeedDate && feed.get("rootArticle.counts.dateUpdated") != null) ||
                                        feed.get("rootArticle.counts.dateCreated") == null) xw.WriteElementString("lastBuildDate", 
                                        GetRFC822Date((DateTime)feed.get("rootArticle.counts.dateUpdated")));
                                    else xw.WriteElementString("lastBuildDate", 
                                        GetRFC822Date((DateTime)feed.get("rootArticle.counts.dateCreated")));
                                } else {
                                    // With neither date present, the build date is the current
                                    // time.
                                    xw.WriteElementString("lastBuildDate", GetRFC822Date(DateTime.Now));
                                    }
                                if (feed.get("rootArticle.publishDate") != null) 
                                    xw.WriteElementString("pubDate", 
                                    GetRFC822Date((DateTime)feed.get("rootArticle.publishDate")));
                                // keyword is split on single spaces and each piece becomes a
                                // category. Consecutive spaces yield empty categories.
                                string[] keywords = null;
                                if (a.get("keyword") != null)
                                    keywords = a.get("keyword").ToString().Split(new char[] {' '});
                                if (keywords != null) {
                                    for (int k = 0; k < keywords.Length; k ++)
                                        xw.WriteElementString("category", keywords[k]);
                                    }
                                    
                                    // The image URL is href, mediaCacheName, Thumbnail and the
                                    // primary picture's file name joined by slashes. It is reused
                                    // for the image link and the itunes:image.
                                    string image = string.Format("{0}/{1}/Thumbnail/{2}", href, 
                                        a.get("mediaCacheName"), a.get("primaryPicture.fileName"));
                                
                                    xw.WriteStartElement("image");
                                        xw.WriteElementString("url", image);
                                        xw.WriteElementString("title", a.get("title").ToString());
                                        xw.WriteElementString("link", image);
                                    xw.WriteEndElement();
                                    
                                    // These are the channel-level itunes tags. The owner email is
                                    // read through the dotted path to the contact of the last user
                                    // who updated a child.
                                    if (includePodCastTag) {
                                        xw.WriteElementString("itunes:author", 
                                            a.get("publishAuthorName").ToString());
                                        xw.WriteElementString("itunes:subtitle", 
                                            a.get("title").ToString());
                                        xw.WriteElementString("itunes:summary", 
                                            a.get("summary").ToString());
                                        xw.WriteElementString("itunes:explicit", "No");
                                        xw.WriteStartElement("itunes:owner");
                                            xw.WriteElementString("itunes:name", 
                                                a.get("publishAuthorName").ToString());
                                            xw.WriteElementString("itunes:email", 
                                                a.get("counts.lastChildUpdatedBy.contact.email").ToString());
                                        xw.WriteEndElement();                                        
                                        xw.WriteStartElement("itunes:image");
                                            xw.WriteAttributeString("href", image);
                                        xw.WriteEndElement();                                        
                                        xw.WriteStartElement("itunes:category");
                                            xw.WriteAttributeString("text", "Technology");
                                            xw.WriteStartElement("itunes:category");
                                                xw.WriteAttributeString("text", "Podcasting");
                                            xw.WriteEndElement();
                                        xw.WriteEndElement();
                                        }
                            } else if (!(Convert.ToInt32(feed.get("leafNodes")) != 0 && 
                                    i < list.numElements -1 && 
                                    (int)list[i+1].get("depth") > (int)a.get("depth"))) {
                                
                                // write section
                                string link1 = app.resMgr.resolve(string.Format(
                                    "{0}$CmpSetting(sitePath)$/articles/{1}_{2}.aspx", href, 
                                    rssUniqueId, a.get("uniqueId")));
                                // The item date is the current time by default. When both count
                                // dates exist, the flag picks updated or created, and finally a
                                // set publishDate overrides both.
                                DateTime articleDate = DateTime.Now;
                                if (a.get("counts.dateCreated") != null && 
                                        a.get("counts.dateUpdated") != null) 
                                {
                                    if (useLastUpdateAsFeedDate) articleDate = 
                                        (DateTime)a.get("counts.dateUpdated"); 
                                         else articleDate = 
                                        (DateTime)a.get("counts.dateCreated");
                                }                                
                                if (a.get("publishDate") != null && (DateTime)a.get("publishDate") != DateTime.MinValue) 
                                    articleDate = (DateTime)a.get("publishDate");
                                string desc = a.get("summary").ToString();
                                // Body replaces summary only when useBodyAsDescription is set,
                                // which is also when full details were requested.
                                if (useBodyAsDescription) desc = a.get("body").ToString();
                                // link and guid both hold link1, the resource manager's expansion
                                // of href. That text is joined to the sitePath company setting and
                                // an article address built from rssUniqueId and the article's
                                // uniqueId.
                                xw.WriteStartElement("item");
                                    xw.WriteElementString("title", a.get("title").ToString());
                                    xw.WriteElementString("link", link1);
                                    xw.WriteElementString("guid", link1);
                                    xw.WriteElementString("description", desc);
                                    xw.WriteElementString("pubDate", GetRFC822Date(articleDate));
                                xw.WriteEndElement();                                        

                                // With podcast tags on, files from the article's first attachment
                                // group become enclosure items. They are written after the
                                // article's own item, as siblings inside the channel.
                                if (includePodCastTag) {
                                    res = app.ruleMgr.execute("getArticleAttachmentGroupsWithFiles", a.get("id") as Guid );
                                    IBizObjList attachGroupList = res.CallResults as IBizObjList;
                                    if (attachGroupList.numElements > 0) {
                                        IBizObjList attachList=attachGroupList[0].get("files") as IBizObjList;
                                        for (int j = 0; j < attachList.numElements; j ++) {
                                            IBizObj file = attachList[j];
                                            // collect attachments and schedule inside <item> element
                                            mediaType mt = calcMediaType(file.get("filePathName").ToString());
                                            if (file != null && mt != mediaType.NotSupported) {
                                                xw.WriteStartElement("item");
                                                    // add enclosure
                                                    xw.WriteStartElement("enclosure");
                                                        // Backslashes in fileUrl become forward slashes
                                                        // before it is joined to href.
                                                        xw.WriteAttributeString("url", string.Format("{0}/{1}", 
                                                            href, 
                                                            file.get("fileUrl").ToString().Replace("\\", "/")));
                                                        // Length is in bytes, derived from the file's size
                                                        // text: "2 MB" gives 2097152.
                                                        xw.WriteAttributeString("length", calcLength(file.get("size").ToString()));
                                                        // MIME type by media kind: .mp3 is audio/mpeg, .mp4
                                                        // and .wmv are video/mp4, .mov is video/quicktime
                                                        // and .pdf is application/pdf.
                                                        xw.WriteAttributeString("type", (
                                                            mt == mediaType.Audio ? "audio/mpeg" : (
                                                            mt == mediaType.Video ? "video/mp4" : 
                                                            (mt == mediaType.Quicktime ? "video/quicktime" : "application/pdf"))));                                                                                                    
                                                    xw.WriteEndElement();                                

                                                    xw.WriteElementString("category", "Podcasts");
                                                    xw.WriteElementString("itunes:author", 
                                                        a.get("publishAuthorName").ToString());
                                                    xw.WriteElementString("itunes:subtitle", 
                                                        a.get("title").ToString());
                                                    xw.WriteElementString("itunes:summary", 
                                                        a.get("summary").ToString());
                                                    xw.WriteElementString("itunes:explicit", "No");
                                                    // Duration is derived from the same size text
                                                    // through calcDuration.
                                                    xw.WriteElementString("itunes:duration", calcDuration(file.get("size").ToString()));
                                                    // Convert.ToString turns a null keyword into an
                                                    // empty string.
                                                    xw.WriteElementString("itunes:keywords", 
                                                        Convert.ToString(a.get("keyword")));
                                                    
                                                xw.WriteEndElement();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    
                    // close rss and channel tags
                    xw.WriteEndElement();
                    // The second end closes rss, the root opened first.
                    xw.WriteEndElement();
                    // Closing the XML writer flushes its buffered output into the StringWriter
                    // before the text is read.
                    xw.Close();
                    sw.Close();
                
                    // return xml feed
                    xml = sw.ToString();
                }
                return xml;
            } catch (Exception ex) {
                throw ex;
                }
            }
            
            /// <summary>
            /// The kinds of enclosure recognised. NotSupported marks files to skip.
            /// </summary>
            private enum mediaType {
                Audio, 
                Video,
                PDF,
                Quicktime,                
                NotSupported
                };

            /// <summary>
            /// Uses the text from the last dot on, lower-cased: "Talk.Part1.MP3" gives ".mp3" and
            /// so Audio. A null, empty or dotless path is NotSupported.
            /// </summary>
            private mediaType calcMediaType(string path) {
                if (path == null || path.Length == 0 || !path.Contains(".")) 
                    return mediaType.NotSupported;
                string extension = path.Substring(path.LastIndexOf(".")).ToLower();
                if (extension.Equals(".mp3")) return mediaType.Audio;
                else if (extension.Equals(".mp4") || extension.Equals(".wmv")) return mediaType.Video;
                else if (extension.Equals(".mov")) return mediaType.Quicktime;
                else if (extension.Equals(".pdf")) return mediaType.PDF;
                else return mediaType.NotSupported;
                }
                    
            /// <summary>
            /// Turns size text into bytes. A single token is returned unchanged. Otherwise the
            /// number is multiplied by 1024 when the second token is kb in any case, and by 1048576
            /// for any other unit: "1.5 MB" gives 1572864 and "512 kb" gives 524288. Null or empty
            /// text gives "0".
            /// </summary>
            private string calcLength(string val) {
                // good for kb and mb string
                if (val == null || val.Length == 0) return "0";
                string[] parts = val.Split(new char[] { ' ' });
                if (parts.Length == 1) return parts[0];
                int lengthMultiplier = 1048576; // 1024 * 1024
                if (parts[1].ToLower().Trim().Equals("kb")) lengthMultiplier = 1024;
                double length = Convert.ToDouble(parts[0]);
                return (length * lengthMultiplier).ToString();
                }
                
            /// <summary>
            /// Formats the first token with at least two integer and exactly two decimal digits,
            /// then swaps '.' for ':'. For example, "3.5 MB" gives "03.50" and so "03:50". Null or
            /// empty text gives "0".
            /// </summary>
            private string calcDuration(string strval) {
                // assume seconds
                if (strval == null || strval.Length == 0) return "0";
                string[] parts = strval.Split(new char[] { ' ' });
                return Convert.ToDouble(parts[0]).ToString("00.00").Replace('.', ':');
            }
        
            /// <summary>
            /// Output has the form ddd, dd MMM yyyy HH:mm:ss, then a sign, two hour digits and 00,
            /// so an offset of -5 hours ends in -0500. Day and month names follow the current
            /// culture.
            /// </summary>
            private static string GetRFC822Date(DateTime date) {
                // MinValue is treated as unset and replaced by the current time.
                if (date.Equals(DateTime.MinValue)) date = DateTime.Now;
                // The offset is the local zone's at the current moment, not at date. Only whole
                // hours are kept, so +5:30 yields +0500.
                TimeSpan zoneSpan = TimeZone.CurrentTimeZone.GetUtcOffset(System.DateTime.Now);
                
                int zoneOffset = zoneSpan.Hours;
                String timeZone = "+" + zoneOffset.ToString().PadLeft(2, '0');
                // Negative hours are made positive so the sign is written once: -8 becomes "-08".
                if (zoneOffset < 0) {
                    zoneOffset = zoneOffset * -1;
                    timeZone = "-" + zoneOffset.ToString().PadLeft(2, '0');
                }
                
                // PadRight appends two zero minute digits to the three-character sign-and-hours
                // text.
                return date.ToString("ddd, dd MMM yyyy HH:mm:ss " + timeZone.PadRight(5, '0'));
            }        

    }
}
