/*
 * Rule methods whose first two parameters are always the application and a rule context; each
 * getter returns null and each void method returns at once, so every query yields null and no call
 * changes anything.
 */
using System;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;
using Guid = Swaf.BGuid.Guid;

namespace Swaf.Resource
{
	public class BasicLocalizationBizRules
	{
		public BasicLocalizationBizRules()
		{
		}

        /// <summary>
        /// Callers get null rather than an empty list, so iterating the result without a null check
        /// throws NullReferenceException.
        /// </summary>
        public IBizObjList getAllKnownCountries(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }       
        public IBizObjList getCompanyPreferredCountries(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
        public void setCompanyPreferredCountries(IApplication app, IRuleContext context, IBizObjList countries) {}
        public IBizObjList getCountriesWithActiveCultures(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
        public IBizObjList getAllKnownCultures(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
        public IBizObjList getActiveCultures(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
        /// <summary>
        /// The culture code argument is never read, so the result is null for any value, including
        /// null.
        /// </summary>
        public IBizObj getCultureDetailsWithTranslationText(IApplication app, IRuleContext context, string cultureBrowserCode) { IBizObj result= null; return result; }
        /// <summary>
        /// The culture bizobj passed in is neither read nor changed.
        /// </summary>
        public void createUpdateCulture(IApplication app, IRuleContext context, IBizObj culture) { }
        public void deleteCulture(IApplication app, IRuleContext context, String cultureBrowserCode) {}
        public IBizObjList getAllTranslations(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
        public IBizObjList getTranslationsForLanguage(IApplication app, IRuleContext context, String language6392Code) { IBizObjList result= null; return result; }
        /// <summary>
        /// Guid here is Swaf.BGuid.Guid through the alias in the using directives, not System.Guid.
        /// </summary>
        public IBizObjList getTranslationTexts(IApplication app, IRuleContext context, Guid translationId) { IBizObjList result= null; return result; }
        public void createUpdateTranslation(IApplication app, IRuleContext context, IBizObj translationInfo) { }
        public void deleteTranslation(IApplication app, IRuleContext context, Guid translationId){}
        /// <summary>
        /// Like the other getters, this returns null regardless of state.
        /// </summary>
        public IBizObjList getAllKnownLanguages(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
        public IBizObjList getLanguagesWithTranslations(IApplication app, IRuleContext context) { IBizObjList result= null; return result; }
			
		}
}
