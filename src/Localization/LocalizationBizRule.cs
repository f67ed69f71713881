/*
 * Business rules for company translations, UI text localization, languages and time zones. They
 * read and write through named DA.Localization data access calls, with FlexiMap conditions keyed
 * by the active company or a translation id. The built-in translation in application data supplies
 * the base id for new UI field texts and for the language editor's text pairs. Translation lists
 * can put the company's active translation first and insert the built-in translation after it. A
 * translation's text is edited by deleting and reinserting its row, and
 * updateRelatedFieldNameOfUiControls spreads one edit to related fields through rule calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Swaf.BizObj;
using Swaf.BGuid;
using Swaf.Container;
using Swaf;
using Swaf.BizRule;
using Alronia;
using Guid = Swaf.BGuid.Guid;



namespace Localization
{
	public class LocalizationBizRule : BaseBizRules
	{
		public IBizObjList getAllKnownCountries( IApplication app, IRuleContext context )
		{
            IBizObjList results = null;

            return results;
		}


        public IBizObjList getCompanyPreferredCountries(IApplication app, IRuleContext context)
        {
            return null;
        }

        public void setCompanyPreferredCountries(IApplication app, IRuleContext context, IBizObjList countries)
        {

        }

        public IBizObjList getCountriesWithActiveCultures(IApplication app, IRuleContext context)
        {
            IBizObjList results = null;

            return results;
        }

		public IBizObjList getAllKnownCultures( IApplication app, IRuleContext context )
		{
            IBizObjList results = null;
 
			return results;
		}

        public IBizObjList getActiveCultures(IApplication app, IRuleContext context)
        {
            return null;
        }

        public IBizObj getCultureDetailsWithTranslationText(IApplication app, IRuleContext context, string cultureBrowserCode)
        {

            IBizObj result = null;


            return result;
        }

		public void createUpdateCulture( IApplication app, IRuleContext context, IBizObj culture )
		{
            
		}


		public void deleteCulture( IApplication app, IRuleContext context, string cultureBrowserCode )
		{
            
		}

		//*****************************************************************************
		//	Company translations
		//

		public IBizObjList getAllTranslations( IApplication app, IRuleContext context )
		{
            // Any failure, including from data access, is rethrown as a LocalizationException with
            // the original as the inner exception.
            try
            {
                FlexiMap conditions = new FlexiMap();
                // The query is limited to translations of the active company.
                conditions["companyId"] = BaseBizRules.ActiveCompanyId;

                return app.appData["DA.Localization.GetCompanyTranslations", conditions] as IBizObjList;
            }
            catch (Exception err)
            {
                throw new LocalizationException("Unable to get company Translations", err);
            }
		}

        public IBizObjList getAllTranslationsIncludingBuiltIn(IApplication app, IRuleContext context)
        {
            try
            {
                IBizObj activeTranslation = null;
                // The company's settings may name an active translation; when none is named, the
                // list keeps its retrieved order.
                Guid activeTrans = ActiveCompany["settings.translationId"] as Guid;

                // Runs getAllTranslations through the rule manager with the same context, so its
                // company filter applies here too.
                IBizObjList results = app.ruleMgr.execute(context, "getAllTranslations").CallResults as IBizObjList;

                if (activeTrans != null)
                {
                    foreach (IBizObj obj in results)
                    {
                        // On a match the entry moves to index 0. The loop stops at once because
                        // the list was just changed while being enumerated.
                        if (activeTrans.CompareTo(obj["id"]) == 0)
                        {
                            activeTranslation = obj;
                            results.Remove(obj);
                            results.Insert(0, obj);

                            break;
                        }
                    }
                }
                // The built-in entry goes right after a moved active translation, otherwise first.
                // With active translation X found, the order is X, built-in, then the rest.
                int index = activeTranslation == null ? 0 : 1;

                // The built-in entry is added only when the company's showBuiltInTranslation
                // setting is true.
                if (results != null && Cmn.IsTrue(ActiveCompany["settings.showBuiltInTranslation"]))
                    results.Insert(index, app.appData["BuiltInTranslation"]);

                return results;
            }
            catch (Exception err)
            {
                throw new LocalizationException("Unable to get company Translations", err);
            }
        }



		public IBizObjList getTranslationsForLanguage( IApplication app, IRuleContext context, string language6392Code )
		{
            IBizObjList results = null;

            return results;
		}



		public IBizObjList getTranslationWithTexts( IApplication app, IRuleContext context, Guid translationId )
		{
            FlexiMap conditions = new FlexiMap();
            conditions["id"] = translationId;
            return app.appData["DA.Localization.GetTranslationTexts", conditions] as IBizObjList;
		}

		//used when looking at the language editor
        public IBizObjList getTextsForTranslation(IApplication app, IRuleContext context, Guid translationId)
        {
            FlexiMap conditions = new FlexiMap();
            // Pairs the built-in translation as the base with the requested translation; how rows
            // are matched is left to the query.
            conditions.put("baseId", app.appData["BuiltInTranslation.id"]);
            conditions.put("transId", translationId);
            return app.appData["DA.Localization.GetTextsForTranslation", conditions] as IBizObjList;
        }



		/*****************************************************************************
		 *	UI Views
		 */


		public IBizObjList getUiViewTranslationTexts( IApplication app, IRuleContext context, Guid translationId )
		{
            FlexiMap conditions = new FlexiMap();
            conditions["id"] = translationId;
            return app.appData["DA.Localization.GetUiControlElementsWithTranslation", conditions] as IBizObjList;
		}

        public IBizObjList getUiViewControlFields(IApplication app, IRuleContext context, string uiViewName)
        {
            FlexiMap conditions = new FlexiMap();
            conditions.put("viewName", uiViewName);
            // addApplicationView uses this list to learn which fields a view already stores.
            return app.appData["DA.Localization.GetUiViewControlFields", conditions] as IBizObjList;
        }

        /// <summary>
        /// Stores the fields of a UI view that the page localizer tracked (a UiView from BasePage or the Ajax request
        /// handler) and the view does not have yet: each field's row and its text (native.text) in the built-in
        /// translation. A page with no tracked fields hands no view.
        /// </summary>
        public void addApplicationView(IApplication app, IRuleContext context, IBizObj uiView)
        {
            if (uiView == null)
                return;
            // Fields are matched by fieldName only, and with no stored list every tracked field is
            // inserted.
            IBizObjList stored = getUiViewControlFields(app, context, (string)uiView["name"]);
            foreach (IBizObj field in (IBizObjList)uiView["fields"])
                if (stored == null || stored.search("fieldName", field["fieldName"]) == null)
                {
                    field.put("viewName", uiView["name"]);
                    // A fresh text id links the control field row to its native text row, and that
                    // text row belongs to the built-in translation.
                    field.put("textId", new Guid());
                    field.put("native.textId", field["textId"]);
                    field.put("native.translationId", app.appData["BuiltInTranslation.id"]);
                    // The field row is written before its text row; each write goes through
                    // appData.put.
                    app.appData.put("DA.Localization.InsertUiControlField", field);
                    app.appData.put("DA.Localization.InsertTranslationText", field["native"]);
                }
        }




		public void updateUiViewTranslationText( IApplication app, IRuleContext context, IBizObj translationText )
		{
            //change the translation.
            try
            {
                // Copying the outer text id into the trans child makes the delete and the insert
                // address the same text, so the pair replaces that translation's text.
                translationText.put("trans.textId", translationText["textId"]);
                int i = (int)app.appData["DA.Localization.DeleteUiViewTranslationText", translationText["trans"]];
                i = (int)app.appData["DA.Localization.InsertTranslationText", translationText["trans"]];
            }
            catch (Exception err)
            {
                throw new LocalizationException("Unable to update UI view translation text", err);
            }


		}


        /*****************************************************************************
         *	Translation Manager editing
         */
        public void createUpdateTranslation(IApplication app, IRuleContext context, IBizObj translationInfo)
        {
            // New translations are inserted first and then linked to the active company with their
            // visibleToChildCompanies flag. Existing translations only update the company
            // translation row.
            if (translationInfo.isNew)
            {
                FlexiMap maps = new FlexiMap();
                app.appData.put("DA.Localization.InsertTranslation", translationInfo);

                maps.put("companyId", BaseBizRules.ActiveCompanyId);
                maps.put("translationId", translationInfo["id"]);
                maps.put("visibleToChildCompanies", translationInfo["visibleToChildCompanies"]);
                app.appData.put("DA.Localization.AssociateTranslationToCompany", maps);

            }
            else
            {
                app.appData.put("DA.Localization.UpdateCompanyTranslation", translationInfo);
            }
           
        }




		public void deleteTranslation( IApplication app, IRuleContext context, Guid translationId )
		{
            FlexiMap companyId = new FlexiMap();
            // The delete is keyed by both the active company's id and the translation id.
            companyId.put("companyId", BaseBizRules.ActiveCompanyId);
            companyId.put("translationId", translationId);
            app.appData.put("DA.Localization.DeleteCompanyTranslation", companyId);
		}


		//*****************************************************************************
		//	Language
		//


		public IBizObjList getAllKnownLanguages( IApplication app, IRuleContext context )
		{
            // An empty map is passed because the query takes no conditions.
            return app.appData["DA.Localization.GetAllKnownLanguages", new FlexiMap()] as IBizObjList;
		}

		/**
		 * Should return Languages as marked in db, 
		 * with a Description, 
		 * plus last updated date
		 */
		public IBizObjList getLanguagesWithTranslations( IApplication app, IRuleContext context )
		{
            FlexiMap conditions = new FlexiMap();
            conditions["companyId"] = BaseBizRules.ActiveCompanyId;
            return app.appData["DA.Localization.GetLanguagesWithTranslations", conditions] as IBizObjList;
		}


        //The rule just executes the data access layer
        public IBizObjList getRelatedFieldNameOfUiControls(IApplication app, IRuleContext context, IBizObj obj)
        {
            
            try
            {
                FlexiMap criteria = new FlexiMap();
                // Both the whole object and its translationId go to the query.
                criteria["Data"] = obj;
                criteria["translationId"] = obj["translationId"];
                
                IBizObjList results = app.appData.get("DA.Localization.GetRelatedFieldNameOfUiControls", criteria) as IBizObjList;

                return results;

            }
            catch (Exception err)
            {
                throw new LocalizationException("Error executing getRelatedFieldNameOfUiControls",  err);
            }

        }


        //The purpose is in LanguageEditor the user selects the name field and we want to update the summary field of all fields that reference the name field
        //so we call this rule for the name field, and all related fields are updated in turn
        public void updateRelatedFieldNameOfUiControls(IApplication app, IRuleContext context, IBizObj source)
        {
            //saves the altered translation in the name field, executes (the first) function and saves all results into list
            IBizObjList results = (IBizObjList)app.ruleMgr.execute("getRelatedFieldNameOfUiControls", source).CallResults;

            // Each related field receives the source's translated value and translation id, then
            // is saved through updateUiViewTranslationText, with one rule call per field.
            foreach (IBizObj newSource in results)
            {
                //for each element in the results we copy the new translation into the newSource and update the translation
                newSource.put("translatedValue", source["translatedValue"]);
                newSource.put("translationId", source["translationId"]);
                app.ruleMgr.execute("updateUiViewTranslationText", newSource);
            }
        }


        public void postExtendsLocalizeUpdateArticle(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            //cant translate without any text
            IBizObj textObj = (IBizObj)inputParams[2];
            // Translation is skipped only when the context holds a bool delayTranslations that is
            // true; a missing or non-bool value does not delay it.
            if (context["delayTranslations"] is bool && (bool)context["delayTranslations"])
                return;

            // Queues translateArticle asynchronously for the text's key only when none of the
            // title, summary or body translation fields is set, so caller-supplied translations
            // are kept.
            if (!textObj.isFieldSet("titleTranslation") && !textObj.isFieldSet("summaryTranslation") && !textObj.isFieldSet("bodyTranslation"))
            {
                app.ruleMgr.executeAsync("translateArticle", null, "", new object[] { textObj.KeyValue, null });
            }
        }

        //
        //Right now we just ask System.TimeZoneInfo because that is all that is supported
        //
        public IBizObjList getAllTimeZones(IApplication app, IRuleContext context)
        {
            // Builds one TimeZone entry per system zone, with its id, standard name and the
            // whole-hour part of its base UTC offset. A +05:30 zone gets 5 and a -03:30 zone gets
            // -3.
            IBizObjList results = app.bizObjMgr.createList("TimeZone");

            // Lookup all system time zones
            ReadOnlyCollection<TimeZoneInfo> zones = TimeZoneInfo.GetSystemTimeZones();
            foreach (TimeZoneInfo info in zones)
            {
                // foreach timezone setup TimeZone bizobj and add it to the list
                IBizObj tz = results.insertNew();
                tz.put("id", info.Id);
                tz.put("name", info.StandardName);
                tz.put("hoursFromUTC", info.BaseUtcOffset.Hours);
            }
            return results;
        }


        public void postExtendLocalizationDeleteCompany(IApplication app, IRuleContext context, object returnValue, object[] inputParams)
        {
            // This will delete all localization data for the current company being deleted.
            app.appData.put("DA.Localization.DeleteAllCompanyLocalizationData", context);
        }

    }
}
