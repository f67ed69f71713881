/*
 * Business rules for contacts, contact types, addresses and address types. Each rule reads or
 * writes storage through app.appData, using named "DA.Contacts.*" operations, and scopes data to
 * ActiveCompanyId. Rules call each other by name through context.RuleGroup.execute. getContacts
 * builds a paged virtual list whose pages and total come from getChunkOfContacts and
 * getContactsCount. updateContact saves a contact and its addresses: it derives the uniqueTitle
 * with calculateContactUniqueTitle, renames linked articles when that title changes, and saves
 * each address through updateAddress. The two static regexes are shared by every call.
 */
using System;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Articles;
using GoogleMap;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.BizObj.Virtual;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Security;
using Alronia;
using Guid = Swaf.BGuid.Guid;

namespace Contacts
{
    public class ContactsBizRules : BaseBizRules
    {
        /// <summary>
        /// Splits a media URL into cache name, scaling and image name, with an optional ".image"
        /// suffix dropped from the name. For "/img/Main/MapPin/pin.png" it gives cacheName "Main"
        /// and imgName "pin.png". For "img/Main/Small/logo.image" the lazy imgName group stops at
        /// "logo" because the suffix group can take ".image" before the end.
        /// </summary>
        private static Regex s_imgRegex = new Regex(@"/?img/(?'cacheName'[^/]+)/(?'scaling'[^/]+)/(?'imgName'.*?)(.image)?$");
        /// <summary>
        /// Matches runs of non-word characters, so Replace with "" keeps only letters, digits and
        /// underscores. For example, "Acme, Inc." becomes "AcmeInc".
        /// </summary>
        private static Regex s_onlyChars = new Regex(@"\W*");

        /// <summary>
        /// Queues an inquiry message and then saves the contact. Any failure, including the null
        /// check, is rethrown wrapped in a ContactsException.
        /// </summary>
        public void addContactInquiry(IApplication app, IRuleContext context, IBizObj contact)
        {
            try
            {
                if (contact == null)
                    throw new ContactsException("error executing addContactInquiry. Contact is null.");

                FlexiMap data = new FlexiMap();
                // The message goes to the active company's configured default email address,
                // together with the contact itself.
                data.put("email", ActiveCompany.get<object>("settings.defaultCompanyEmail"));
                data.put("contact", contact);
                // The message data is put before the contact is saved, so a failing save still
                // leaves the message queued.
                app.appData.put("Messages.Contacts.ContactInquiry", data);

                // false marks this as not coming from a sales order, so a changed uniqueTitle also
                // renames the contact's articles.
                updateContact(app, context, contact, false);
            }
            catch (Exception e)
            {
                throw new ContactsException("error executing addContactInquiry.", e);
            }
        }

