/*
 * Crawls contact detail pages and the pages they link to, turning regex matches into Contact and
 * Article business objects. spiderScarfContact fetches one contact page and creates the contact if
 * none is stored under its external id. For each connector it finds linked elements and runs the
 * rule named scarfContactConnector on each one, either directly or through a rule group.
 * scarfContactConnector builds an article for the element, associates it with the contact and, for
 * each of its own connectors, runs spiderScarfContact on the linked contacts until currentDepth
 * reaches maxDepth. Every call shares one scarfInfo object holding the settings, the runtime sets
 * of seen ids and the counters, and writes to it are taken under a Monitor lock on scarfInfo.
 * associateAllKnowContacts walks every stored contact's page again and links it to articles that
 * already exist.
 */
namespace Contacts
{
  using System;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;

  using Swaf;
  using Swaf.BizRule;
  using Swaf.BizObj;
  using Swaf.Container;
  using Guid = Swaf.BGuid.Guid;
	
  using Alronia;
  
  public class ContactScarfingBizRules : Alronia.BaseDataScarfBizRules
  {
    /// <summary>
    /// Crawls one contact and, below maxDepth, its connectors; the outermost caller is expected to
    /// pass currentDepth below maxDepth and a scarfInfo whose runtime.startTime is still
    /// DateTime.MinValue.
    /// </summary>
    public void spiderScarfContact(IApplication app, IRuleContext context, IBizObj scarfInfo, string contactId, int maxDepth, int currentDepth)
    {
      DateTime timeBegin = DateTime.Now;
      bool startedHere = false;
      // Only the first call to find startTime unset records it, so startedHere is true only for
      // the outermost call, and only that call writes runtime.endTime.
      if (0 == DateTime.MinValue.CompareTo(scarfInfo["runtime.startTime"]))
      {
        startedHere = true;
        scarfInfo["runtime.startTime"] = timeBegin; //whenever the activity started.
      }

      IMap contacts = scarfInfo["runtime.uniqueContacts"] as IMap; // Keep track of contacts we've found already.
      // Ids already in runtime.uniqueContacts end this call at once, which stops the mutual
      // recursion with scarfContactConnector from looping. An id is added to the set only at the
      // point below where a new contact is created.
      if (contacts.containsField(contactId))
        return;

      IMap appDataParams = new FlexiMap();
      appDataParams["extId"] = contactId;
      // A null result means no stored contact has this external id, and only then is the page
      // parsed for contact details.
      IBizObj contact = app.appData["DA.Contacts.GetContactByExtId", appDataParams] as IBizObj;

      string contactDetailsPageUrl = (string)scarfInfo["contactDetailsPageUrl"];
      contactDetailsPageUrl = contactDetailsPageUrl.Replace("$extId$", contactId);

      // The page is fetched even for a known contact because its text is still needed to follow
      // connectors; a null result skips both parsing and spidering.
      string fullText = getPageText(contactDetailsPageUrl, scarfInfo);
      if (contact == null)
      {
        Regex baseContactDetailsRegex = new Regex((string)scarfInfo["baseContactDetailRegex"],
              RegexOptions.Singleline);
        Match baseContactDetailMatch = baseContactDetailsRegex.Match(fullText ?? "");

        if (baseContactDetailMatch.Success)
        {
          string name = baseContactDetailMatch.Groups["fullName"].Value;
          string birthDate = baseContactDetailMatch.Groups["birthDate"].Value;
          string imgId = baseContactDetailMatch.Groups["imgId"].Value;

		  bool lockTaken = false;
		  try
		  {
			// Enter the critical section.
			Monitor.Enter(scarfInfo, ref lockTaken);
			contacts[contactId] = name;
          }
          finally
          {
				// Leave the critical section.
				if (lockTaken) Monitor.Exit(scarfInfo);
          }

          // When there is no single birthDate group, a date is built from the day, month and year
          // groups, but only if all three are non-empty; for example "March", "5" and "1970" give
          // "March 5, 1970".
          if (Cmn.IsEmpty(birthDate))
          {
            string day = baseContactDetailMatch.Groups["birthDateDay"].Value;
            string month = baseContactDetailMatch.Groups["birthDateMon"].Value;
            string year = baseContactDetailMatch.Groups["birthDateYear"].Value;
            if (!Cmn.IsEmpty(day) && !Cmn.IsEmpty(month) && !Cmn.IsEmpty(year))
              birthDate = string.Format("{0} {1}, {2}", month, day, year);
          }

          contact = app.bizObjMgr.create("Contact");
          contact["id"] = new Guid();
          contact["extId"] = contactId;
			
          // The name is split on single spaces. The first part becomes firstName and every later
          // part is joined into lastName. For "Mary Ann Lee" the loop gives "Ann" at i=1 and "Ann
          // Lee" at i=2. A one-word name sets only firstName.
          string[] nameParts = name.Split(' ');
          if (nameParts.Length >= 1)
            contact["firstName"] = nameParts[0];
          if (nameParts.Length == 2)
            contact["lastName"] = nameParts[1];
          else if (nameParts.Length > 2)
          {
            for (int i = 1; i < nameParts.Length; ++i)
            {
              contact["lastName"] = (i == 1 ? "" : contact["lastName"] + " ") + nameParts[i];
            }
          }
          contact["type.id"] = scarfInfo["contactType"];

          // The new contact is saved through the updateContact rule before the shared counter is
          // bumped.
          app.ruleMgr.execute("updateContact", contact, false);
		  
		  lockTaken = false;
		  try
		  {
			// Enter the critical section.
			Monitor.Enter(scarfInfo, ref lockTaken);
            // Parallel rule calls share scarfInfo, so this read-modify-write of the counter is
            // done under the lock.
            scarfInfo["runtime.totalNewContactsFound"] = (int)scarfInfo["runtime.totalNewContactsFound"] + 1;
          }
          finally
          {
				// Leave the critical section.
				if (lockTaken) Monitor.Exit(scarfInfo);
          }
        }
        else
        {
          // When the base regex does not match, nothing is created and the id is not added to the
          // seen set, so a later call for the same id fetches the page again.
          writeTrace(app, scarfInfo, "<ContactScarf id='{0}' event='contactScarfPageSearchFailure' url='{1}' contactId='{2}' />",
                      scarfInfo["id"], contactDetailsPageUrl, contactId);
        }
      }

      // Connectors are followed for both new and already stored contacts, but only when the page
      // text was fetched.
      if (null != fullText) //got the data, now look for connections and spider into those deeper as needed.
      {
        if (currentDepth < maxDepth)
        {
          IBizObjList connections = scarfInfo["connectors"] as IBizObjList;
          IRuleGroup ruleGroup = null;

          if (null != connections)
          {
            foreach (IBizObj connector in connections)
            {
              Regex sectionRegex = new Regex((string)connector["sectionRegex"],
                                      RegexOptions.Singleline);
              Regex elementRegex = new Regex((string)connector["elementRegex"],
                                      RegexOptions.Singleline);

              Match sectionMatch = sectionRegex.Match(fullText);
              if (sectionMatch.Success)
              {
                IBizObjList articles = app.bizObjMgr.createList("Article");

                MatchCollection elementMatches = elementRegex.Matches(sectionMatch.Value);
                if (elementMatches.Count > 0)
                {
                  foreach (Match elementMatch in elementMatches)
                  {
                    string extId = elementMatch.Groups["extId"].Value;
                    string title = fixupTitle(elementMatch.Groups["name"].Value);
                    string parentExtId = elementMatch.Groups["parentExtId"].Value;

                    // Titles wrapped in double quotes, for example "\"Foo\"" once decoded, are
                    // skipped.
                    bool ignore = title.StartsWith("\"") && title.EndsWith("\"");
                    if (!ignore)
                    {
                      // The array follows scarfContactConnector's parameters after app and
                      // context. contact is null when no contact was stored and the base regex
                      // failed.
                      object[] parameters = { scarfInfo, connector, extId, maxDepth, currentDepth + 1, contact };
                      // When useParallel is true, the first element starts a rule group and each
                      // later element is queued on that same group.
                      if (false == (bool)scarfInfo["useParallel"])
                        app.ruleMgr.execute("scarfContactConnector", parameters);
                      else
                        if (null == ruleGroup)
                          ruleGroup = app.ruleMgr.executeAsync("scarfContactConnector", null, null, parameters);
                        else
                          ruleGroup.executeAsync("scarfContactConnector", null, null, parameters);
                    }
                  }
                }
              }
            }
          }
          // Waiting here makes sure every queued connector call has finished before endTime is
          // written.
          if (null != ruleGroup)
            ruleGroup.waitForCompletion(true);

          // endTime is set only on this path, so a run whose outermost page fetch fails, or that
          // starts with currentDepth at maxDepth, records no end time.
          if (startedHere)
          {
            DateTime timeEnd = DateTime.Now; //when it's finished...
            scarfInfo["runtime.endTime"] = timeEnd;
          }
        }
      }
    }

