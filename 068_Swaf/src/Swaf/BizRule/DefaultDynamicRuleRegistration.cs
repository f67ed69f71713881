using System;
using System.Xml;
using Swaf.Cache;
using Swaf.Call;
using Swaf.Container;

namespace Swaf.BizRule
{
  /// <summary>
  /// this should really be part of the Call or Command stuff
  /// it maps a generic Xml Element to a specific object instance
  /// through the application of default params, like the BaseAction types, 
  /// and decorators. This would then be invoked by either a workflow engine,
  /// or some other method of creating dynamic actions based on Xml input
  /// </summary>
	public class DefaultDynamicRuleRegistration
	{
    public static BasicRuleInfo createInstance(XmlElement req, string catalogName)
    {
      IClassFactory callFactory = Application.currentApp.factories["CallTypes"];

      //get inner child element and create call object
      string innerChildElementName = req.ChildNodes[0].Name;
      ICall call = (ICall)callFactory.createFromNickName(innerChildElementName, new object[]{req.GetAttribute("name"), req.ChildNodes[0]});
      BasicRuleInfo retVal = new BasicRuleInfo(call, catalogName, CallDistanceType.Local);

      //wrap it in our standard decorators

      IClassFactory decFact = Application.currentApp.factories["BizRuleDecorators"];

      // we need to check all the attributes of the ruleInfo element
      // and decorate the rule with decorators that have the same attribute name
      // as is specified in the BizRules config area
      XmlElement busRule = req.OwnerDocument.DocumentElement as XmlElement;
      for(int i = 0; i < busRule.Attributes.Count; i++)
      {
        string attName = busRule.Attributes[i].Name;
        string attValue = busRule.Attributes[i].InnerText;
        // Only attributes whose name is registered as a decorator nickname add a decorator; all
        // others are ignored.
        if(decFact.entries.Contains(attName))
        {
          IDecorator foundDecorator = 
            (IDecorator)decFact.createFromNickName(attName, new object[]{attName, attValue, null});
          
          retVal.addDecorator(foundDecorator);
        }
      }


      retVal.expiration = req.GetAttribute("expire");

      // GetAttribute gives an empty string when "expire" is absent, and only then is the
      // application-wide default used.
      if (retVal.expiration == string.Empty)
      {
			  string dynRuleExpiration = Application.currentApp.resMgr.resolve("$"+ "DynamicBizRuleExpiration" + "$");
			  // A resolve result that still starts with '$' is taken as unresolved, and the
			  // expiration is left empty.
			  if (dynRuleExpiration == null || dynRuleExpiration == string.Empty || dynRuleExpiration[0] == '$') 
			  {
				  dynRuleExpiration = string.Empty;;
			  }
        retVal.expiration = dynRuleExpiration;
      }
      return retVal;
    }

    public BasicRuleInfo defineRule(string ruleName)
    {
      IApplication app = Application.currentApp;

      // Returns null when the rule is missing or is not a BasicRuleInfo.
      BasicRuleInfo retVal = 
        app.appData.get("BusinessRules." + ruleName) as BasicRuleInfo;

      return retVal;
    }
	}
}