        /// <summary>
        /// Makes sure every contact type listed in the "contactOptions.types" configuration exists
        /// for the active company. Types are matched by id, and missing ones are stored under the
        /// active company.
        /// </summary>
        public void checkContactOptions(IApplication app, IRuleContext context)
        {
            try
            {
                FlexiMap criteria = new FlexiMap();
                criteria["companyId"] = ActiveCompanyId;
                IBizObjList contactTypes = app.appData.get("DA.Contacts.GetContactTypes", criteria) as IBizObjList;
                IBizObjList types = app.appData.get("contactOptions.types") as IBizObjList;
                foreach (IBizObj type in types)
                {
                    // A configured type whose id is not among the company's stored types gets
                    // stamped with the company id and inserted. Types already present are left
                    // untouched.
                    if (contactTypes.search("id", type.get<object>("id")) == null)
                    {
                        type.put("companyId", ActiveCompanyId);
                        app.appData.put("DA.Contacts.AddContactType", type);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ContactsException("error executing checkContactOptions", e);
            }
        }

        /// <summary>
        /// Returns the country list with empty criteria, so it is not limited to a company.
        /// </summary>
        public IBizObjList getCountries(IApplication app, IRuleContext context)
        {
            IBizObjList countries = app.appData.get("DA.Contacts.GetCountries",
                new FlexiMap()) as IBizObjList;
            return countries;
        }

        /// <summary>
        /// Returns the states or provinces stored for one country code.
        /// </summary>
        public IBizObjList getCountryStates(IApplication app, IRuleContext context, string countryCode)
        {
            FlexiMap criteria = new FlexiMap();
            criteria["countryCode"] = countryCode;
            IBizObjList states = app.appData.get("DA.Contacts.GetCountryStates",
                criteria) as IBizObjList;
            return states;
        }

        /// <summary>
        /// Loads the company's contact types and gives each one a mapImageUrl that the UI can show.
        /// </summary>
        public IBizObjList getContactTypes(IApplication app, IRuleContext context)
        {
            FlexiMap criteria = new FlexiMap();
            criteria["companyId"] = ActiveCompanyId;
            IBizObjList types = app.appData.get("DA.Contacts.GetContactTypes", criteria) as IBizObjList;
            foreach (IBizObj type in types)
            {
                // A type with its own image gets "/img/{cacheName}/MapPin/{mapImageName}". Any
                // other type gets default.png from the company's default media catalog.
                // updateContactType splits a changed URL of this form back into cacheName and
                // mapImageName with s_imgRegex.
                if (!Cmn.IsEmpty(type.get<object>("mapImageName")))
                    type.put("mapImageUrl", String.Format("/img/{0}/MapPin/{1}", type.get<string>("cacheName"), type.get<string>("mapImageName")));
                else
                    type.put("mapImageUrl", String.Format("/img/{0}/MapPin/default.png", ActiveCompany.get<string>("settings.defaultMediaCatalogName")));
            }
            return types;
        }

        /// <summary>
        /// Passes the caller's criteria object through unchanged, along with the active company id.
        /// </summary>
        public IBizObjList getContactTypesWithCriteria(IApplication app, IRuleContext context, IBizObj criteria)
        {
            FlexiMap data = new FlexiMap();
            data["criteria"] = criteria;
            data["companyId"] = ActiveCompanyId;
            return app.appData.get("DA.Contacts.GetContactTypesWithCriteria", data) as IBizObjList;
        }

        /// <summary>
        /// Backfills a missing update date on the company's contact types. Types are loaded through
        /// the getContactTypes rule.
        /// </summary>
        public void checkContacTypesUpdateDate(IApplication app, IRuleContext context)
        {
            IBizObjList contactTypes = context.RuleGroup.execute(context, "getContactTypes").CallResults as IBizObjList;
            if (contactTypes != null)
            {
                // One timestamp is taken before the loop, so every backfilled type gets the same
                // dateUpdated.
                DateTime date = DateTime.UtcNow;
                foreach (IBizObj ct in contactTypes)
                {
                    // Both a null value and DateTime.MinValue count as missing.
                    if (ct.get<object>("dateUpdated") == null || ct.get<DateTime>("dateUpdated") == DateTime.MinValue)
                    {
                        // Putting the date marks it dirty, so updateContactType keeps this value
                        // instead of stamping its own.
                        ct.put("dateUpdated", date);
                        context.RuleGroup.execute(context, "updateContactType", ct);
                    }
                }
            }
        }

        /// <summary>
        /// Saves a contact type, trying an update first and inserting when nothing was updated.
        /// </summary>
        public void updateContactType(IApplication app, IRuleContext context, IBizObj contactType)
        {
            DateTime now = DateTime.UtcNow;

            // A caller-supplied dateUpdated, such as the one from checkContacTypesUpdateDate, is
            // kept. Otherwise the current UTC time is used.
            if (!contactType.isDirty("dateUpdated"))
                contactType.put("dateUpdated", now);


            //if there is a new map img, update the cacheName and imgName
            if (contactType.isDirty("mapImageUrl"))
            {
                Match m = s_imgRegex.Match(contactType.get<string>("mapImageUrl"));
                // A URL that does not match the image pattern leaves mapImageName and cacheName
                // unchanged.
                if (m.Success)
                {
                    contactType.put("mapImageName", m.Groups["imgName"].Value);
                    contactType.put("cacheName", m.Groups["cacheName"].Value);
                }
            }


            int rv = 0;
            // A new type skips the update call. An existing one whose update reports zero rows
            // falls through to the insert below.
            if (!contactType.isNew)
                rv = app.appData.get<int>("DA.Contacts.UpdateContactType", contactType);

            if (contactType.isNew || rv == 0)
            {
                contactType.put("companyId", ActiveCompanyId);
                // An id the caller set explicitly is kept. Otherwise a new Guid is created for the
                // insert.
                if (!contactType.isDirty("id"))
                    contactType.put("id", new Guid());
                app.appData.put("DA.Contacts.AddContactType", contactType);
            }
        }

        /// <summary>
        /// Deletes a contact type by id only, with no company check in the criteria.
        /// </summary>
        public void deleteContactType(IApplication app, IRuleContext context, Guid id)
        {
            FlexiMap deleteData = new FlexiMap();
            deleteData["id"] = id;
            app.appData.put("DA.Contacts.DeleteContactType", deleteData);
        }

        /// <summary>
        /// Returns a paged, lazily loaded contact list. It normalises the info map that both
        /// callback rules receive.
        /// </summary>
        public IBizObjList getContacts(IApplication app, IRuleContext context, INameAddressSupport info, IBizObj criteria)
        {
            // Default page size when info has no "pageSize". int.TryParse writes 0 to pageSize
            // when the stored value cannot be parsed.
            int pageSize = 25;

            if (info.get<object>("companyId") == null)
                info.put("companyId", ActiveCompanyId);

            // Callers may pass the detail level as text, for example "withProperties". It is
            // converted to the DetailLevel enum that getChunkOfContacts reads with
            // get<DetailLevel>.
            if (info.get<object>("listDetailLevel") is string)
                info.put("listDetailLevel", Enum.Parse(typeof(DetailLevel), info.get<string>("listDetailLevel")));

            if (info.containsField("pageSize"))
                int.TryParse(info.get<object>("pageSize").ToString(), out pageSize);

            info.put("isPaging", true);

            // Filters on fields starting with "cat", in any case (for example "category"), need
            // the category tables joined. One such filter is enough to set the flag.
            if (criteria != null && criteria.get<IBizObjList>("filterOptions").numElements != 0)
            {
                foreach (IBizObj filter in criteria.get<IBizObjList>("filterOptions"))
                {
                    if (filter.get<String>("field").StartsWith("cat", StringComparison.CurrentCultureIgnoreCase))
                    {
                        info.put("includeCategoryTables", true);
                        break;
                    }
                }
            }

            // The list calls getChunkOfContacts for each page and getContactsCount for its total.
            // Both rules take info and criteria as their last two parameters, so they share this
            // info map.
            IBizObjList list = new SimpleVirtualBizObjList(
                "Contact", //objectType
                "getChunkOfContacts", //chunkRuleName
                "getContactsCount", //countRuleName
                pageSize,
                new object[] { info, criteria } //params for rules 
                );

            int c = list.numElements;

            return list;
        }

        /// <summary>
        /// Loads one page of contacts. It writes the paging values and criteria into the shared
        /// info map before the query.
        /// </summary>
        public IBizObjList getChunkOfContacts(IApplication app, IRuleContext context, int pageSize, int currentPage, INameAddressSupport info, IBizObj criteria)
        {
            IBizObjList contacts = null;
            DetailLevel dLevel = info.get<DetailLevel>("listDetailLevel");

            info.put("pageSize", pageSize);
            info.put("currentPage", currentPage);
            info.put("criteria", criteria);

            contacts = app.appData.get("DA.Contacts.GetContacts", info) as IBizObjList;

            // At withProperties detail, each contact's property values are loaded one by one
            // through getBizObjPropertyValues. Contacts with no list returned keep their existing
            // properties field.
            if (dLevel == DetailLevel.withProperties)
            {
                IResults rv = null;

                foreach (IBizObj biz in contacts)
                {
                    rv = context.RuleGroup.execute(context, "getBizObjPropertyValues",
                        biz.type.Name, biz.get<object>("id"), biz.get<object>("uniqueTitle"), true);

                    IBizObjList props = rv.CallResults as IBizObjList;
                    if (props != null)
                        biz.put("properties", props);
                }
            }

            return contacts;
        }

        /// <summary>
        /// Returns the total for the paged list, using the address-joining count query when more
        /// than basic detail is asked for.
        /// </summary>
        public int getContactsCount(IApplication app, IRuleContext context, INameAddressSupport info, IBizObj criteria)
        {
            IBizObj biz = null;
            DetailLevel dLevel = DetailLevel.basicDetails;

            info.put("criteria", criteria);

            // Only a string detail level is parsed here. A value already stored as the enum, as
            // getContacts leaves it, keeps basicDetails and so selects the plain count.
            if (info.get<object>("listDetailLevel") is string)
                dLevel = (DetailLevel)Enum.Parse(typeof(DetailLevel), info.get<string>("listDetailLevel"));

            if (dLevel <= DetailLevel.basicDetails)
                biz = app.appData.get("DA.Contacts.GetContactsCount", info) as IBizObj;
            else
                biz = app.appData.get("DA.Contacts.GetContactsWithAddressesCount", info) as IBizObj;

            // A missing count row gives 0.
            return biz != null ? biz.get<int>("count") : 0;
        }

        /// <summary>
        /// Returns contacts at full detail. The type name "manufacturer", in any case, adds the
        /// stored "ManufacturerContactsFilter" as criteria; any other name lists without criteria.
        /// </summary>
        public IBizObjList getContactsOfType(IApplication app, IRuleContext context, string typeName)
        {
            FlexiMap info = new FlexiMap();
            info["listDetailLevel"] = DetailLevel.fullDetails;
            object criteria = null;

            if (String.Compare("manufacturer", typeName, true) == 0)
                criteria = app.appData.get("ManufacturerContactsFilter");

            IResults rv = context.RuleGroup.execute(context, "getContacts", info, criteria);
            return rv.CallResults as IBizObjList;
        }

        /// <summary>
        /// Accepts a Guid, a Guid string or a uniqueTitle and returns the stored contact. An id
        /// with no stored contact gets a new unsaved contact. null comes back only when no id can
        /// be resolved.
        /// </summary>
        public IBizObj getContactDetail(IApplication app, IRuleContext context, object conId)
        {
            try
            {
                FlexiMap info = new FlexiMap();
                IBizObj biz = null;
                // A conId that is neither a Guid nor a string fails the string cast below, and the
                // error is rethrown wrapped in a ContactsException.
                Guid conGuid = conId as Guid;

                if (conGuid == null)
                {
                    // A string that does not parse as a Guid is then tried as the contact's
                    // uniqueTitle.
                    conGuid = Guid.TryParse((string)conId);
                    //try for uniqueTitle
                    if (conGuid == null)
                    {
                        info["uniqueTitle"] = conId;
                        biz = app.appData.get("DA.Contacts.GetContactIdByUniqueTitle", info) as IBizObj;
                        if (biz != null)
                            conGuid = (Guid)biz.get<object>("id");
                    }
                }

                if (conGuid == null)
                    return null;

                info.put("contactId", conGuid);
                biz = BaseBizRule.App.appData.get("DA.Contacts.GetContactDetail", info) as IBizObj;

                // With no stored contact, a new Contact is built with that id, the configured
                // default type and one empty address, so edit forms have fields to bind.
                if (biz == null)
                {
                    biz = app.bizObjMgr.create("Contact");
                    biz.put("id", conGuid);

                    //default type id
                    biz.put("type.id", app.appData["contactOptions.defaultType"] as Guid);

                    //setup one blank address
                    IBizObjList addrs = biz.get<IBizObjList>("addresses");
                    IBizObj addr = addrs.insertNew();
                    addr.put("id", new Guid());
                    addr.put("street1", "");
                }

                // A stored contact whose only address has no id is treated as having no address.
                // It is replaced by a blank one with a fresh id and the contact's id, so it can be
                // saved later.
                if (biz.containsField("addresses")
                    && biz.get<IBizObjList>("addresses").numElements == 1
                    && biz.get<IBizObjList>("addresses")[0].get<object>("id") == null)
                {
                    //clear out one blank address
                    biz.get<IBizObjList>("addresses").Clear();
                    IBizObj addr = biz.get<IBizObjList>("addresses").insertNew();
                    addr.put("id", new Guid());
                    addr.put("contactId", biz.get<object>("id"));
                }

                return biz;
            }
            catch (Exception e)
            {
                throw new ContactsException("error executing getContactDetail bizrule.", e);
            }
        }

        /// <summary>
        /// Looks up a contact by external id first, then by company name and contact type. It
        /// returns null when both are empty or nothing matches. The name parameters other than
        /// companyName are not read here.
        /// </summary>
        public IBizObj getContactDetailFrom(IApplication app, IRuleContext context, string extId, string companyName,
            string fullName, string lastName, string firstName, string middleName, IBizObj contactType)
        {
            IBizObj contact = null;
            FlexiMap info = new FlexiMap();
            info.put("companyId", ActiveCompanyId);
            info.put("extId", extId);
            info.put("companyName", companyName);
            // contactType is dereferenced before any lookup, so it must not be null even when only
            // extId is used.
            info.put("contactType", contactType.get<string>("name"));

            if (!Cmn.IsEmpty(extId))
                contact = app.appData.get("DA.Contacts.GetContactByExtId", info) as IBizObj;
            else if (!Cmn.IsEmpty(companyName))
            {
                // This lookup returns only an id, so the full contact is then loaded through the
                // getContactDetail rule. The extId path returns the query's own object.
                contact = app.appData.get("DA.Contacts.GetContactIdByCompanyNameAndType", info) as IBizObj;
                if (contact != null)
                    contact = context.RuleGroup.execute(context, "getContactDetail", contact.get<object>("id")).CallResults as IBizObj;
            }

            return contact;
        }

        /// <summary>
        /// Looks up a contact by external id within the active company, returning null when none is
        /// found.
        /// </summary>
        public IBizObj getContactDetailFromExtId(IApplication app, IRuleContext context, string extId)
        {
            FlexiMap info = new FlexiMap();
            info.put("extId", extId);
            info.put("companyId", ActiveCompanyId);
            return app.appData.get("DA.Contacts.GetContactByExtId", info) as IBizObj;
        }

        /// <summary>
        /// Returns the id of the active company's contact with this company name and contact type,
        /// or null when there is none.
        /// </summary>
        public Guid getContactIdFromCompanyNameAndType(IApplication app, IRuleContext context,
            string companyName, string contactType)
        {
            FlexiMap info = new FlexiMap();
            info.put("companyId", ActiveCompanyId);
            info["companyName"] = companyName;
            info["contactType"] = contactType;
            IBizObj contact = app.appData.get("DA.Contacts.GetContactIdByCompanyNameAndType", info) as IBizObj;

            if (contact != null)
                return contact.get<object>("id") as Guid;
            else
                return null;
        }

        /// <summary>
        /// Addresses are deleted before the contact row itself.
        /// </summary>
        public void deleteContact(IApplication app, IRuleContext context, Guid contactId)
        {
            FlexiMap info = new FlexiMap();
            info.put("id", contactId);
            app.appData.put("DA.Contacts.DeleteContactAddresses", info);
            app.appData.put("DA.Contacts.DeleteContact", info);
        }

        /// <summary>
        /// Saves one address. When the street, city, state or zip code changed and the caller did
        /// not also set a longitude, it first refreshes the coordinates.
        /// </summary>
        public void updateAddress(IApplication app, IRuleContext context, IBizObj address)
        {
            try
            {
                if (!address.isDirty("longitude") &&
                    (address.isDirty("street1")
                    || address.isDirty("street2")
                    || address.isDirty("street3")
                    || address.isDirty("city")
                    || address.isDirty("stateProvince")
                    || address.isDirty("zipCode")))
                {
                    // Old coordinates are blanked first, so a failed or missing lookup leaves no
                    // stale position.
                    address.put("longitude", "");
                    address.put("latitude", "");

                    // Geocoding runs only if a "getLatLongForAddress" rule is registered. Both
                    // latitude and longitude must be non-empty to be stored.
                    if (((IRuleManagerEx)app.ruleMgr).getRuleInfo("getLatLongForAddress", false) != null)
                    {
                        IResults locResults = app.ruleMgr.execute("getLatLongForAddress", address);
                        LatLong loc = locResults.CallResults as LatLong;
                        if (loc != null && !Cmn.IsEmpty(loc.Latitude) && !Cmn.IsEmpty(loc.Longitude))
                        {
                            address.put("longitude", loc.Longitude);
                            address.put("latitude", loc.Latitude);
                        }
                    }
                }

                int rv = 0;
                // A new address skips the update. An existing one whose update reports zero rows
                // is created instead, and isNew is cleared so later saves update it.
                if (!address.isNew)
                    rv = (int)app.appData.get("DA.Contacts.UpdateAddress", address);

                if (rv == 0)
                {
                    rv = app.appData.get<int>("DA.Contacts.CreateAddress", address);
                    address.isNew = false;
                }
            }
            catch (Exception e)
            {
                throw new ContactsException("error executing createAddress bizrule", e);
            }
        }

        /// <summary>
        /// Saves a contact and its addresses and returns the same object. fromSalesOrder makes it
        /// try an update even for a new contact and skips the article renaming.
        /// </summary>
        public IBizObj updateContact(IApplication app, IRuleContext context, IBizObj contactInfo, bool fromSalesOrder)
        {
            try
            {
                if (contactInfo == null)
                    throw new ContactsException("required contact information param is null.");

                DateTime now = DateTime.UtcNow;
                // A caller-supplied dateUpdated is kept. Otherwise the current UTC time is used,
                // and the same value is used for dateCreated on insert.
                if (!contactInfo.isDirty("dateUpdated"))
                    contactInfo.put("dateUpdated", now);

                if (!contactInfo.isNew)
                {
                    // A stored contact's uniqueTitle is recalculated from fileAs on every save
                    // (one without fileAs keeps its own). Linked articles are rewritten only when
                    // the result differs from the current value.
                    string uniqueTitle = calculateContactUniqueTitle(app, context, contactInfo);
                    if (uniqueTitle != null && uniqueTitle.CompareTo(contactInfo.get<string>("uniqueTitle")) != 0)
                    {
                        contactInfo.put("uniqueTitle", uniqueTitle);

                        //don't bother processing articles for a contact if coming from a sales order
                        if (!fromSalesOrder)
                        {
                            // The stored contact is reloaded to get the old uniqueTitle and
                            // fileAs, since contactInfo already holds the new title.
                            IResults rv = context.RuleGroup.execute(context, "getContactDetail", contactInfo.get<object>("id"));
                            IBizObj oldContact = rv.CallResults as IBizObj;
                            if (oldContact != null)
                            {
                                string oldUniqueTitle = oldContact.get<string>("uniqueTitle");
                                if (!Cmn.IsEmpty(oldUniqueTitle))
                                {
                                    //find articles that equal oldUniqueTitle and change to new
                                    rv = context.RuleGroup.execute(context, "getArticleIdFromUniqueTitle", oldUniqueTitle, "Articles");
                                    // Articles are looked up under the article whose uniqueTitle
                                    // equals the old contact title, including that article itself.
                                    Guid parentId = rv.CallResults as Guid;

                                    ArticleListOptions co = new ArticleListOptions();
                                    co.ParentId = parentId;
                                    co.IncludeSelf = true;
                                    co.Details = DetailLevel.withProperties;
                                    co.EntireTree = false;
                                    rv = context.RuleGroup.execute(context, "getArticles", co, null);
                                    IBizObjList articles = rv.CallResults as IBizObjList;

                                    if (articles != null)
                                    {
                                        foreach (IBizObj article in articles)
                                        {
                                            string aUniqueTitle = article.get<string>("uniqueTitle");
                                            // Only titles starting with the old title are
                                            // rewritten, and any suffix is kept. With old
                                            // "AcmeInc" and new "AcmeInc2", "AcmeInc-About"
                                            // becomes "AcmeInc2-About".
                                            if (!Cmn.IsEmpty(aUniqueTitle) && aUniqueTitle.StartsWith(oldUniqueTitle))
                                            {
                                                string newUniqueTitle = uniqueTitle;
                                                if (oldUniqueTitle.Length < aUniqueTitle.Length)
                                                    newUniqueTitle += aUniqueTitle.Substring(oldUniqueTitle.Length);

                                                article.put("uniqueTitle", newUniqueTitle);

                                                // An article title that equals the old fileAs
                                                // follows the new fileAs. Other titles stay as they
                                                // are.
                                                if (String.Compare(article.get<string>("title"), oldContact.get<string>("fileAs")) == 0)
                                                    article.put("title", contactInfo.get<string>("fileAs"));

                                                rv = context.RuleGroup.execute(context, "updateArticle", article);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                int updated = 0;
                if (fromSalesOrder || !contactInfo.isNew)
                    updated = (int)BaseBizRule.App.appData.get("DA.Contacts.UpdateContact", contactInfo);

                // Zero updated rows, from a new contact or from an update that matched nothing,
                // leads to the insert path.
                if (updated == 0)
                {
                    // A uniqueTitle the caller supplied is kept on insert. Otherwise one is
                    // derived from fileAs.
                    if (Cmn.IsEmpty(contactInfo.get<object>("uniqueTitle")))
                        contactInfo.put("uniqueTitle", calculateContactUniqueTitle(app, context, contactInfo));

                    if (contactInfo.get<object>("id") == null)
                        contactInfo.put("id", new Guid());

                    if (!contactInfo.isDirty("companyId"))
                        contactInfo.put("companyId", ActiveCompanyId);

                    // The contact is inserted only if GetContact finds no existing record for it,
                    // so a repeated save does not insert a second row.
                    IBizObj c = BaseBizRule.App.appData.get("DA.Contacts.GetContact", contactInfo) as IBizObj;
                    if (!contactInfo.isDirty("dateCreated"))
                        contactInfo.put("dateCreated", now);

                    //insert contact
                    if (c == null)
                        BaseBizRule.App.appData.put("DA.Contacts.CreateContact", contactInfo);
                }

                // If any address had its primary flag changed, all of the contact's primary flags
                // are cleared in storage first. The address saves below then write the new
                // primary.
                bool hadPrimary = false;
                foreach (IBizObj addr in (contactInfo.get("addresses") as IBizObjList))
                {
                    if (addr.isDirty("isPrimary"))
                    {
                        hadPrimary = true;
                        break;
                    }
                }
                if (hadPrimary)
                {
                    FlexiMap info = new FlexiMap();
                    info["contactId"] = contactInfo.get<object>("id");
                    app.appData.get("DA.Contacts.ClearAllContactPrimaryAddress", info);
                }

                foreach (IBizObj addr in (contactInfo.get("addresses") as IBizObjList))
                {
                    // The dirty state is read before id and contactId are put. An address the
                    // caller had not changed is marked clean again after saving.
                    bool isDirty = addr.isDirty();

                    if (addr.get<object>("id") == null)
                        addr.put("id", new Guid());
                    addr.put("contactId", contactInfo.get<object>("id"));

                    updateAddress(app, context, addr);

                    if (!isDirty)
                        addr.clearDirtyFlags();
                }

                if (contactInfo == null)
                    return null;

                return contactInfo;
            }
            catch (Exception e)
            {
                throw new ContactsException("error executing updateContact bizrule.", e);
            }
        }

        /// <summary>
        /// Derives a uniqueTitle from fileAs with non-word characters removed. The result is unique
        /// among the company's contacts, with a number added when needed. It returns null for an
        /// empty fileAs.
        /// </summary>
        public String calculateContactUniqueTitle(IApplication app, IRuleContext context, IBizObj contact)
        {
            string fileAs = contact.get<string>("fileAs");
            if (Cmn.IsEmpty(fileAs))
                return null;

            fileAs = s_onlyChars.Replace(fileAs, "");
            FlexiMap info = new FlexiMap();
            info["companyId"] = ActiveCompanyId;
            // The '%' makes this a prefix query, so numbered variants such as "AcmeInc2" come back
            // in the same list.
            info["uniqueTitle"] = fileAs + '%';

            IBizObjList others = app.appData.get("DA.Contacts.GetContactWithLikeUniqueTitle", info) as IBizObjList;
            if (others != null && others.numElements > 0)
            {
                IBizObj likeBiz = others.search("uniqueTitle", fileAs);
                // When the base title is free or already belongs to this contact (keys compare
                // equal), the base is returned unchanged.
                if (likeBiz != null
                    && ((IComparable)likeBiz.KeyValue).CompareTo(contact.KeyValue) != 0)
                {
                    // Numbered variants are tried from 2 to 99. If "Acme" belongs to another
                    // contact, "Acme2" is used; if another contact holds that too, "Acme3", and
                    // so on; one the contact holds itself is kept. If all of them are taken, the
                    // bare base is returned.
                    int index = 2;
                    while (index < 100)
                    {
                        string newUniqueTitle = fileAs + index.ToString();
                        IBizObj numbered = others.search("uniqueTitle", newUniqueTitle);
                        if (numbered == null || ((IComparable)numbered.KeyValue).CompareTo(contact.KeyValue) == 0)
                        {
                            fileAs = newUniqueTitle;
                            break;
                        }
                        index++;
                    }
                }
            }

            return fileAs;
        }

        /// <summary>
        /// Returns the configured list of display level options for contact detail.
        /// </summary>
        public IBizObjList getContactDetailDisplayLevelOptions(IApplication app, IRuleContext context)
        {
            return app.appData.get<IBizObjList>("ContactDetailDisplayLevelOptions");
        }

        /// <summary>
        /// Always returns the same template name, whatever contact, privileges or page is passed.
        /// </summary>
        public string getCompanyContactTemplate(IApplication app, IRuleContext context, IBizObj contact, Privileges priv, string parentIds, string pageName)
        {
            return "Contacts.Gui.AspNet.CompanyContactDisplay";
        }

        /// <summary>
        /// Address types are stored as articles in the "AddressTypes" tree. They get the same
        /// mapImageUrl rule as contact types.
        /// </summary>
        public IBizObjList getAddressTypes(IApplication app, IRuleContext context)
        {
            FlexiMap info = new FlexiMap();
            info.put("objectTreeName", "AddressTypes");
            info.put("includeAdrType", true);
            info.put("listDetailLevel", DetailLevel.basicDetails);
            info.put("BizObjType", "AddressType");

            IResults rv = context.RuleGroup.execute(context, "getArticles", info, null);
            IBizObjList adrTypes = rv.CallResults as IBizObjList;
            foreach (IBizObj type in adrTypes)
            {
                if (!Cmn.IsEmpty(type.get<object>("mapImageName")))
                    type.put("mapImageUrl", String.Format("/img/{0}/MapPin/{1}", type.get<string>("cacheName"), type.get<string>("mapImageName")));
                else
                    type.put("mapImageUrl", String.Format("/img/{0}/MapPin/default.png", ActiveCompany.get<string>("settings.defaultMediaCatalogName")));
            }

            return adrTypes;
        }

        /// <summary>
        /// Saves an address type and then its matching article. It always stamps the current UTC
        /// time as dateUpdated, unlike updateContactType.
        /// </summary>
        public void updateAddressType(IApplication app, IRuleContext context, IBizObj eventType)
        {
            eventType.put("dateUpdated", DateTime.UtcNow);

            //if there is a new map img, update the cacheName and imgName
            if (eventType.isDirty("mapImageUrl"))
            {
                Match m = s_imgRegex.Match(eventType.get<string>("mapImageUrl"));
                if (m.Success)
                {
                    eventType.put("mapImageName", m.Groups["imgName"].Value);
                    eventType.put("cacheName", m.Groups["cacheName"].Value);
                }
            }

            // Keeps the type in the "AddressTypes" tree that getAddressTypes reads.
            eventType.put("treeName", "AddressTypes");

            // New and existing types are told apart only by isNew. No zero-row fallback to insert
            // is made here.
            if (eventType.isNew)
            {
                eventType.put("companyId", ActiveCompanyId);
                if (!eventType.isDirty("id"))
                    eventType.put("id", new Guid());
                app.appData.put("DA.Contacts.AddAddressType", eventType);
            }
            else app.appData.put("DA.Contacts.UpdateAddressType", eventType);

            //update article
            context.RuleGroup.execute(context, "updateArticle", eventType);
        }

        /// <summary>
        /// Removes the address type row and the article with the same id.
        /// </summary>
        public void deleteAddressType(IApplication app, IRuleContext context, Guid adrTypeId)
        {
            FlexiMap data = new FlexiMap();
            data.put("id", adrTypeId);
            app.appData.put("DA.Contacts.DeleteAddressType", data);
            context.RuleGroup.execute(context, "deleteArticle", adrTypeId);
        }

        //When deleting a company, call the delete all contact data rule
        public void postExtendContactDeleteCompany(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            // The rule context itself is passed as the data for the delete-all operation.
            app.appData.put("DA.Contacts.DeleteAllCompanyContactData", context);
        }
    }
}
