/*
 * Builds calendar data about article sets from the rows returned by the
 * DA.Articles.ArticleSetUpdateDates data call. The same firstDate/lastDate map serves as the query
 * parameters and as an inclusive day filter. Each row's dateCreated and dateUpdated are cut to
 * midnight before they are compared, so a change at 14:30 on the last day still passes the <=
 * test. One method totals creations and updates per day, and the other lists a detail entry per
 * changed article per day. Both return a date-keyed index of the list they build.
 */
using System;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;

namespace Articles
{
    public class ArticleCalendarSupportBizRules
    {
        /// <summary>
        /// Counting happens in two passes over the same rows. Creations are counted first, then
        /// updates, which look up the day entries made by the first pass through the date index.
        /// </summary>
        public IBizObjList getArticleSetUpdateDates(IApplication app, IRuleContext context, FlexiMap dates)
        {
            // The casts require both keys to hold DateTime values.
            DateTime first = (DateTime)dates["firstDate"];
            DateTime last = (DateTime)dates["lastDate"];

            IBizObjList results = app.bizObjMgr.createList("ArticleSetUpdateDateInfo");

            IKeyedBizObjList idx = results.getIndex("date");

            IBizObjList details = app.appData.get("DA.Articles.ArticleSetUpdateDates", dates) as IBizObjList;

            // With no rows, the empty indexed list is returned.
            if (details != null && details.numElements > 0)
            {
                IBizObj tmp = null;

                foreach (IBizObj bo in details)
                {
                    DateTime d = (DateTime)bo.get("dateCreated");
                    d = new DateTime(d.Year, d.Month, d.Day);

                    if (d >= first && d <= last)
                    {
                        // A new day entry is started whenever this row's day differs from the last
                        // counted one. Rows created on the same day therefore add to one entry
                        // only when they arrive next to each other.
                        if (tmp == null || !((DateTime)tmp.get("date")).Equals(d)) 
                        {
                            tmp = idx.insertNew();
                            tmp.put("date", d);
                        }
                        // The count is read back from the entry and stored again, incremented by
                        // one.
                        int created = (int)tmp.get("created");
                        tmp.put("created", ++created);                        
                    }
                }

                // Refreshing makes the entries inserted above findable by date before the update
                // pass searches for them.
                idx.refresh();

                foreach (IBizObj bo in details)
                {
                    DateTime d = (DateTime)bo.get("dateUpdated");
                    d = new DateTime(d.Year, d.Month, d.Day);

                    if (d >= first && d <= last)
                    {
                        tmp = idx.find(d,false);
                        // A day with updates but no creations gets its own entry here. The refresh
                        // lets later rows for that day find it.
                        if (tmp == null)
                        {
                            tmp = idx.insertNew();
                            tmp.put("date", d);
                            idx.refresh();
                        }
                        int updated = (int)tmp.get("updated");
                        tmp.put("updated", ++updated);
                    }
                }               
            }

            // The index is returned rather than the list it was taken from.
            return idx;
        }

        /// <summary>
        /// Produces one detail entry for each article created in range and one for each article
        /// updated in range. An update is skipped when it falls on the same day of the year as that
        /// article's created entry. The result comes back indexed by date.
        /// </summary>
        public IBizObjList getArticleSetUpdateDetailsDates(IApplication app, IRuleContext context, FlexiMap dates)
        {
            DateTime first = (DateTime)dates["firstDate"];
            DateTime last = (DateTime)dates["lastDate"];

            IBizObjList articles = app.appData.get("DA.Articles.ArticleSetUpdateDates", dates) as IBizObjList;
            IBizObjList details = app.bizObjMgr.createList("ArticleSetUpdateDateDetailsInfo");

            if (articles != null && articles.numElements > 0)
            {
                IBizObj n = null;

                foreach (IBizObj bo in articles)
                {
                    DateTime d = (DateTime)bo.get("dateCreated");
                    d = new DateTime(d.Year, d.Month, d.Day);

                    if (d >= first && d <= last)
                    {
                        n = details.insertNew();
                        n.put("date", d);
                        n.put("change", "created");
                        n.put("name", bo.get("name"));
                        n.put("description", bo.get("shortDescription"));                        
                        // setId and albumId both take the article id. albumId is the key the
                        // update pass searches on.
                        n.put("setId", bo.get("id"));
                        n.put("albumId", bo.get("id"));
                        n.put("mediaCacheName", bo.get("mediaCacheName"));
                        // The thumbnail path joins the media cache name and the highlight
                        // picture's name under /img/.../Thumbnail/.
                        n.put("image", string.Format("/img/{0}/Thumbnail/{1}", bo.get("mediaCacheName"), bo.get("highlightPicture.name")));
                        n.put("groupId", bo.get("groupId"));

                    }
                }

               // Indexing by albumId lets each updated article find its created entry.
               IKeyedBizObjList idx = details.getIndex("albumId");

                foreach (IBizObj bo in articles)
                {
                    DateTime d = (DateTime)bo.get("dateUpdated");
                    d = new DateTime(d.Year, d.Month, d.Day);

                    if (d >= first && d <= last)
                    {
                        n = idx.find((IComparable)bo.get("id"), false);
                        // Only DayOfYear is compared, so the years of the two dates play no part.
                        if (n == null || ((DateTime)n.get("date")).DayOfYear != d.DayOfYear)
                        {
                            // Updated entries set albumId but no setId, and they copy
                            // articleGroupId rather than groupId.
                            n = details.insertNew();
                            n.put("date", d);
                            n.put("change", "updated");
                            n.put("name", bo.get("name"));
                            n.put("description", bo.get("shortDescription"));
                            n.put("albumId", bo.get("id"));
                            n.put("mediaCacheName", bo.get("mediaCacheName"));
                            n.put("image", string.Format("/img/{0}/Thumbnail/{1}", bo.get("mediaCacheName"), bo.get("highlightPicture.name")));
                            n.put("articleGroupId", bo.get("articleGroupId"));
                        }
                    }
                }

            }

            return details.getIndex("date");
        }
    }
}
