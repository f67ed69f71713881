/*
 * Adds the language selection display to the comma-separated template list returned by an earlier
 * rule, or returns it alone when that list is empty.
 */
using Swaf;
using Swaf.BizRule;
using Alronia;

namespace Localization {
	public class LocalizationDisplayTemplateBizRules : BaseBizRules {
		public string injectLocalizationUserSettingsTemplate(IApplication app, IRuleContext context, object returnValue, object[] inputParams) {
			string assemblyXmlSettingTemplate = returnValue as string;
			if (!Swaf.Cmn.IsEmpty(assemblyXmlSettingTemplate)) {
				return assemblyXmlSettingTemplate + ",Localization.Gui.AspNet.LanguageSelectionDisplay";
			} else {
				// Returning the name alone avoids a leading comma.
				return "Localization.Gui.AspNet.LanguageSelectionDisplay";
			}
		}
	}
}
