/*
 * Groups rule methods for countries, cultures, translations and languages; each takes the
 * application and rule context first, followed by any key or object. Every query method returns
 * null, and every create, update, set or delete method returns without acting, so callers must
 * handle a null list or object.
 */
using System;

using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.BGuid;

namespace Swaf.Resource
{
	public class BasicLocalizationBizRules
	{
		public IBizObjList getAllKnownCountries(IApplication app, IRuleContext context)
		{
			IBizObjList countries = null;

			return countries;
		}

		public IBizObjList getCompanyPreferredCountries(IApplication app, IRuleContext context)
		{
			IBizObjList countries = null;

			return countries;
		}

		public void setCompanyPreferredCountries(IApplication app, IRuleContext context, IBizObjList countries)
		{
		}

		public IBizObjList getCountriesWithActiveCultures(IApplication app, IRuleContext context)
		{
			IBizObjList countries = null;

			return countries;
		}
		 
		public IBizObjList getAllKnownCultures(IApplication app, IRuleContext context)
		{
			IBizObjList cultures = null;

			return cultures;
		}

		public IBizObjList getActiveCultures(IApplication app, IRuleContext context)
		{
			IBizObjList cultures = null;

			return cultures;
		}

		/// <summary>
		/// Keyed by a browser culture code and typed to return a single IBizObj rather than a list.
		/// </summary>
		public IBizObj getCultureDetailsWithTranslationText(IApplication app, IRuleContext context, string cultureBrowserCode)
		{
			IBizObj culture = null;

			return culture;
		}

		public void createUpdateCulture(IApplication app, IRuleContext context, IBizObj culture)
		{
		}

		public void deleteCulture(IApplication app, IRuleContext context, string cultureBrowserCode)
		{
		}

		public IBizObjList getAllTranslations(IApplication app, IRuleContext context)
		{
			IBizObjList translations = null;

			return translations;
		}

		public IBizObjList getTranslationsForLanguage(IApplication app, IRuleContext context, string language6392Code)
		{
			IBizObjList translations = null;

			return translations;
		}

		/// <summary>
		/// The full Swaf.BGuid.Guid name is needed because the file imports both System and
		/// Swaf.BGuid, so a bare Guid would be ambiguous.
		/// </summary>
		public IBizObjList getTranslationTexts(IApplication app, IRuleContext context, Swaf.BGuid.Guid translationId)
		{
			IBizObjList translationTexts = null;
         
			return translationTexts;
		}
     
		public void createUpdateTranslation(IApplication app, IRuleContext context, IBizObj translationInfo)
		{
		}	  

		/// <summary>
		/// The translation id has the same Swaf.BGuid.Guid type as in getTranslationTexts.
		/// </summary>
		public void deleteTranslation(IApplication app, IRuleContext context, Swaf.BGuid.Guid translationId)
		{
		}

		public IBizObjList getAllKnownLanguages(IApplication app, IRuleContext context)
		{
			IBizObjList languages = null;

			return languages;
		}

		public IBizObjList getLanguagesWithTranslations(IApplication app, IRuleContext context)
		{
			IBizObjList languages = null;

			return languages;
		}
	}
}
