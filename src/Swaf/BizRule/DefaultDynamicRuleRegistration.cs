/*
 * Builds a BasicRuleInfo for a dynamically defined rule from an XML request element, and fetches
 * stored rule infos from application data. The first child of the element supplies the call, and
 * the root attributes of the owning document supply decorators. Expiration falls back to a
 * resource setting.
 */
using System;
using System.Xml;

using Swaf.Call;

namespace Swaf.BizRule
{
  /// <summary>
  /// Summary description for DefaultDynamicRuleRegistration.
  /// </summary>
  public class DefaultDynamicRuleRegistration
  {
		public static BasicRuleInfo createInstance( XmlElement req, string catalogName )
		{
			IClassFactory callFactory = Application.currentApp.factories[ "CallTypes" ];
			string callType = req.ChildNodes[ 0 ].Name;
			// The first child node's name picks the call type nickname, and that node is also
			// passed to the call as its init info.
			ICall call = (ICall)callFactory.createFromNickName( callType, req.GetAttribute( "name" ), req.ChildNodes[ 0 ] );

			BasicRuleInfo ri = new BasicRuleInfo( call, catalogName, CallDistanceType.inDomain );

			// Process decorators, the document element holds all the decorator information.
			IClassFactory decoFactory = Application.currentApp.factories[ "BizRuleDecorators" ];
			XmlElement root = req.OwnerDocument.DocumentElement;
			// Root attributes whose names aren't registered decorator nicknames are skipped.
			for ( int i = 0; i < root.Attributes.Count; i++ )
			{
				string strDecoName = root.Attributes[ i ].Name;
				string strDecoValue = root.Attributes[ i ].InnerText;

				//Validate decorator name...
				if ( decoFactory.entries.Contains( strDecoName ) )
				{
					//Discover decorator, apply to call...
					IDecorator decorator = (IDecorator)decoFactory.createFromNickName( strDecoName, strDecoName, strDecoValue, null );
					ri.addDecorator( decorator );
				}
			}

			//Add expiration...
			ri.expiration = req.GetAttribute( "expire" );
			// GetAttribute returns an empty string when expire is absent. An unresolved resource
			// (null, empty or still starting with $) leaves expiration empty.
			if ( ri.expiration == string.Empty )
			{
				string defaultExpire = Application.currentApp.resMgr.resolve( "$DynamicBizRuleExpiration$" );
				if ( defaultExpire == null || defaultExpire == string.Empty || defaultExpire[ 0 ] == '$' )
				{
					defaultExpire = string.Empty;
				}

				ri.expiration = defaultExpire;
			}

			return ri;
		}

		public BasicRuleInfo defineRule( string ruleName )
		{
			// The as cast yields null for an entry that isn't a BasicRuleInfo.
			return ( (Swaf.Container.INameAddressSupport)Application.currentApp.appData ).get( "BusinessRules." + ruleName ) as BasicRuleInfo;
		}
  }
}
