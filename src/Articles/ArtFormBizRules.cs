/*
 * Handles users' responses to article forms: it lists responses for the active company, deletes
 * one, validates and saves a submitted form, and adds per-article notification names.
 * updateUserArtFormData parses the form XML, runs a validator named inside each attribute name,
 * and saves only when no validator returns a message. When the form is saved, validated attributes
 * are renamed to their bare field class. The user and time are then set, the response is added or
 * updated, and two asynchronous notifications are sent unless the context turns them off. The
 * article-specific notification name built there matches the names addSpecificArtFormNotifications
 * adds.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections.Generic;


using Swaf;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizRule;
using Alronia;
using swcmn = Swaf.Cmn;

using System.Xml.XPath;
using Guid = Swaf.BGuid.Guid;

namespace Articles
{
  public class ArtFormBizRules : BaseBizRules
  {
    /// <summary>
    /// Splits an attribute name into field class, validator nickname and an optional data type,
    /// e.g. "email_req_string" gives "email", "req", "string"; "a_b_c_d" gives data type "c_d", and
    /// "name_req" leaves the third group unmatched.
    /// </summary>
    protected static Regex s_fieldNameRegex = new Regex(@"^([^_]+)_([^_]+)(?:_(.+))?");

    public IBizObjList getUserArtFormResponses(Swaf.IApplication app, IRuleContext context,
      Guid articleId)
    {
      FlexiMap p = new FlexiMap();
      p["companyId"] = ActiveCompanyId;
      // The result is returned as is when it is not a list, and every company response is kept
      // when articleId is null.
      IBizObjList list = app.appData.get("DA.Articles.GetArtFormUserResponses", p) as IBizObjList;
      // The query answers the whole company, so only the given article's responses are kept.
      if (list != null && articleId != null)
        for (int i = list.numElements - 1; i >= 0; --i)
          if (!articleId.Equals(list[i].get("article.id")))
            list.removeAt(i);
      return list;
    }

    public void deleteUserArtFormResponse(Swaf.IApplication app, IRuleContext context,
      Guid responseId)
    {
      FlexiMap p = new FlexiMap();
      p["id"] = responseId;
      app.appData.put("DA.Articles.DeleteArtFormUserResponse", p);
    }

    public List<string[]> updateUserArtFormData(Swaf.IApplication app, IRuleContext context,
      IBizObj artFormData)
    {
      // Stays null until the first validator complaint, so a null return means the form passed and
      // was saved.
      List<string[]> validationMessages = null;

      // Keyed by field class, so if two attributes share a class only the last one seen is
      // renamed.
      Dictionary<string, XmlAttribute> specialAttrs = null;

      XmlDocument doc = new XmlDocument();
      // formData must be a well-formed XML string; LoadXml throws otherwise and nothing is saved.
      doc.LoadXml((string)artFormData.get("formData"));
      IClassFactory validatorFactory = app.factories["ArtFormValidators"];
      // The attribute collection is only read inside this loop; renames are collected in
      // specialAttrs and applied afterwards so the indexes stay valid.
      for (int i = 0; i < doc.DocumentElement.Attributes.Count; i++)
      {
        XmlAttribute attr = doc.DocumentElement.Attributes[i];
        // Attributes ending in ".title" are display labels for their field, not fields themselves.
        if (attr.Name.EndsWith(".title"))
          continue;
        Match m = s_fieldNameRegex.Match(attr.Name);
        if (m.Success)
        {
          string title = doc.DocumentElement.GetAttribute(attr.Name + ".title");
          string fieldClass = m.Groups[1].Value;
          string validatorsStr = m.Groups[2].Value;
          string dataType = m.Groups[3].Value;

          // Names whose middle segment is not a registered validator nickname are neither
          // validated nor renamed.
          if (validatorFactory.entries.Contains(validatorsStr))
          {
            IFormFieldValidator validator = validatorFactory.createFromNickName(validatorsStr) as IFormFieldValidator;
            if (validator != null)
            {
              string msg = validator.validate(attr.Value, dataType);
              if (msg != null)
              {
                if (validationMessages == null)
                  validationMessages = new List<string[]>();
                validationMessages.Add(new string[] { title, msg });
              }

              if (specialAttrs == null)
                specialAttrs = new Dictionary<string, XmlAttribute>();
              // Recorded whether or not validation failed; the rename only takes effect when the
              // whole form passes.
              specialAttrs[fieldClass] = attr;
            }
          }
        }
      }

      // Any validation message skips renaming, saving and notification, and the messages are
      // returned instead.
      if (validationMessages == null)
      {
        if (specialAttrs != null)
        {
          foreach (KeyValuePair<string, XmlAttribute> keypairValue in specialAttrs)
          {
            // Removing and re-adding turns "email_req_string" into "email" with the same value.
            doc.DocumentElement.Attributes.Remove(keypairValue.Value);
            doc.DocumentElement.SetAttribute(keypairValue.Key, keypairValue.Value.Value);
          }
          // formData is rewritten only when some attribute was renamed.
          artFormData.put("formData", doc.DocumentElement.OuterXml);
        }
        artFormData.put("form", doc.DocumentElement);
        artFormData.put("user", CurrentUser);
        artFormData.put("lastUpdated", DateTime.UtcNow);

        if (artFormData.isNew)
          app.appData.put("DA.Articles.AddArticleFormUserResponse", artFormData);
        else
          app.appData.put("DA.Articles.UpdateArticleFormUserResponse", artFormData);

        // Notifications fire when NotifyObservers is absent or true.
        if (Swaf.Cmn.IsTrue(context.get("NotifyObservers")) || context.get("NotifyObservers") == null)
        {
          //Notify that artform response was updated.
          context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "ArtFormDataSubmited", artFormData });
          // A second, article-specific event is named with the article's uniqueId.
          context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "ArtFormDataSubmited:" + artFormData.get("article.uniqueId"), artFormData });
        }
      }
      return validationMessages;
    }


    /// <summary>
    /// Appends one "ArtFormDataSubmited:&lt;uniqueId&gt;" notification name to the incoming list
    /// for each article the query returns.
    /// </summary>
    public IBizObjList addSpecificArtFormNotifications(Swaf.IApplication app, IRuleContext context,
      object resultValue, object[] inputParams)
    {
      IBizObjList list = resultValue as IBizObjList;

      FlexiMap fm = new FlexiMap();
      fm["objectTreeName"] = "Articles";
      fm["parentId"] = null;
      fm["entireTree"] = true;

      fm["listDetailLevel"] = DetailLevel.basicDetails;
      IBizObj filterSortOptions = app.bizObjMgr.create("FilterSortOptions");
      IBizObjList filters = filterSortOptions.get("filterOptions") as IBizObjList;

      IBizObj filter = filters.insertNew();
      filter.put("field", "a.metaType");
      filter.put("criteria", "=");
      filter.put("value", "-ArtForm");

      // Searches the whole Articles tree at basic detail, filtered on the article metaType.
      IResults res = context.RuleGroup.execute(context, "getArticles", fm, filterSortOptions);
      IBizObjList articles = res.CallResults as IBizObjList;

      if (articles != null)
      {
        foreach (IBizObj article in articles)
        {
          IBizObj add = list.insertNew();
          add.put("name", "ArtFormDataSubmited:" + article.get("uniqueId"));
        }
      }
      return list;
    }

    public IBizObj getUserArtFormData(Swaf.IApplication app, IRuleContext context, object articleId)
    {
      return null;
    }
  }
}