    /// <summary>
    /// Decodes three hex character references: quote, apostrophe and ampersand. The ampersand is
    /// decoded last, so "&amp;#x26;#x22;" becomes the literal "&amp;#x22;" and not a quote.
    /// </summary>
    protected string fixupTitle(string title)
    {
      return title.Replace("&#x22;", "\"").Replace("&#x27;", "'").Replace("&#x26;", "&");
    }

    /// <summary>
    /// Fetches the data point's own detail page for this extId and returns the first capture group
    /// of its regex, or "" when the fetch fails or nothing matches.
    /// </summary>
    public string getDataPoint(IApplication app, IRuleContext context, IBizObj scarfInfo, IBizObj dataPoint, string extId)
    {
      string dataPointValue = "";

      string pageUrl = (string)dataPoint["detailUrl"];
      pageUrl = pageUrl.Replace("$extId$", extId);

      string contactPageText = getPageText(pageUrl, scarfInfo);

      Regex regex = new Regex((string)dataPoint["elementRegex"], RegexOptions.Singleline);
      Match match = regex.Match(contactPageText ?? "");
      if (match.Success)
      {
          dataPointValue = match.Groups[1].Value;     
      }

      return dataPointValue;
    }

    // This isn't ideal -- we should start on a page and spider out from there -- spider down
    // _and_up , and spider along the way to other pages as well -- then associates will
    // be complete and we won't need such a nasty routine like this.
    public void associateAllKnowContacts(IApplication app, IRuleContext context, IBizObj scarfInfo)
    {
      // App data call to get all contacts (and extrenal id)
      IBizObjList contacts = app.appData["DA.Contacts.GetContacts", context] as IBizObjList;
      // For each stored contact that has an extId, its page is fetched again and each connector
      // element is matched to an existing article. No articles are created here, and elements
      // without an article are skipped.
      foreach (IBizObj contact in contacts)
      {
        string contactId = (string)contact["extId"];

        if (Cmn.IsEmpty(contactId))
          continue;

        string contactDetailsPageUrl = (string)scarfInfo["contactDetailsPageUrl"];
        contactDetailsPageUrl = contactDetailsPageUrl.Replace("$extId$", contactId);

        string fullText = getPageText(contactDetailsPageUrl, scarfInfo);

        IBizObjList connections = scarfInfo["connectors"] as IBizObjList;
        IRuleGroup ruleGroup = null;

        if (null != connections)
        {
          foreach (IBizObj connector in connections)
          {
            Regex sectionRegex = new Regex((string)connector["sectionRegex"],
                                    RegexOptions.Singleline);
            Regex elementRegex = new Regex((string)connector["elementRegex"],
                                    RegexOptions.Singleline);

            Match sectionMatch = sectionRegex.Match(fullText ?? "");
            if (sectionMatch.Success)
            {
              IBizObjList articles = app.bizObjMgr.createList("Article");

              MatchCollection elementMatches = elementRegex.Matches(sectionMatch.Value);
              if (elementMatches.Count > 0)
              {
                foreach (Match elementMatch in elementMatches)
                {
                  string extId = elementMatch.Groups["extId"].Value;
                  string title = fixupTitle(elementMatch.Groups["name"].Value);
                  string parentExtId = elementMatch.Groups["parentExtId"].Value;
                  // This must build the same "{scarfId}_{connectorId}_{extId}" key that
                  // scarfContactConnector uses, or stored articles will not be found.
                  string uniqueTitle = string.Format("{0}_{1}_{2}", scarfInfo["id"], connector["id"], extId);

                  Guid articleId = app.ruleMgr.execute("getArticleIdFromUniqueTitle",
                                                  uniqueTitle, "Articles").CallResults as Guid;

                  if (articleId != null)
                  {
                    // check for existing association
                      IMap appDataParams = new FlexiMap();
                      appDataParams[ "relatedItemId" ] = contact["id"];
                      appDataParams[ "associationName" ] = connector["id"];
                      appDataParams[ "articleId" ] = articleId;
                    
                      // An association is created only when none exists for this contact,
                      // connector id and article, so repeated runs add no duplicates.
                      IBizObj contactArticle = app.appData[ "DA.Articles.CheckArticleAssociatedWithIdName", appDataParams] as IBizObj;
                    if (null == contactArticle)
                    {
                      IResults results = app.ruleMgr.execute( "createArticleAssociation", appDataParams);
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Makes sure an article exists for one connector element, links it to contact, and below
    /// maxDepth runs spiderScarfContact on contacts linked from the element's page.
    /// </summary>
    public void scarfContactConnector(IApplication app, IRuleContext context, IBizObj scarfInfo, IBizObj connectorInfo, string extId, int maxDepth, int currentDepth, IBizObj contact)
    {
      string resultText = null; //no data returned.

      // For example, scarf id "S1", connector id "movies" and extId "42" give "S1_movies_42",
      // which is the article's uniqueTitle.
      string uniqueTitle = string.Format("{0}_{1}_{2}", scarfInfo["id"], connectorInfo["id"], extId);
      IMap articles = scarfInfo["runtime.uniqueConnectors"] as IMap; // Keep track of connectors we've found already.

      Guid conArticleId = null;
      // The seen set is keyed by extId alone, so a repeated extId returns before any fetch,
      // article work or association with contact.
      if (articles.containsField(extId))
      {
      		return;
      }
      else if (conArticleId == null)
      {
        // If an article with this uniqueTitle is already stored, it is reused and no new article
        // is built.
        conArticleId = app.ruleMgr.execute("getArticleIdFromUniqueTitle",
                                                        uniqueTitle, "Articles").CallResults as Guid;
      }

      string elementDetailsUrl = (string)connectorInfo["elementDetailsUrl"];
      elementDetailsUrl = elementDetailsUrl.Replace("$extId$", extId);

      resultText = getPageText(elementDetailsUrl, scarfInfo);
      if (conArticleId == null)
      {
        Regex baseElementDetailsRegex = new Regex((string)connectorInfo["baseElementDetailRegex"],
                                              RegexOptions.Singleline);
        Match baseElementDetailMatch = baseElementDetailsRegex.Match(resultText ?? "");

        if (baseElementDetailMatch.Success)
        {
          //Set up data for article biz obj.
          IBizObj conArticle = app.bizObjMgr.create("Article");

          string conExtId = baseElementDetailMatch.Groups["extId"].Value;
          string parentExtId = baseElementDetailMatch.Groups["parentExtId"].Value;
          string conTitle = fixupTitle(baseElementDetailMatch.Groups["title"].Value);
          string imgId = baseElementDetailMatch.Groups["imgId"].Value;

          //Handle dataPoints.
          IBizObjList dataPoints = connectorInfo["dataPoints"] as IBizObjList;
          if (null != dataPoints)
          {
            foreach (IBizObj dataPoint in dataPoints)
            {
              // An "image" data point downloads the image from its detailUrl with $imgId$ filled
              // in. The file is named by formatting imageNameFormat with uniqueTitle, and that
              // name is stored in the field. When imgId is empty, the field is left unset.
              if ("image".CompareTo((string)dataPoint["dataType"]) == 0)
              {
                if (!Cmn.IsEmpty(imgId))
                {
                  string imageDetailUrl = ((string)dataPoint["detailUrl"]).Replace("$imgId$", imgId);
                  string imageFile = string.Format((string)dataPoint["imageNameFormat"], uniqueTitle);
                  downloadImageIntoCache(app, scarfInfo, imageDetailUrl, imageFile);
                  conArticle[(string)dataPoint["fieldName"]] = imageFile;
                }
              }
              else
              {
                // Every other data point costs one more page fetch through getDataPoint.
                conArticle[(string)dataPoint["fieldName"]] = getDataPoint(app, context, scarfInfo, dataPoint, extId);
              }
            }
          }

          //Handle elementSegments.
          IBizObjList segments = connectorInfo["elementSegments"] as IBizObjList;
          if (null != segments)
          {
            foreach (IBizObj segment in segments)
            {
              Regex elementRegex = new Regex((string)segment["elementRegex"], RegexOptions.Singleline);
              MatchCollection matches = elementRegex.Matches(resultText ?? "");
              if (matches.Count > 0)
              {
                //Loop through tags and create a big string.
                StringBuilder tags = new StringBuilder(150);
                foreach (Match match in matches)
                  tags.Append(match.Groups[1].Value).Append(", ");

                // The first group of every match is joined with ", " and the trailing separator is
                // cut off; for example, matches "a" and "b" give "a, b".
                conArticle[(string)segment["fieldName"]] = tags.Length == 0 ? "" : tags.ToString(0, tags.Length - 2);
              }
            }
          }

          //Create the article biz obj.
          conArticleId = setupConArticleBizObj(context, conArticle, scarfInfo,
            uniqueTitle, parentExtId, conTitle, (string)conArticle["summary"], (string)conArticle["body"], true);

		  // The new article id is recorded under extId inside the lock, so later calls for this
		  // extId return early.
		  bool lockTaken = false;
		  try
		  {
			// Enter the critical section.
			Monitor.Enter(scarfInfo, ref lockTaken);
			articles[extId] = conArticleId;
          }
          finally
          {
				// Leave the critical section.
				if (lockTaken) Monitor.Exit(scarfInfo);
          }
        }
        else
        {
          // On a failed match no article is made, extId is not recorded, and conArticleId stays
          // null, so no association is made either.
          writeTrace(app, scarfInfo, "<ContactScarf id='{0}' event='contactScarfPageSearchFailure' url='{1}' contactId='{2}' />",
                      scarfInfo["id"], elementDetailsUrl, extId);
        }
      }
      else
      {
        bool lockTaken = false;
        try
        {
          // Enter the critical section.
          Monitor.Enter(scarfInfo, ref lockTaken);
          articles[extId] = conArticleId; //It exists so it must have been added by another thread.
        }
        finally
        {
          // Leave the critical section.
          if (lockTaken) Monitor.Exit(scarfInfo);
        }
      }

      // The association is made only when both a contact and an article id exist, and the
      // existence check prevents duplicates.
      if (null != contact && null != conArticleId)
      {
        IMap appDataParams = new FlexiMap();
        appDataParams[ "relatedItemId" ] = contact["id"];
        appDataParams[ "associationName" ] = connectorInfo["id"];
        appDataParams[ "articleId" ] = conArticleId;
                    
        IBizObj contactArticle = app.appData[ "DA.Articles.CheckArticleAssociatedWithIdName", appDataParams] as IBizObj;
        if (null == contactArticle)
        {
          IResults results = app.ruleMgr.execute( "createArticleAssociation", appDataParams);
        }
      }

      // Recursion back into contacts needs the element page text; currentDepth + 1 is passed on so
      // the depth limit holds across both methods.
      if (null != resultText && currentDepth < maxDepth)
      {
        IBizObjList connections = connectorInfo["connectors"] as IBizObjList;
        if (null != connections)
        {
          foreach (IBizObj connector in connections)
          {
            bool containsDetail = true;
            IRuleGroup ruleGroup = null;

            Regex sectionRegex = new Regex((string)connector["sectionRegex"],
                                    RegexOptions.Singleline);
            Regex elementRegex = new Regex((string)connector["elementRegex"],
                                    RegexOptions.Singleline);

            Match sectionMatch = sectionRegex.Match(resultText);
            if (sectionMatch.Success)
            {
              IBizObjList articleList = app.bizObjMgr.createList("Article");

              MatchCollection elementMatches = elementRegex.Matches(sectionMatch.Value);
              if (elementMatches.Count > 0)
              {
                // A maxElements of 0 or less, or one larger than the match count, means every
                // match is used; for example, 5 with 3 matches gives 3, while 2 with 3 matches
                // takes the first 2.
                int maxElements = (int)connector["maxElements"];

                if (maxElements <= 0 || maxElements > elementMatches.Count)
                  maxElements = elementMatches.Count;

                for (int i = 0; i < maxElements; i++)
                {
                  Match elementMatch = elementMatches[i];

                  string childExtId = elementMatch.Groups["extId"].Value;

                  if (containsDetail)
                  {
                    // The array follows spiderScarfContact's parameters after app and context.
                    object[] parameters = { scarfInfo, childExtId, maxDepth, currentDepth + 1 };
                    if (false == (bool)scarfInfo["useParallel"])
                      app.ruleMgr.execute("spiderScarfContact", parameters);
                    else
                      if (null == ruleGroup)
                        ruleGroup = app.ruleMgr.executeAsync("spiderScarfContact", null, null, parameters);
                      else
                        ruleGroup.executeAsync("spiderScarfContact", null, null, parameters);
                  }
                }
              }
            }
            // The wait is done per connector, so each connector's contact calls finish before the
            // next connector's regexes run.
            if (null != ruleGroup)
              ruleGroup.waitForCompletion(true);
          }
        }
      }
    }

    /// <summary>
    /// Builds a three-level parent chain and returns the id of the new element article. The first
    /// level is one root article per scarf, titled with the scarf id. Under it is one context
    /// article per scarf and parent, titled "{scarfId}_{parentId}", so "S1" and "7" give "S1_7".
    /// The element article goes under that context article.
    /// </summary>
    protected Guid setupConArticleBizObj(IRuleContext context, IBizObj obj, IBizObj scarfInfo, string uniqueTitle, object parentId, string title, string summary, string body, bool forceUpdate)
    {
      IApplication app = Application.currentApp;
      
      string conextRootUniqueTitle = string.Format("{0}_{1}", scarfInfo["id"], parentId);

      Guid conArticleId = app.ruleMgr.execute("getArticleIdFromUniqueTitle",
                                                        conextRootUniqueTitle, "Articles").CallResults as Guid;

      if (conArticleId == null) // No root article for this context yet.
      {
        Guid scarfInfoRootArticleId = (Guid)scarfInfo["rootArticleId"];

        // The dirty flag is checked outside the lock and again inside it, so only one thread looks
        // up or creates the root article. A dirty rootArticleId is treated as already resolved.
        if (false == scarfInfo.isDirty("rootArticleId"))
        {
			bool lockTaken = false;
			try
			{
				// Enter the critical section.
				Monitor.Enter(scarfInfo, ref lockTaken);

				if (false == scarfInfo.isDirty("rootArticleId"))
                {
                  scarfInfoRootArticleId = app.ruleMgr.execute("getArticleIdFromUniqueTitle",
                                                            scarfInfo["id"], "Articles").CallResults as Guid;

                  if (null == scarfInfoRootArticleId) // No root article for context yet.
                    scarfInfoRootArticleId = createArticle(context, null, scarfInfo["id"], null, (string)scarfInfo["id"], "", "");

                  scarfInfo["rootArticleId"] = scarfInfoRootArticleId; // So all other article will have the context article as the parent.
                }
			}
			finally
			{
			    // Leave the critical section.
			    if (lockTaken) Monitor.Exit(scarfInfo);
			}
        }

        // The value is read again after the lock because another thread may have set it.
        scarfInfoRootArticleId = (Guid)scarfInfo["rootArticleId"];

        // The context article's title is the parent external id itself, with an empty summary and
        // body.
        conArticleId = createArticle(context, null, conextRootUniqueTitle, scarfInfoRootArticleId, (string)parentId, "", "");
      }
      
      bool lockTaken2 = false;
      try
      {
		 // Enter the critical section.
		 Monitor.Enter(scarfInfo, ref lockTaken2);
         // The counter grows once per call, whether or not a context article was just created.
         scarfInfo["runtime.totalNewArticlesFound"] = (int)scarfInfo["runtime.totalNewArticlesFound"] + 1;
      }
      finally
      {
		// Leave the critical section.
		if (lockTaken2) Monitor.Exit(scarfInfo);
      }
      return createArticle(context, obj, uniqueTitle, conArticleId, title, summary, body);
    }

    /// <summary>
    /// Fills obj, or a new Article when obj is null, with a fresh id and the given tree fields, and
    /// saves it through the context's rule group. It returns the generated id without looking at
    /// the rule's results.
    /// </summary>
    protected Guid createArticle(IRuleContext context, IBizObj obj, object uniqueTitle, Guid parentId,string title, string summary, string body)
    {
      context["delayTranslations"] = true;
      if (obj == null)
        obj = Application.currentApp.bizObjMgr.create("Article");
      Guid artId = new Guid();

      obj["id"] = artId;
      obj["uniqueTitle"] = uniqueTitle;
      obj["treeName"] = "Articles";
      obj["parentId"] = parentId;
      obj["title"] = title;
      obj["summary"] = summary;
      obj["body"] = body;

      IResults rc = context.RuleGroup.execute(context, "updateArticle", obj);

      return artId;
    }
  }
}
