/*
 * Turns a callInfo string of rulename, param and paramtype pairs into one or more rule calls on
 * the application's rule manager. processCallInfo splits the string into pairs with processPair
 * and groups them into one CallInfo per rulename. execute then deserializes each param by its
 * paramtype and calls either the single-rule or the array overload, depending on the count.
 */
using System;
using System.Collections;
using System.Web;

using Swaf;
using Swaf.Call;

namespace Swaf.BizRule
{
	/// <summary>
	/// Executes one or more business rules described by a callInfo string
	/// of name/value pairs (rulename, param, paramtype).
	/// </summary>
	internal class CallRulesBizRule
	{
		public static IResults execute( IApplication app, IRuleContext context, string callInfo )
		{
			IList callInfos = processCallInfo( callInfo ); 

			// For two or more rules, names and params go into index-matched arrays, so
			// "rulename=A&param=1&rulename=B" gives ruleNames {A, B}, with B's param left unset.
			if ( callInfos.Count > 1 )
			{
				string[ ] ruleNames = new string[ callInfos.Count];
				object [ ] ruleParams = new object[ callInfos.Count ];
				int i = 0;
				foreach ( Object entry in callInfos )
				{
					CallInfo ci = (CallInfo)entry;
					ruleNames[ i ] = ci.RuleName;
					ruleParams[ i ] = Serialization.deserialize( ci.ParamType, ci.RuleParam );
					i++;
				}

				return app.ruleMgr.execute( ruleNames, ruleParams );
			}
			else if ( callInfos.Count == 1 )
			{
				CallInfo ci = (CallInfo)callInfos[ 0 ];
				return app.ruleMgr.execute( ci.RuleName, Serialization.deserialize( ci.ParamType, ci.RuleParam ) );
			}
			else
				throw new Exception( string.Format( "No rules were specified to be called.  Make sure the callInfo is formated in the proper format.  callInfo given was: {0}", callInfo ) );
		}

		public IResults executeBizRules( IApplication app, IRuleContext context, string callInfo )
		{
			return execute( app, context, callInfo );
		}

		private class CallInfo
		{
			public string RuleName;
			public string RuleParam;
			public string ParamType;

			public CallInfo( string ruleName, string ruleParam, string paramType )
			{
				RuleName = ruleName;
				RuleParam = ruleParam;
				ParamType = paramType;
			}
		}


		private static IList processCallInfo( string callInfo )
		{
			IList callInfos = new ArrayList( );

			if ( callInfo.StartsWith( MessagingRuleMgrCall.RuleMessageIdentifier ) )
				callInfo = callInfo.Replace( MessagingRuleMgrCall.RuleMessageIdentifier, "" );

			// Splits on & except where it starts an HTML entity such as &amp; or &#38;, so encoded
			// ampersands stay inside a value until HtmlDecode runs.
			string[ ] pairs = System.Text.RegularExpressions.Regex.Split( callInfo, "&(?!(?:[a-zA-Z][a-zA-Z0-9]*|#[0-9]+|#[xX][0-9a-fA-F]+);)" );
			// param and paramtype attach to the current CallInfo. Ones seen before any rulename
			// fill this first record, which joins the list only once a rulename arrives. Repeated
			// keys overwrite and unknown keys are ignored.
			CallInfo ci = new CallInfo( null, null, null );
			bool firstRuleNameFound = false;
			for ( int i = 0, len = pairs.Length; i < len; i++ )
			{
				string [ ] pair = processPair( pairs[ i ] );
				if ( string.Compare( pair[ 0 ], "rulename", true ) == 0 )
				{
					//First one is pre filled...
					if ( firstRuleNameFound )
					{
						ci = new CallInfo( HttpUtility.HtmlDecode( pair[ 1 ] ), null, null );
					}
					else
					{
						// Unlike later rule names, the first is stored without HtmlDecode.
						ci.RuleName = pair[ 1 ];
						firstRuleNameFound = true;
					}
					callInfos.Add( ci );
			  }
				else if ( string.Compare( pair[ 0 ], "param", true ) == 0 )
					ci.RuleParam = HttpUtility.HtmlDecode( pair[ 1 ] );
				else if ( string.Compare( pair[ 0 ], "paramtype", true ) == 0 )
					ci.ParamType = HttpUtility.HtmlDecode( pair[ 1 ] );

			}
					
			return callInfos;
		}

		private static string[ ] processPair( string pair )
		{
			// Splitting at the first = lets values contain more = signs. A pair with none,
			// including an empty callInfo, throws.
			int firstEquals = pair.IndexOf( '=' );
			if ( firstEquals == -1 )
				throw new Exception( string.Format( "Bad format of callInfo.  Must contain name/value pairs.  One pair doesn't contain an =: {0}", pair ) );

			return new string[ ] { pair.Substring( 0, firstEquals ), pair.Substring( firstEquals + 1 ) };
		}
	}
}
